/*
 * Exposes the Windows process inspector as both an inspector and a warning source. Each inspection
 * is handed straight to one shared non-elevated inner inspector, and the warnings list is built
 * from that same inner object, so it reflects whatever service lookup error the inner object
 * currently reports.
 */
using PortWho.Core.Models;
using PortWho.Core.Services;
using PortWho.Presentation.Inspection;
using PortWho.Windows.Services;

namespace PortWho.Desktop.Services;

/// <summary>
/// Adapts the process inspector to the presentation warning protocol. The
/// Windows service connection is optional diagnostic detail, never a startup
/// gate: snapshots still show their ports, paths and image metadata when it
/// fails.
/// </summary>
internal sealed class WindowsSnapshotInspector : IProcessInspector, IInspectionWarnings
{
    private readonly WindowsProcessInspector _inner = new(checkSignatures: false);

    /// <summary>
    /// The list is empty or holds one line. Trailing periods are trimmed so the message ends with
    /// exactly one, for example "Access denied." becomes "Windows service names are unavailable:
    /// Access denied."
    /// </summary>
    public IReadOnlyList<string> Warnings => _inner.ServiceLookupError is { } error
        ? [$"Windows service names are unavailable: {error.TrimEnd('.')}."]
        : [];

    public ProcessInfo Inspect(int processId, CancellationToken cancellationToken = default)
        => _inner.Inspect(processId, cancellationToken);
}
