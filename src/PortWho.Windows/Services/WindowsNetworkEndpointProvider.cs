/*
 * Reads the TCP listener table and the UDP endpoint table for both IPv4 and IPv6 through IP
 * Helper, and turns each raw table into NetworkEndpoint records. The four reads always run in the
 * same order: TCP4, TCP6, UDP4, UDP6. A cancellation check comes before each read, and the results
 * are concatenated. The async method does all of this synchronously and only wraps the outcome in
 * a completed task.
 */
using PortWho.Core.Models;
using PortWho.Core.Services;
using PortWho.Windows.Interop;
using System.ComponentModel;

namespace PortWho.Windows.Services;

/// <summary>
/// Reads TCP and UDP endpoint ownership from IP Helper extended tables.
/// </summary>
public sealed class WindowsNetworkEndpointProvider : INetworkEndpointProvider
{
    /// <summary>
    /// Windows socket address families: AF_INET and AF_INET6.
    /// </summary>
    private const uint AfInet = 2;
    private const uint AfInet6 = 23;
    private const int ErrorNotSupported = 50;

    public Task<IReadOnlyList<NetworkEndpoint>> GetEndpointsAsync(CancellationToken cancellationToken = default)
    {
        // A token already cancelled yields a cancelled task without reading any table.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<IReadOnlyList<NetworkEndpoint>>(cancellationToken);
        }

        // Contain only documented read failures (Win32 or InvalidOperation): allocation
        // limits and data-integrity errors, such as unexpected entry sizes, remain faults.
        try
        {
            // Exceptions other than the kinds caught below are thrown directly from this method,
            // not through the returned task.
            return Task.FromResult(GetEndpoints(cancellationToken));
        }
        catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
        {
            // Only the caller's own token counts as cancellation here.
            return Task.FromCanceled<IReadOnlyList<NetworkEndpoint>>(cancellationToken);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return Task.FromException<IReadOnlyList<NetworkEndpoint>>(ex);
        }
    }

    public IReadOnlyList<NetworkEndpoint> GetEndpoints(CancellationToken cancellationToken = default)
    {
        var endpoints = new List<NetworkEndpoint>();

        cancellationToken.ThrowIfCancellationRequested();
        endpoints.AddRange(IpHelperTableParser.ParseTcp4(ReadTcpTable(AfInet)));

        cancellationToken.ThrowIfCancellationRequested();
        endpoints.AddRange(IpHelperTableParser.ParseTcp6(ReadTcpTable(AfInet6)));

        cancellationToken.ThrowIfCancellationRequested();
        endpoints.AddRange(IpHelperTableParser.ParseUdp4(ReadUdpTable(AfInet)));

        cancellationToken.ThrowIfCancellationRequested();
        endpoints.AddRange(IpHelperTableParser.ParseUdp6(ReadUdpTable(AfInet6)));

        return endpoints;
    }

    private static byte[] ReadTcpTable(uint addressFamily)
    {
        // OwnerPidListener limits the TCP table to listening sockets, each with its owning process
        // ID. Passing false requests the rows unsorted.
        return ReadTable(
            addressFamily,
            (IntPtr table, ref uint size) => IpHelperApi.GetExtendedTcpTable(
                table,
                ref size,
                false,
                addressFamily,
                TcpTableClass.OwnerPidListener,
                0));
    }

    private static byte[] ReadUdpTable(uint addressFamily)
    {
        // UDP has no listening state, so the OwnerPid table lists every bound UDP endpoint with
        // its owner.
        return ReadTable(
            addressFamily,
            (IntPtr table, ref uint size) => IpHelperApi.GetExtendedUdpTable(
                table,
                ref size,
                false,
                addressFamily,
                UdpTableClass.OwnerPid,
                0));
    }

    private static byte[] ReadTable(uint addressFamily, IpHelperTableQuery query)
    {
        try
        {
            return NativeTableReader.Read(query);
        }
        catch (Win32Exception ex)
            when (addressFamily == AfInet6 && ex.NativeErrorCode == ErrorNotSupported)
        {
            // A system without IPv6 support answers ERROR_NOT_SUPPORTED. For IPv6 only, that
            // becomes an empty byte array, which the IPv6 parser then receives.
            return Array.Empty<byte>();
        }
    }
}
