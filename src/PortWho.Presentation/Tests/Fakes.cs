/*
 * The stand-ins the Presentation tests share: the desktop's clipboard, save dialog, shell and
 * environment, each recording what it was asked, and a signature verifier that counts its calls.
 * Everything else the tests use is the program's own code.
 */
using System.Text;
using PortWho.Core.Models;
using PortWho.Core.Services;
using PortWho.Presentation.Services;

namespace PortWho.Presentation.Tests;

internal sealed class FakeClipboard : IClipboardService
{
    public string? Text { get; private set; }

    public bool TrySetText(string text)
    {
        Text = text;
        return true;
    }
}

/// <summary>Names a file in <paramref name="directory"/> and writes it synchronously.</summary>
internal sealed class FakeSaveDialog(string directory) : IFileSaveService
{
    public SaveFileRequest? Request { get; private set; }

    /// <summary>Runs while the dialog is open, as the window's own work does behind a real one.</summary>
    public Action? WhileOpen { get; set; }

    public string? PickSavePath(SaveFileRequest request)
    {
        Request = request;
        WhileOpen?.Invoke();
        return Path.Combine(directory, request.SuggestedFileName);
    }

    public Task WriteAllTextAsync(string path, string contents, Encoding encoding, CancellationToken cancellationToken)
    {
        File.WriteAllText(path, contents, encoding);
        return Task.CompletedTask;
    }
}

internal sealed class FakeShell : IShellService
{
    public string? Shown { get; private set; }

    public Task<bool> ShowInFolderAsync(string filePath)
    {
        Shown = filePath;
        return Task.FromResult(true);
    }
}

internal sealed class StandardUser : IAppEnvironment
{
    public bool IsElevated => false;
}

internal sealed class CountingVerifier(Func<string, SignatureInfo> verify) : ISignatureVerifier
{
    public int Calls { get; private set; }

    public SignatureInfo Verify(string executablePath, CancellationToken cancellationToken = default)
    {
        Calls++;
        return verify(executablePath);
    }
}
