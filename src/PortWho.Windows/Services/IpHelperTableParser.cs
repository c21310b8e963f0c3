/*
 * Turns the raw IP Helper tables into NetworkEndpoint records. Each table is a DWORD entry count
 * followed by fixed-size rows: MIB_TCPTABLE_OWNER_PID, MIB_TCP6TABLE_OWNER_PID,
 * MIB_UDPTABLE_OWNER_PID and MIB_UDP6TABLE_OWNER_PID. Counts, process IDs and scope IDs are in the
 * machine's byte order; addresses and ports are in network byte order, a port in the first two
 * bytes of its DWORD.
 */
using PortWho.Core.Models;
using System.Buffers.Binary;
using System.Net;

namespace PortWho.Windows.Services;

/// <summary>
/// Parses the owner-PID TCP and UDP tables for IPv4 and IPv6.
/// </summary>
internal static class IpHelperTableParser
{
    private const int CountSize = sizeof(uint);

    internal static IReadOnlyList<NetworkEndpoint> ParseTcp4(byte[] table) =>
        Parse(table, TransportProtocol.Tcp, rowSize: 24, addressOffset: 4, addressLength: 4, portOffset: 8, processIdOffset: 20);

    internal static IReadOnlyList<NetworkEndpoint> ParseTcp6(byte[] table) =>
        Parse(table, TransportProtocol.Tcp, rowSize: 56, addressOffset: 0, addressLength: 16, portOffset: 20, processIdOffset: 52);

    internal static IReadOnlyList<NetworkEndpoint> ParseUdp4(byte[] table) =>
        Parse(table, TransportProtocol.Udp, rowSize: 12, addressOffset: 0, addressLength: 4, portOffset: 4, processIdOffset: 8);

    internal static IReadOnlyList<NetworkEndpoint> ParseUdp6(byte[] table) =>
        Parse(table, TransportProtocol.Udp, rowSize: 28, addressOffset: 0, addressLength: 16, portOffset: 20, processIdOffset: 24);

    /// <summary>
    /// An empty array, which stands for a family the system does not support, gives no endpoints.
    /// A table too short for its count throws <see cref="InvalidDataException"/>; bytes past the
    /// last row are ignored, since a table may shrink between the size query and the read.
    /// </summary>
    private static NetworkEndpoint[] Parse(
        byte[] table,
        TransportProtocol protocol,
        int rowSize,
        int addressOffset,
        int addressLength,
        int portOffset,
        int processIdOffset)
    {
        if (table.Length == 0)
        {
            return [];
        }

        // A table of one to three bytes lacks even its count, and is too short like one whose rows
        // fall short of the count.
        uint count = table.Length >= CountSize ? BitConverter.ToUInt32(table, 0) : 0;
        if (table.Length < CountSize + (long)count * rowSize)
        {
            throw new InvalidDataException(
                $"The {protocol} table's {table.Length} bytes are too few for its {count} entries of {rowSize} bytes.");
        }

        var endpoints = new NetworkEndpoint[count];
        for (int index = 0; index < endpoints.Length; index++)
        {
            ReadOnlySpan<byte> row = table.AsSpan(CountSize + index * rowSize, rowSize);
            ReadOnlySpan<byte> address = row.Slice(addressOffset, addressLength);
            // An IPv6 row's scope ID follows its address and stays on it, so fe80::1%7 keeps the 7.
            IPAddress localAddress = addressLength == 4
                ? new IPAddress(address)
                : new IPAddress(address, BitConverter.ToUInt32(row.Slice(addressOffset + 16)));
            endpoints[index] = new NetworkEndpoint(
                protocol,
                localAddress,
                BinaryPrimitives.ReadUInt16BigEndian(row.Slice(portOffset)),
                checked((int)BitConverter.ToUInt32(row.Slice(processIdOffset))));
        }

        return endpoints;
    }
}
