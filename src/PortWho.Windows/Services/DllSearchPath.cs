/*
 * Restricts where Windows looks for DLLs loaded later in the process, so that a DLL planted beside
 * the executable or in the working directory is never picked up in place of the system's own.
 */
using PortWho.Windows.Interop;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PortWho.Windows.Services;

/// <summary>
/// Sets the process's default DLL directories.
/// </summary>
public static class DllSearchPath
{
    private const uint LoadLibrarySearchSystem32 = 0x00000800;

    /// <summary>
    /// Makes later DLL loads search System32 alone; throws <see cref="Win32Exception"/> on failure.
    /// </summary>
    public static void RestrictToSystem32()
    {
        if (!Kernel32.SetDefaultDllDirectories(LoadLibrarySearchSystem32))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
    }
}
