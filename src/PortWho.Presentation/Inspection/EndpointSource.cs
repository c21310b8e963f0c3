/*
 * Runs one capture on a thread-pool thread, pairing a fresh process inspector from the factory
 * with the endpoint provider in an EndpointInspector that reads every endpoint unfiltered.
 * Warnings are taken from the inspector only if it reports them, and the capture time comes from
 * the injected TimeProvider after inspection completes. The inspector is disposed in finally,
 * whether inspection succeeds, throws or is cancelled.
 */
using PortWho.Core.Models;
using PortWho.Core.Services;

namespace PortWho.Presentation.Inspection;

/// <summary>
/// Produces <see cref="InspectionSnapshot"/>s. Each capture constructs, uses and disposes its own process
/// inspector, so process data is never reused across captures and the process table is only as old as
/// the capture that produced it.
/// </summary>
public sealed class EndpointSource : IEndpointSource
{
    private readonly INetworkEndpointProvider   _endpointProvider;
    private readonly Func<IProcessInspector>   _createProcessInspector;
    private readonly TimeProvider                _timeProvider;

    public EndpointSource(INetworkEndpointProvider endpointProvider, Func<IProcessInspector> createProcessInspector, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(endpointProvider);
        ArgumentNullException.ThrowIfNull(createProcessInspector);
        ArgumentNullException.ThrowIfNull(timeProvider);

        _endpointProvider       = endpointProvider;
        _createProcessInspector = createProcessInspector;
        _timeProvider           = timeProvider;
    }

    /// <summary>
    /// Passing the token to Task.Run as well means an already-cancelled token yields a cancelled
    /// task without starting the capture.
    /// </summary>
    public Task<InspectionSnapshot> CaptureAsync(CancellationToken cancellationToken) =>
        Task.Run(() => CaptureCoreAsync(cancellationToken), cancellationToken);

    private async Task<InspectionSnapshot> CaptureCoreAsync(CancellationToken cancellationToken)
    {
        var processInspector = _createProcessInspector();

        try
        {
            var endpoints = await new EndpointInspector(_endpointProvider, processInspector)
                .InspectAsync(EndpointFilter.None, cancellationToken)
                .ConfigureAwait(false);

            // Warnings are read here, before the finally block disposes the inspector; inspectors
            // that do not report warnings contribute an empty list.
            var warnings = processInspector is IInspectionWarnings reporter ? reporter.Warnings : [];

            return new InspectionSnapshot(endpoints, _timeProvider.GetUtcNow(), warnings);
        }
        finally
        {
            (processInspector as IDisposable)?.Dispose();
        }
    }
}
