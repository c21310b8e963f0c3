/*
 * Opens Explorer with a given file selected. The shell call runs on a dedicated STA background
 * thread, and its result is bridged back to the caller through a task.
 */
using System.IO;
using PortWho.Desktop.Interop;
using PortWho.Presentation.Services;

namespace PortWho.Desktop.Services;

/// <summary>
/// Reveals a file in Explorer with its item selected. Explorer
/// expects an STA thread, so the task may complete from another thread after
/// the UI has been dispatched.
/// </summary>
internal sealed class WindowsShellService : IShellService
{
    public Task<bool> ShowInFolderAsync(string filePath)
    {
        // Relative or blank paths are rejected at once with false, so no thread is started for
        // them.
        if (string.IsNullOrWhiteSpace(filePath) || !Path.IsPathFullyQualified(filePath))
        {
            return Task.FromResult(false);
        }

        // Continuations run asynchronously, so code awaiting the task never resumes on the
        // short-lived STA thread.
        var completion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Exceptions from the shell call become a faulted task instead of an unhandled exception
        // on a background thread.
        Thread thread = new(() =>
        {
            try
            {
                completion.TrySetResult(ShowInFolder(filePath));
            }
            catch (Exception failure)
            {
                completion.TrySetException(failure);
            }
        }) { IsBackground = true, Name = "PortWho shell" };
        // The apartment state must be set before Start; once the thread is running it can no
        // longer be changed.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    private static bool ShowInFolder(string filePath)
    {
        // Verify, not assume: the file may have been removed since its path
        // was read. A missing file returns false -- a
        // typed fact for the caller -- not an exception.
        if (!File.Exists(filePath))
        {
            return false;
        }
        // This converts the path to a shell item ID list. A zero pointer means the shell could not
        // resolve the path.
        nint pidl = NativeMethods.ILCreateFromPathW(filePath);
        if (pidl == IntPtr.Zero)
        {
            return false;
        }
        try
        {
            // The call returns an HRESULT, and any non-negative value counts as success.
            return NativeMethods.SHOpenFolderAndSelectItems(pidl, 0, IntPtr.Zero, 0) >= 0;
        }
        finally
        {
            // The ID list is freed on every path after it was created, including when the call
            // throws.
            NativeMethods.ILFree(pidl);
        }
    }
}
