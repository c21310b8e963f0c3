/*
 * Checks the rules the Windows services rest on, without the system: how IpHelperTableParser reads
 * the owner-PID tables (network byte order for addresses and ports, an IPv6 row's scope ID kept on
 * its address, each table's row size, and a table too short for its count), and how
 * ProcessImageResolver places an exit, a creation and a set-back clock relative to its stamps.
 */
using PortWho.Core.Models;
using PortWho.Windows.Services;
using System.Net;

namespace PortWho.Windows.Tests;

public sealed class WindowsServicesRulesTests
{
    /// <summary>
    /// The port DWORD's upper two bytes are not part of the port, so 0xAB and 0xCD there are
    /// ignored; the process ID is in the machine's order.
    /// </summary>
    [Fact]
    public void ParseTcp4_reads_address_and_port_in_network_byte_order()
    {
        byte[] row = [.. Dword(2), 127, 0, 0, 1, 0x1F, 0x90, 0xAB, 0xCD, .. new byte[8], .. Dword(4321)];

        NetworkEndpoint endpoint = Assert.Single(IpHelperTableParser.ParseTcp4(Table(1, row)));

        Assert.Equal(new NetworkEndpoint(TransportProtocol.Tcp, IPAddress.Loopback, 8080, 4321), endpoint);
    }

    /// <summary>
    /// Both IPv6 layouts put the scope ID right after the address; their process IDs lie at
    /// different offsets.
    /// </summary>
    [Fact]
    public void IPv6_rows_keep_their_scope_id_on_the_address()
    {
        byte[] address = IPAddress.Parse("fe80::1").GetAddressBytes();
        byte[] tcpRow = [.. address, .. Dword(7), 0x00, 0x50, 0, 0, .. new byte[24], .. Dword(2), .. Dword(11)];
        byte[] udpRow = [.. address, .. Dword(9), 0x00, 0x35, 0, 0, .. Dword(12)];

        NetworkEndpoint tcp = Assert.Single(IpHelperTableParser.ParseTcp6(Table(1, tcpRow)));
        NetworkEndpoint udp = Assert.Single(IpHelperTableParser.ParseUdp6(Table(1, udpRow)));

        Assert.Equal(new NetworkEndpoint(TransportProtocol.Tcp, IPAddress.Parse("fe80::1%7"), 80, 11), tcp);
        Assert.Equal(7, tcp.LocalAddress.ScopeId);
        Assert.Equal(new NetworkEndpoint(TransportProtocol.Udp, IPAddress.Parse("fe80::1%9"), 53, 12), udp);
        Assert.Equal(9, udp.LocalAddress.ScopeId);
    }

    /// <summary>
    /// An empty array (a family the system does not support) gives nothing, two full rows give
    /// two endpoints, and one byte less, or a count cut short, throws.
    /// </summary>
    [Theory]
    [InlineData("tcp4", 24)]
    [InlineData("tcp6", 56)]
    [InlineData("udp4", 12)]
    [InlineData("udp6", 28)]
    public void Tables_too_short_for_their_count_are_rejected(string table, int rowSize)
    {
        Assert.Empty(Parse(table, []));
        Assert.Equal(2, Parse(table, Table(2, new byte[2 * rowSize])).Count);
        Assert.Throws<InvalidDataException>(() => Parse(table, Table(2, new byte[2 * rowSize - 1])));
        Assert.Throws<InvalidDataException>(() => Parse(table, [2, 0]));
    }

    /// <summary>
    /// Creation at 10,000,000, the coarse stamp at 50,000,000 (so exits before 40,000,000 lie
    /// before the read), the precise stamp at 50,100,000 and now at 60,000,000.
    /// </summary>
    [Theory]
    [InlineData(9_000_000, ProcessImageResolver.ExitedDetail)]
    [InlineData(60_000_001, ProcessImageResolver.ExitedDetail)]
    [InlineData(39_999_999, ProcessImageResolver.ExitedBeforeListReadDetail)]
    [InlineData(40_000_000, ProcessImageResolver.ExitedDetail)]
    [InlineData(50_099_999, ProcessImageResolver.ExitedDetail)]
    [InlineData(50_100_000, ProcessImageResolver.ExitedAfterListReadStartedDetail)]
    [InlineData(60_000_000, ProcessImageResolver.ExitedAfterListReadStartedDetail)]
    public void DescribeExit_places_the_exit_relative_to_the_list_read(long exitTime, string expected) =>
        Assert.Equal(expected, ProcessImageResolver.DescribeExit(10_000_000, exitTime, 50_000_000, 50_100_000, 60_000_000));

    /// <summary>
    /// The list was read by 1,000 and now is 1,500: only a creation in (1,000, 1,500] names a
    /// later process.
    /// </summary>
    [Theory]
    [InlineData(800, false)]
    [InlineData(1_000, false)]
    [InlineData(1_200, true)]
    [InlineData(1_500, true)]
    [InlineData(1_600, false)]
    public void IsCreatedAfter_accepts_only_creations_between_the_read_and_now(long creationTime, bool expected) =>
        Assert.Equal(expected, ProcessImageResolver.IsCreatedAfter(creationTime, 1_000, 1_500));

    /// <summary>
    /// The monotonic clock measured 30,000,000; the system clock may fall behind it by 500,000.
    /// </summary>
    [Theory]
    [InlineData(20_000_000, true)]
    [InlineData(29_499_999, true)]
    [InlineData(29_500_000, false)]
    [InlineData(31_000_000, false)]
    public void IsClockSetBack_allows_the_tolerance(long clockElapsed, bool expected) =>
        Assert.Equal(expected, ProcessImageResolver.IsClockSetBack(clockElapsed, 30_000_000));

    private static byte[] Dword(uint value) => BitConverter.GetBytes(value);

    private static byte[] Table(uint count, byte[] rows) => [.. Dword(count), .. rows];

    private static IReadOnlyList<NetworkEndpoint> Parse(string table, byte[] bytes) => table switch
    {
        "tcp4" => IpHelperTableParser.ParseTcp4(bytes),
        "tcp6" => IpHelperTableParser.ParseTcp6(bytes),
        "udp4" => IpHelperTableParser.ParseUdp4(bytes),
        _ => IpHelperTableParser.ParseUdp6(bytes),
    };
}
