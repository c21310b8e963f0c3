/*
 * The IP Helper functions that read the extended TCP and UDP tables, with the table classes the
 * endpoint provider asks for and the delegate through which NativeTableReader calls either one.
 * Both functions return their Win32 error instead of setting the last error.
 */
using System.Runtime.InteropServices;

namespace PortWho.Windows.Interop;

/// <summary>
/// TCP_TABLE_CLASS: which TCP rows are listed and what each row holds.
/// </summary>
internal enum TcpTableClass
{
    /// <summary>
    /// Listening sockets, each with its owning process ID (MIB_TCPTABLE_OWNER_PID).
    /// </summary>
    OwnerPidListener = 3,
}

/// <summary>
/// UDP_TABLE_CLASS: what each UDP row holds.
/// </summary>
internal enum UdpTableClass
{
    /// <summary>
    /// Each bound endpoint with its owning process ID (MIB_UDPTABLE_OWNER_PID).
    /// </summary>
    OwnerPid = 1,
}

/// <summary>
/// One table query: <paramref name="size"/> goes in as the buffer's size in bytes and comes back as
/// the size the table needs when the call answers ERROR_INSUFFICIENT_BUFFER.
/// </summary>
/// <returns>The Win32 error, 0 on success.</returns>
internal delegate uint IpHelperTableQuery(IntPtr table, ref uint size);

internal static partial class IpHelperApi
{
    private const string Library = "iphlpapi.dll";

    [LibraryImport(Library)]
    internal static partial uint GetExtendedTcpTable(
        IntPtr tcpTable,
        ref uint size,
        [MarshalAs(UnmanagedType.Bool)] bool order,
        uint addressFamily,
        TcpTableClass tableClass,
        uint reserved);

    [LibraryImport(Library)]
    internal static partial uint GetExtendedUdpTable(
        IntPtr udpTable,
        ref uint size,
        [MarshalAs(UnmanagedType.Bool)] bool order,
        uint addressFamily,
        UdpTableClass tableClass,
        uint reserved);
}
