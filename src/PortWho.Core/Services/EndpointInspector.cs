/*
 * Builds the filtered list of endpoints paired with their owning process details. InspectAsync
 * fetches all endpoints once and drops those failing the endpoint criteria before any process
 * work. It inspects each remaining process ID at most once per call through a local cache.
 * Inspection failures become failed ProcessInfo values so one unreadable process does not abort
 * the listing, while cancellation still propagates.
 */
using PortWho.Core.Models;

namespace PortWho.Core.Services;

/// <summary>Coordinates endpoint enumeration, caching, filtering, and enrichment.</summary>
public sealed class EndpointInspector
{
    private readonly INetworkEndpointProvider _endpointProvider;
    private readonly IProcessInspector _processInspector;

    /// <summary>Initializes a new inspector using injected data-source abstractions.</summary>
    public EndpointInspector(INetworkEndpointProvider endpointProvider, IProcessInspector processInspector)
    {
        ArgumentNullException.ThrowIfNull(endpointProvider);
        ArgumentNullException.ThrowIfNull(processInspector);
        _endpointProvider = endpointProvider;
        _processInspector = processInspector;
    }

    /// <summary>
    /// Enumerates active endpoints, applies filters, enriches each unique matching
    /// process once, and returns the matching results in enumeration order.
    /// </summary>
    /// <exception cref="OperationCanceledException">Thrown when cancellation is requested.</exception>
    public async Task<IReadOnlyList<InspectedEndpoint>> InspectAsync(
        EndpointFilter? filter = null,
        CancellationToken cancellationToken = default)
    {
        filter ??= EndpointFilter.None;
        var endpoints = await _endpointProvider.GetEndpointsAsync(cancellationToken).ConfigureAwait(false);
        // The cache lasts only for this call, so each call sees fresh process data. It also keeps
        // processes later rejected by the search, so a PID shared by several endpoints is
        // inspected once either way.
        var cache = new Dictionary<int, ProcessInfo>();
        var results = new List<InspectedEndpoint>();
        foreach (var endpoint in endpoints)
        {
            // Checked on every endpoint because the process inspection below can be slow.
            cancellationToken.ThrowIfCancellationRequested();
            if (!filter.MatchesEndpoint(endpoint))
            {
                continue;
            }

            if (!cache.TryGetValue(endpoint.ProcessId, out var process))
            {
                // Reached only for endpoints that passed the endpoint filter, so rows that would
                // be dropped never cost a process lookup.
                process = InspectProcess(endpoint.ProcessId, cancellationToken);
                cache.Add(endpoint.ProcessId, process);
            }

            if (filter.MatchesProcess(process))
            {
                results.Add(new InspectedEndpoint(endpoint, process));
            }
        }

        return results;
    }

    private ProcessInfo InspectProcess(int processId, CancellationToken cancellationToken)
    {
        try
        {
            // A null result and any non-cancellation exception both become a failed ProcessInfo
            // holding a message, so the endpoint can still be listed if the search allows it.
            return _processInspector.Inspect(processId, cancellationToken)
                ?? ProcessInfo.Failed(processId, "The process inspector returned no result.");
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation stops InspectAsync instead of being recorded as a failed
            // process.
            throw;
        }
        catch (Exception exception)
        {
            return ProcessInfo.Failed(processId, exception.Message);
        }
    }
}
