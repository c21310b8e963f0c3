/*
 * Decides whether an endpoint row should be shown, split into a cheap endpoint check and a process
 * check. Callers run MatchesEndpoint on raw endpoint data first and MatchesProcess only once
 * process details exist. Each unset criterion accepts everything, and set criteria must all hold.
 */
using System.Net.Sockets;
using PortWho.Core.Models;

namespace PortWho.Core.Services;

/// <summary>Immutable filter for endpoint and process display criteria.</summary>
/// <remarks>
/// The process search is intentionally lazy.  Endpoint-only predicates can skip
/// expensive resource and verification work.  When a user enters search text,
/// <see cref="EndpointInspector"/> inspects each unique matching process once
/// and applies both endpoint and process predicates before returning a row.
/// </remarks>
public sealed record EndpointFilter(
    int? Port = null,
    TransportProtocol? Protocol = null,
    AddressFamily? AddressFamily = null,
    int? ProcessId = null,
    string? Search = null)
{
    /// <summary>The filter that accepts every active endpoint.</summary>
    public static EndpointFilter None { get; } = new();

    /// <summary>Gets whether non-blank search text is configured.</summary>
    public bool HasSearch => !string.IsNullOrWhiteSpace(Search);

    /// <summary>Evaluates endpoint predicates without requiring process data.</summary>
    public bool MatchesEndpoint(NetworkEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // A set port is compared with the local port only, so Port 443 rejects an endpoint on
        // local port 8443.
        if (Port is int port && endpoint.LocalPort != port)
        {
            return false;
        }

        if (Protocol is TransportProtocol protocol && endpoint.Protocol != protocol)
        {
            return false;
        }

        if (AddressFamily is AddressFamily family && endpoint.LocalAddress.AddressFamily != family)
        {
            return false;
        }

        return ProcessId is not int requestedProcessId || endpoint.ProcessId == requestedProcessId;
    }

    /// <summary>Evaluates the multi-field process search.</summary>
    public bool MatchesProcess(ProcessInfo process)
    {
        ArgumentNullException.ThrowIfNull(process);
        // Blank or whitespace-only search accepts every process, so rows stay visible even when
        // process details could not be read.
        if (!HasSearch)
        {
            return true;
        }

        // HasSearch already guarantees Search is non-null. Trimming turns "  svc " into "svc".
        var text = Search!.Trim();
        return Contains(process.Name, text) ||
               Contains(process.ExecutablePath, text) ||
               Contains(process.Signature.Signer, text) ||
               Contains(process.Signature.Organization, text) ||
               process.Services.Any(service => Contains(service.Name, text) || Contains(service.DisplayName, text));
    }

    /// <summary>
    /// Null fields count as no match instead of throwing, and case is ignored, so "SVC" finds
    /// "mysvc".
    /// </summary>
    private static bool Contains(string? value, string search) =>
        value?.Contains(search, StringComparison.OrdinalIgnoreCase) == true;
}
