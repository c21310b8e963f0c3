using System.Text;

namespace PortWho.Presentation.Services;

/// <summary>Picks a save destination and writes a file at it.</summary>
public interface IFileSaveService
{
    /// <summary>Picks a destination, or null when the user cancels.</summary>
    string? PickSavePath(SaveFileRequest request);

    /// <summary>Writes a file. The encoding decides the byte-order mark.</summary>
    Task WriteAllTextAsync(string path, string contents, Encoding encoding, CancellationToken cancellationToken);
}

/// <summary>Places text on the clipboard.</summary>
public interface IClipboardService
{
    /// <summary>Returns false when the clipboard is unavailable.</summary>
    bool TrySetText(string text);
}

/// <summary>Reports whether this user can read what PortWho reads.</summary>
public interface IAppEnvironment
{
    /// <summary>True when the process runs elevated.</summary>
    bool IsElevated { get; }
}

/// <summary>Asks the shell about files.</summary>
public interface IShellService
{
    /// <summary>
    /// Opens a window with a file selected, or returns false when that is not possible.
    /// </summary>
    Task<bool> ShowInFolderAsync(string filePath);
}
