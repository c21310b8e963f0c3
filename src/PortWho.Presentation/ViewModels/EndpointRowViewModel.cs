/*
 * Holds one listener's display data: the constructor formats every fixed cell text once from the
 * captured endpoint and process, and after that only the signature side of the row changes.
 * MarkSignaturePending and SetSignature are the only mutators. Each rebuilds _currentProcess from
 * the fixed Process with a new Signature, then announces every signature-derived member through
 * RaiseSignatureChanged. State, tone, publisher and verdict texts are recomputed by EndpointText
 * on each read from Process, _signature and the pending flag. HasSameCapture compares endpoint and
 * process metadata but not the signature, so a signature change alone never makes a capture count
 * as different.
 */
using System.ComponentModel;
using PortWho.Core.Models;
using PortWho.Presentation.Formatting;
using PortWho.Presentation.Mvvm;

namespace PortWho.Presentation.ViewModels;

/// <summary>One listener row in the live grid. Built once per live endpoint and refreshed in
/// place; <see cref="Sequence"/> is the window-assigned display number (1..N by process id),
/// everything else is the endpoint's own data plus its most recent signature progress.</summary>
public sealed class EndpointRowViewModel : ObservableObject
{
    /// <summary>
    /// Latest definitive signature record; MarkSignaturePending leaves it untouched, so while a
    /// check runs Signature still returns the earlier record and only the pending flag drives the
    /// "Checking…" state.
    /// </summary>
    private SignatureInfo _signature;
    private bool _isSignaturePending;
    /// <summary>
    /// The fixed Process plus the current signature, or NotChecked while pending; this is what
    /// CurrentProcess and ToInspectedEndpoint hand out.
    /// </summary>
    private ProcessInfo _currentProcess;

    public EndpointRowViewModel(InspectedEndpoint inspected, int sequence, string key)
    {
        ArgumentNullException.ThrowIfNull(inspected);
        // ThrowIfNullOrEmpty rejects both null and "" keys.
        ArgumentException.ThrowIfNullOrEmpty(key);

        Endpoint = inspected.Endpoint;
        Process = inspected.Process;
        Sequence = sequence;
        Key = key;

        // Endpoint and Process never change after construction, so these texts are computed once
        // here and never need change notifications.
        ProtocolText = EndpointText.Protocol(Endpoint.Protocol);
        AddressFamilyText = EndpointText.AddressFamily(Endpoint.LocalAddress);
        AddressText = Endpoint.LocalAddress.ToString();
        PortText = EndpointText.Number(Endpoint.LocalPort);
        ProcessIdText = EndpointText.Number(Endpoint.ProcessId);
        AddressWithPortText = EndpointText.AddressWithPort(Endpoint);
        ProcessNameText = EndpointText.ProcessName(Process);
        ProcessStatusText = EndpointText.ProcessStatusLabel(Process.Status);
        ServicesText = EndpointText.ServicesColumn(Process.Services);
        // Null rather than an empty string when there are no services; otherwise one "Name —
        // DisplayName" line per service, so two services give two lines.
        ServicesToolTip = Process.Services.Count == 0
            ? null
            : string.Join(Environment.NewLine, Process.Services.Select(service => $"{service.Name} — {service.DisplayName}"));

        // Both start from the capture's own record, so a row that has not been checked yet shows
        // what was captured.
        _signature = Process.Signature;
        _currentProcess = Process;
    }

    public NetworkEndpoint Endpoint { get; }

    /// <summary>The row's own process capture — metadata fixed at capture time. Grid sorting
    /// by the Process column keys on the process name, not this object, so the fixed metadata
    /// is what the sorter compares; the live signature is <see cref="Signature"/>.</summary>
    public ProcessInfo Process { get; }

    public int Sequence { get; internal set; }
    public string Key { get; }

    // ----- Pre-formatted cell text (read by value converters / accessibility properties) -----

    public string ProtocolText { get; }
    public string AddressFamilyText { get; }
    public string AddressText { get; }
    public string AddressWithPortText { get; }
    public int Port => Endpoint.LocalPort;
    public string PortText { get; }
    public int ProcessId => Endpoint.ProcessId;
    public string ProcessIdText { get; }
    public string ProcessNameText { get; }
    public ProcessLookupStatus ProcessStatus => Process.Status;
    public string ProcessStatusText { get; }
    public bool IsProcessRestricted => Process.Status == ProcessLookupStatus.AccessDenied;
    /// <summary>
    /// A superset of IsProcessRestricted: AccessDenied sets both, while Failed sets only this one.
    /// </summary>
    public bool HasProcessIssue => Process.Status is ProcessLookupStatus.AccessDenied
        or ProcessLookupStatus.Failed;
    public string ServicesText { get; }
    public string? ServicesToolTip { get; }
    public string? ExecutablePath => Process.ExecutablePath;

    /// <summary>The row's current signature record. Starts as the capture's own record and is
    /// replaced when a signature check reports a definitive result.</summary>
    public SignatureInfo Signature => _signature;

    /// <summary>True while a real signature check is in flight for this row (first enrichment
    /// or re-check) — the cell shows <c>Checking…</c> instead of a recorded verdict.</summary>
    public bool IsSignaturePending => _isSignaturePending;

    // ----- Presentation-only signature semantics (never part of any record or snapshot) -----

    public SignatureDisplayState SignatureState => EndpointText.SignatureState(Process, _signature, _isSignaturePending);
    public StatusTone SignatureTone => EndpointText.SignatureTone(SignatureState);
    public string PublisherText => EndpointText.PublisherColumn(SignatureState, _signature);
    public string SignatureVerdictText => EndpointText.SignatureVerdict(SignatureState);
    /// <summary>
    /// Only a signed or Invalid state with a known publisher appends " by " and the publisher; every
    /// other case gives the verdict text alone.
    /// </summary>
    public string SignatureSummaryText => SignatureState is SignatureDisplayState.EmbeddedSigned or SignatureDisplayState.CatalogSigned
                                          or SignatureDisplayState.Invalid &&
                                          _signature.Publisher is { } publisher
        ? $"{SignatureVerdictText} by {publisher}"
        : SignatureVerdictText;

    /// <summary>Accessibility-facing process text — the visible "<name>, <status>" pair, since
    /// the cell marker is decorative. Host services never leak in.</summary>
    public string ProcessAccessibleText => ProcessStatusText.Length == 0
        ? ProcessNameText
        : $"{ProcessNameText}, {ProcessStatusText.ToLowerInvariant()}";

    /// <summary>The current process state for a details request — the row's fixed capture
    /// with the latest signature. A snapshot taken from it keeps what the rows show.</summary>
    public ProcessInfo CurrentProcess => _currentProcess;

    /// <summary>
    /// Uses _currentProcess, so the result carries the pending or latest signature rather than the
    /// capture's original record.
    /// </summary>
    public InspectedEndpoint ToInspectedEndpoint() => new(Endpoint, _currentProcess);

    /// <summary>Called once per signature batch the moment this row's check begins — the row
    /// shows its capture unsigned with a "Checking…" cell until <see cref="SetSignature"/>.</summary>
    internal void MarkSignaturePending()
    {
        // Repeated calls within one batch return here, so the notifications fire only once until
        // SetSignature clears the flag.
        if (_isSignaturePending)
        {
            return;
        }

        _isSignaturePending = true;
        // The with-expression copies the fixed capture and replaces only its signature, so the
        // process metadata stays intact while the details view sees NotChecked.
        _currentProcess = Process with
        {
            Signature = SignatureInfo.NotChecked
        };

        RaiseSignatureChanged();
    }

    /// <summary>Applies a definitive signature result; clears the pending state.</summary>
    internal void SetSignature(SignatureInfo signature)
    {
        ArgumentNullException.ThrowIfNull(signature);

        // Computed before assignment. It is true when the record differs or the row was pending,
        // so a re-check that returns the same record still clears the "Checking…" cell.
        bool changed = !Equals(_signature, signature) || _isSignaturePending;
        _signature = signature;
        _isSignaturePending = false;
        _currentProcess = Process with
        {
            Signature = signature
        };

        if (changed)
        {
            RaiseSignatureChanged();
        }
    }

    /// <summary>True when <paramref name="inspected"/> describes the same listener as this row
    /// (endpoint plus process capture) — the window recycles a row's visuals only then.</summary>
    internal bool HasSameCapture(InspectedEndpoint inspected)
    {
        ArgumentNullException.ThrowIfNull(inspected);
        // The signature is deliberately left out, so a row whose check finished still matches a
        // fresh capture of the same listener.
        return Endpoint == inspected.Endpoint && SameProcess(Process, inspected.Process);
    }

    /// <summary>
    /// Services are compared element by element and in order, so the same services listed in a
    /// different order count as a different capture.
    /// </summary>
    private static bool SameProcess(ProcessInfo left, ProcessInfo right) =>
        left.ProcessId == right.ProcessId &&
        left.Status == right.Status &&
        left.Name == right.Name &&
        left.ExecutablePath == right.ExecutablePath &&
        left.Detail == right.Detail &&
        left.Services.SequenceEqual(right.Services);

    private void RaiseSignatureChanged()
    {
        // Every member derived from the signature or the pending flag is raised here because
        // computed properties do not notify on their own; a new derived member must be added to
        // this list.
        OnPropertyChanged(nameof(Signature));
        OnPropertyChanged(nameof(IsSignaturePending));
        OnPropertyChanged(nameof(SignatureState));
        OnPropertyChanged(nameof(SignatureTone));
        OnPropertyChanged(nameof(PublisherText));
        OnPropertyChanged(nameof(SignatureVerdictText));
        OnPropertyChanged(nameof(SignatureSummaryText));
        OnPropertyChanged(nameof(CurrentProcess));
    }
}
