/*
 * The kernel32 functions the process-image resolver, the device path map and the DLL search path
 * use: system clock stamps, process handles with their image path, exit code and times, DOS device
 * names and the default DLL directories. FILETIMEs are passed as longs, in 100-nanosecond units
 * since 1601.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace PortWho.Windows.Interop;

internal static partial class Kernel32
{
    private const string Library = "kernel32.dll";

    [LibraryImport(Library)]
    internal static partial void GetSystemTimeAsFileTime(out long systemTimeAsFileTime);

    [LibraryImport(Library)]
    internal static partial void GetSystemTimePreciseAsFileTime(out long systemTimeAsFileTime);

    /// <summary>
    /// Opens a process; the handle is invalid on failure, with the reason as the last error.
    /// </summary>
    [LibraryImport(Library, SetLastError = true)]
    internal static partial SafeProcessHandle OpenProcess(
        uint desiredAccess,
        [MarshalAs(UnmanagedType.Bool)] bool inheritHandle,
        uint processId);

    /// <summary>
    /// <paramref name="size"/> goes in as the buffer's length in characters and comes back as the
    /// length of the path, without its terminating null.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "QueryFullProcessImageNameW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool QueryFullProcessImageName(
        SafeProcessHandle process,
        uint flags,
        [Out] char[] exeName,
        ref uint size);

    [LibraryImport(Library, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetExitCodeProcess(SafeProcessHandle process, out uint exitCode);

    [LibraryImport(Library, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetProcessTimes(
        SafeProcessHandle process,
        out long creationTime,
        out long exitTime,
        out long kernelTime,
        out long userTime);

    /// <summary>
    /// Fills <paramref name="targetPath"/> with the device names <paramref name="deviceName"/> maps
    /// to, each null-terminated; returns the characters stored, or 0 on failure.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "QueryDosDeviceW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    internal static partial uint QueryDosDevice(string? deviceName, [Out] char[] targetPath, uint max);

    [LibraryImport(Library, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool SetDefaultDllDirectories(uint directoryFlags);
}
