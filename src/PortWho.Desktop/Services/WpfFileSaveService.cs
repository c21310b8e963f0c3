/*
 * Shows a save dialog owned by the current window and writes the chosen file. Picking a path and
 * writing to it are separate calls, so the caller can cancel between them or reuse the path.
 */
using System.IO;
using Microsoft.Win32;
using PortWho.Presentation.Services;
using Window = System.Windows.Window;

namespace PortWho.Desktop.Services;

/// <summary>Owner-modal save dialog plus the exporter's UTF-8 file write.</summary>
internal sealed class WpfFileSaveService(Func<Window?> owner) : IFileSaveService
{
    public string? PickSavePath(SaveFileRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The extension is expected to include its dot: a request with description "CSV" and
        // extension ".csv" produces the filter "CSV (*.csv)|*.csv|All files (*.*)|*.*".
        SaveFileDialog dialog = new()
        {
            Title = request.Title,
            FileName = request.SuggestedFileName,
            DefaultExt = request.Extension,
            // Two entries: the first is the selected type; cancellation and
            // abbreviated paths must not determine the exported format.
            Filter =
                $"{request.FilterDescription} (*{request.Extension})|*{request.Extension}"
                + "|All files (*.*)|*.*",
            AddExtension = true,
            OverwritePrompt = true,
            ValidateNames = true,
        };
        // ShowDialog returns a nullable bool, so both cancel (false) and no result (null) give a
        // null path. The owner delegate is called each time a dialog opens, so it picks up the
        // window that is current at that moment.
        return dialog.ShowDialog(owner()) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// This is a direct pass-through, so the caller chooses the encoding and any IO exception
    /// reaches the caller unchanged.
    /// </summary>
    public Task WriteAllTextAsync(
        string path, string contents, System.Text.Encoding encoding,
        CancellationToken cancellationToken)
        => File.WriteAllTextAsync(path, contents, encoding, cancellationToken);
}
