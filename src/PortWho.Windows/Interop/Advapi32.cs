/*
 * The service control manager functions the service map uses, and ENUM_SERVICE_STATUS_PROCESSW,
 * the entry EnumServicesStatusEx writes for the SC_ENUM_PROCESS_INFO level. The entries' string
 * pointers point into the same buffer as the entries.
 */
using System.Runtime.InteropServices;

namespace PortWho.Windows.Interop;

internal static partial class Advapi32
{
    private const string Library = "advapi32.dll";

    /// <summary>
    /// Opens the service control manager; the handle is invalid on failure, with the reason as the
    /// last error. Null names mean this machine's active database.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "OpenSCManagerW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    internal static partial SafeServiceHandle OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    /// <summary>
    /// Writes as many entries as <paramref name="services"/> holds, starting at
    /// <paramref name="resumeHandle"/>. When more remain it fails with ERROR_MORE_DATA, setting
    /// <paramref name="bytesNeeded"/> and the resume handle for the next call.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "EnumServicesStatusExW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool EnumServicesStatusEx(
        SafeServiceHandle scManager,
        int infoLevel,
        uint serviceType,
        uint serviceState,
        IntPtr services,
        uint bufSize,
        out uint bytesNeeded,
        out uint servicesReturned,
        ref uint resumeHandle,
        string? groupName);

    [LibraryImport(Library, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CloseServiceHandle(IntPtr scObject);
}

/// <summary>
/// ENUM_SERVICE_STATUS_PROCESSW.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct EnumServiceStatusProcess
{
    /// <summary>
    /// Null-terminated UTF-16 strings inside the enumeration buffer.
    /// </summary>
    internal IntPtr ServiceName;
    internal IntPtr DisplayName;
    internal ServiceStatusProcess Status;
}

/// <summary>
/// SERVICE_STATUS_PROCESS. ProcessId is 0 while the service is not running.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ServiceStatusProcess
{
    internal uint ServiceType;
    internal uint CurrentState;
    internal uint ControlsAccepted;
    internal uint Win32ExitCode;
    internal uint ServiceSpecificExitCode;
    internal uint CheckPoint;
    internal uint WaitHint;
    internal uint ProcessId;
    internal uint ServiceFlags;
}
