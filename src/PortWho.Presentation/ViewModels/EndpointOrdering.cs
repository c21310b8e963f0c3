/*
 * The two orders of the endpoint list. DefaultOrder is the order a snapshot's rows are built in:
 * by process id, then protocol, port and address. Row keys are numbered and Sequence is assigned
 * while walking it, so it has to be the same for the same endpoints from scan to scan. Comparison
 * sorts rows by one column and breaks ties by Sequence, so equal cells always keep the default
 * order, in either direction.
 */
using System.Net;
using System.Net.Sockets;
using PortWho.Core.Models;

namespace PortWho.Presentation.ViewModels;

/// <summary>Orders endpoints and rows for display.</summary>
public static class EndpointOrdering
{
    private static readonly Comparer<IPAddress> Addresses = Comparer<IPAddress>.Create(CompareAddresses);

    /// <summary>
    /// The endpoints by process id, protocol (TCP first), port and address (IPv4 first). The sort is
    /// stable, so endpoints that tie on all of these keep the order the system listed them in.
    /// </summary>
    public static IReadOnlyList<InspectedEndpoint> DefaultOrder(IReadOnlyList<InspectedEndpoint> endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        return endpoints
            .OrderBy(static inspected => inspected.Endpoint.ProcessId)
            .ThenBy(static inspected => inspected.Endpoint.Protocol)
            .ThenBy(static inspected => inspected.Endpoint.LocalPort)
            .ThenBy(static inspected => inspected.Endpoint.LocalAddress, Addresses)
            .ToList();
    }

    /// <summary>
    /// Rows by <paramref name="column"/>, reversed when <paramref name="descending"/>; rows with equal
    /// cells stay in the default order (<see cref="EndpointRowViewModel.Sequence"/>) either way.
    /// </summary>
    public static Comparison<EndpointRowViewModel> Comparison(EndpointColumn column, bool descending)
    {
        // Text columns ignore case and culture, so the order never depends on the user's locale.
        Comparison<EndpointRowViewModel> byColumn = column switch
        {
            EndpointColumn.Protocol => static (left, right) => left.Endpoint.Protocol.CompareTo(right.Endpoint.Protocol),
            EndpointColumn.AddressFamily => static (left, right) =>
                left.Endpoint.LocalAddress.AddressFamily.CompareTo(right.Endpoint.LocalAddress.AddressFamily),
            EndpointColumn.LocalAddress => static (left, right) => CompareAddresses(left.Endpoint.LocalAddress, right.Endpoint.LocalAddress),
            EndpointColumn.Port => static (left, right) => left.Port.CompareTo(right.Port),
            EndpointColumn.ProcessId => static (left, right) => left.ProcessId.CompareTo(right.ProcessId),
            EndpointColumn.Process => static (left, right) => CompareText(left.ProcessNameText, right.ProcessNameText),
            EndpointColumn.Services => static (left, right) => CompareText(left.ServicesText, right.ServicesText),
            EndpointColumn.Publisher => static (left, right) => CompareText(left.PublisherText, right.PublisherText),
            // A row without a path (null) sorts before every path.
            EndpointColumn.Path => static (left, right) => CompareText(left.ExecutablePath, right.ExecutablePath),
            _ => throw new ArgumentOutOfRangeException(nameof(column), column, "Unknown column."),
        };

        return (left, right) =>
        {
            // Only the column comparison is reversed; the tie-break stays ascending.
            int result = descending ? byColumn(right, left) : byColumn(left, right);
            return result != 0 ? result : left.Sequence.CompareTo(right.Sequence);
        };
    }

    private static int CompareText(string? left, string? right) => StringComparer.OrdinalIgnoreCase.Compare(left, right);

    /// <summary>
    /// IPv4 before IPv6, then byte by byte, so 10.0.0.2 precedes 10.0.0.10; IPv6 addresses that
    /// differ only in scope are ordered by scope id.
    /// </summary>
    private static int CompareAddresses(IPAddress left, IPAddress right)
    {
        int result = left.AddressFamily.CompareTo(right.AddressFamily);
        if (result == 0)
        {
            result = left.GetAddressBytes().AsSpan().SequenceCompareTo(right.GetAddressBytes());
        }

        // ScopeId throws for IPv4, so it is read only for two IPv6 addresses.
        return result == 0 && left.AddressFamily == AddressFamily.InterNetworkV6
            ? left.ScopeId.CompareTo(right.ScopeId)
            : result;
    }
}
