/*
 * Runs the Windows services as the programs join them, against the system they run on (on Linux,
 * the stand-in under stubs/win32): the endpoint provider must find a TCP listener and a UDP socket
 * this test opens on 127.0.0.1, owned by this process, and the process inspector must resolve this
 * process's name and path, with or without a signature check, and report an ID with no process
 * behind it as not found.
 */
using PortWho.Core.Models;
using PortWho.Windows.Services;
using System.Net;
using System.Net.Sockets;

namespace PortWho.Windows.Tests;

public sealed class WindowsServicesTests
{
    /// <summary>
    /// A multiple of four, as Windows process IDs are, far above Linux's largest (2^22).
    /// </summary>
    private const int NoSuchProcessId = int.MaxValue - 3;

    [Fact]
    public async Task Provider_finds_this_process_tcp_listener_and_udp_socket()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int tcpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        int udpPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;

        IReadOnlyList<NetworkEndpoint> endpoints = await new WindowsNetworkEndpointProvider().GetEndpointsAsync();

        Assert.Contains(new NetworkEndpoint(TransportProtocol.Tcp, IPAddress.Loopback, tcpPort, Environment.ProcessId), endpoints);
        Assert.Contains(new NetworkEndpoint(TransportProtocol.Udp, IPAddress.Loopback, udpPort, Environment.ProcessId), endpoints);
    }

    /// <summary>
    /// The test host's own executable carries no Authenticode signature and no catalog lists it;
    /// with checking off the signature is never looked at.
    /// </summary>
    [Theory]
    [InlineData(true, SignatureStatus.NotSigned)]
    [InlineData(false, SignatureStatus.NotChecked)]
    public void Inspector_resolves_this_process(bool checkSignatures, SignatureStatus expected)
    {
        ProcessInfo process = new WindowsProcessInspector(checkSignatures).Inspect(Environment.ProcessId);

        Assert.Equal(ProcessLookupStatus.Resolved, process.Status);
        Assert.Equal(Environment.ProcessPath, process.ExecutablePath);
        Assert.Equal(Path.GetFileNameWithoutExtension(Environment.ProcessPath), process.Name);
        Assert.Equal(expected, process.Signature.Status);
    }

    [Fact]
    public void Inspector_reports_a_process_id_without_a_process_as_not_found()
    {
        ProcessInfo process = new WindowsProcessInspector(checkSignatures: false).Inspect(NoSuchProcessId);

        Assert.Equal(ProcessLookupStatus.NotFound, process.Status);
        Assert.Null(process.ExecutablePath);
        Assert.Equal(ProcessImageResolver.NoLongerExistsDetail, process.Detail);
    }
}
