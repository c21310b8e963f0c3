/*
 * Puts text on the system clipboard when asked and reports whether the write succeeded.
 */
using System.Runtime.InteropServices;
using PortWho.Presentation.Services;
using WpfClipboard = System.Windows.Clipboard;

namespace PortWho.Desktop.Services;

/// <summary>
/// Touches the clipboard only when the operator requests a copy action --
/// nothing is written at startup or shutdown. <c>copy=true</c> publishes the
/// data while the application runs, so it survives the process exit. A
/// locked or busy clipboard fails the attempt instead of throwing into the
/// UI, and nothing is cached.
/// </summary>
internal sealed class WpfClipboardService : IClipboardService
{
    public bool TrySetText(string text)
    {
        // A null argument is a programming error and throws before the clipboard is touched,
        // unlike a busy clipboard.
        ArgumentNullException.ThrowIfNull(text);
        try
        {
            WpfClipboard.SetDataObject(text, true);
            return true;
        }
        catch (ExternalException)
        {
            // COMException derives from ExternalException, so clipboard COM failures end here as
            // false as well.
            return false;
        }
    }
}
