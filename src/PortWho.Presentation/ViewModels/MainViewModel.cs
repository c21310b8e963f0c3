/*
 * Captures endpoint snapshots, turns them into rows, filters and sorts those rows into the visible
 * list, and then verifies executable signatures in the background. Every rescan goes through
 * StartOperation, which cancels the previous run and increments a generation counter. After each
 * await, a run compares its own generation with the current one, so a superseded run stops
 * touching shared state. ApplySnapshot replaces the full row list, ApplyView derives the visible
 * rows from it, and PublishRows puts back the selection that the grid would otherwise move.
 * UpdateState then recomputes the list state and the single notice banner, and raises
 * notifications for every bound property and command. Status messages and the auto-refresh timer
 * each own a cancellation source that is replaced on restart and cancelled on dispose.
 */
using System.Globalization;
using System.IO;

using PortWho.Core.Models;
using PortWho.Core.Services;
using PortWho.Presentation.Export;
using PortWho.Presentation.Formatting;
using PortWho.Presentation.Inspection;
using PortWho.Presentation.Mvvm;
using PortWho.Presentation.Services;

namespace PortWho.Presentation.ViewModels;

/// <summary>State, settings, and commands for the endpoint list.</summary>
public sealed class MainViewModel : ObservableObject, IEndpointActions, IDisposable
{
    private readonly IEndpointSource _source;
    private readonly ISignatureService _signatures;
    private readonly IClipboardService _clipboard;
    private readonly IFileSaveService _files;
    private readonly IShellService _shell;
    private readonly IAppEnvironment _environment;
    private readonly TimeProvider _time;
    private readonly MainViewModelOptions _options;
    /// <summary>
    /// A shared empty list, so the visible rows start empty without allocating. _rows is always
    /// replaced as a whole and never changed in place.
    /// </summary>
    private static readonly IReadOnlyList<EndpointRowViewModel> NoRows = [];
    /// <summary>
    /// Every row of the latest applied snapshot, in default order and before filtering.
    /// ApplySnapshot swaps in a new list, and ApplyView, counts and key lookups read from it.
    /// </summary>
    private List<EndpointRowViewModel> _allRows = [];
    /// <summary>
    /// The filtered, sorted rows the view binds to. ApplyView compares a new result with this list
    /// by reference, so an unchanged sequence raises no Rows notification.
    /// </summary>
    private IReadOnlyList<EndpointRowViewModel> _rows = NoRows;
    private EndpointRowViewModel? _selectedRow;
    private EndpointDetailsViewModel? _details;
    private EndpointColumn _sortColumn = EndpointColumn.Port;
    private bool _sortDescending;
    private bool _isRefreshing;
    private bool _isVerifyingSignatures;
    private int _signaturesVerified;
    private int _signaturesTotal;
    private ListState _listState;
    /// <summary>
    /// Set when the first snapshot is applied and never cleared. A later failed or cancelled scan
    /// therefore keeps the earlier rows and reports through the notice instead of the empty state.
    /// </summary>
    private bool _hasSnapshot;
    /// <summary>
    /// Failure text of a scan that ran before any snapshot existed, shown by the Failed empty
    /// state. Once a snapshot exists, failures go to _refreshError and the banner instead.
    /// </summary>
    private string? _loadError;
    /// <summary>
    /// True when a scan was cancelled before any snapshot existed, which selects the Cancelled
    /// empty state. ApplySnapshot clears it.
    /// </summary>
    private bool _loadCancelled;
    private string? _refreshError;
    /// <summary>
    /// Warnings from the last snapshot. _warningsDismissed is reset only when the warning text
    /// changes, so a dismissed banner stays hidden across scans that report the same warnings.
    /// </summary>
    private IReadOnlyList<string> _warnings = [];
    private bool _warningsDismissed;
    private bool _restrictedNoticeDismissed;
    private Notice? _notice;
    /// <summary>
    /// Key of a selected row that a refresh removed. ReconcileVanishedSelection uses it to select
    /// the endpoint again if a row with the same key comes back.
    /// </summary>
    private string? _vanishedSelectionKey;
    private DateTimeOffset? _lastUpdated;
    private int _processCount;
    private int _restrictedCount;
    private int _restrictedProcessCount;
    private string? _transientMessage;
    private string? _selectionNote;
    /// <summary>
    /// True while Rows is being republished, so selection writes that the grid makes during the
    /// change are ignored by the SelectedRow setter.
    /// </summary>
    private bool _isPublishingRows;
    /// <summary>
    /// Set when startup passes a port, so the first applied snapshot selects the top visible row.
    /// It is consumed once.
    /// </summary>
    private bool _selectFirstRowAfterLoad;
    private bool _autoRefreshEnabled;
    private AutoRefreshOption _autoRefreshOption;
    private bool _initialized;
    private bool _disposed;
    /// <summary>
    /// The most recently started operation. The next StartOperation hands it to the new run, which
    /// awaits it before doing any work.
    /// </summary>
    private Task _operation = Task.CompletedTask;
    /// <summary>
    /// Incremented by every StartOperation and by Dispose. A run or verification holding an older
    /// value has been superseded and returns without changing state.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Cancellation of the current operation. The run clears this field in its finally block only
    /// while the field still points to its own source.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    private CancellationTokenSource? _autoRefreshCancellation;
    private CancellationTokenSource? _messageCancellation;
    /// <summary>
    /// Starts true. Auto-refresh ticks are skipped while the view reports itself hidden.
    /// </summary>
    private bool _isViewVisible = true;

    /// <summary>Creates the list state and wires the selection to the toolbar commands.</summary>
    public MainViewModel(
        IEndpointSource source,
        ISignatureService signatures,
        IClipboardService clipboard,
        IFileSaveService files,
        IShellService shell,
        IAppEnvironment environment,
        TimeProvider timeProvider,
        MainViewModelOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(signatures);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(timeProvider);

        _source = source;
        _signatures = signatures;
        _clipboard = clipboard;
        _files = files;
        _shell = shell;
        _environment = environment;
        _time = timeProvider;
        _options = options ?? new MainViewModelOptions();

        // The default interval is chosen by index into this list, so an empty list leaves nothing
        // to choose.
        if (_options.AutoRefreshOptions.Count == 0)
        {
            throw new ArgumentException("At least one auto-refresh interval is required.", nameof(options));
        }

        // An out-of-range default index is clamped instead of rejected. With three intervals, a
        // default of 5 selects index 2 and a default of -1 selects index 0.
        _autoRefreshOption = _options.AutoRefreshOptions[
            Math.Clamp(_options.DefaultAutoRefreshOption, 0, _options.AutoRefreshOptions.Count - 1)];

        Filters = new FilterViewModel();
        // Every filter edit re-applies the view. Dispose removes this handler.
        Filters.Changed += OnFiltersChanged;

        // CanExecute predicates are re-evaluated only when UpdateState or a property setter calls
        // NotifyCanExecuteChanged. A new condition therefore also needs a notification there.
        RefreshCommand = new RelayCommand(StartManualRefresh, () => !_isRefreshing && !_disposed);
        ReverifySignaturesCommand = new RelayCommand(ReverifySignatures, () => !_isRefreshing && _hasSnapshot && !_disposed);
        CancelCommand = new RelayCommand(Cancel, () => IsBusy);
        SortCommand = new RelayCommand<EndpointColumn>(Sort);
        ClearFiltersCommand = new RelayCommand(Filters.Clear, () => Filters.IsActive);
        ClearFiltersButPortCommand = new RelayCommand(Filters.ClearAllButPort, () => Filters.HasCriteriaBesidesPort);
        SelectFirstRowCommand = new RelayCommand(SelectFirstRow, () => _rows.Count > 0);
        // The null-forgiving dereference depends on the CanExecute predicate. This command runs
        // only while a row is selected, and the path command only while the row has a path.
        CopySelectedSummaryCommand = new RelayCommand(() => CopySummary(_selectedRow!), () => _selectedRow is not null);
        CopySelectedPathCommand = new RelayCommand(
            () => Copy("path", _selectedRow!.ExecutablePath!),
            () => _selectedRow?.ExecutablePath is not null);
        // Both exports share CanExport: they need visible rows, no scan or verification in flight,
        // and an undisposed view model.
        ExportJsonCommand = new AsyncRelayCommand(() => ExportAsync(ExportFormat.Json), CanExport);
        ExportCsvCommand = new AsyncRelayCommand(() => ExportAsync(ExportFormat.Csv), CanExport);
        // Only a notice whose CanDismiss is true can be dismissed. The Notice setter re-notifies
        // this command whenever the banner changes.
        DismissNoticeCommand = new RelayCommand(DismissNotice, () => _notice?.CanDismiss is true);
    }

    /// <summary>Filter inputs.</summary>
    public FilterViewModel Filters { get; }

    /// <summary>List rows after filtering and sorting.</summary>
    public IReadOnlyList<EndpointRowViewModel> Rows => _rows;

    /// <summary>Selected row.</summary>
    public EndpointRowViewModel? SelectedRow
    {
        get => _selectedRow;
        set
        {
            // While PublishRows swaps the items, the grid writes its own selection back through
            // this setter. Ignoring those writes leaves PublishRows in charge of which row stays
            // selected.
            if (_isPublishingRows)
            {
                return;
            }

            SetSelectedRow(value, forceNotify: false);
        }
    }

    /// <summary>Details for the selection.</summary>
    public EndpointDetailsViewModel? Details
    {
        get => _details;
        private set => SetProperty(ref _details, value);
    }

    /// <summary>Note above the details when the selection left the display.</summary>
    public string? SelectionNote
    {
        get => _selectionNote;
        private set => SetProperty(ref _selectionNote, value);
    }

    /// <summary>Current sort column.</summary>
    public EndpointColumn SortColumn => _sortColumn;

    /// <summary>Whether the sort is reversed.</summary>
    public bool SortDescending => _sortDescending;

    /// <summary>Whether a rescan is in progress.</summary>
    public bool IsRefreshing
    {
        get => _isRefreshing;
        // IsBusy is derived from both flags, so its notification is raised whenever either flag
        // actually changes.
        private set { if (SetProperty(ref _isRefreshing, value)) OnPropertyChanged(nameof(IsBusy)); }
    }

    /// <summary>Whether signatures are being verified.</summary>
    public bool IsVerifyingSignatures
    {
        get => _isVerifyingSignatures;
        private set { if (SetProperty(ref _isVerifyingSignatures, value)) OnPropertyChanged(nameof(IsBusy)); }
    }

    /// <summary>Whether the list or the signatures are working.</summary>
    public bool IsBusy => _isRefreshing || _isVerifyingSignatures;

    /// <summary>Executables checked so far.</summary>
    public int SignaturesVerified => _signaturesVerified;

    /// <summary>Unique executables to verify.</summary>
    public int SignaturesTotal => _signaturesTotal;

    /// <summary>What the main area shows.</summary>
    public ListState ListState
    {
        get => _listState;
        private set => SetProperty(ref _listState, value);
    }

    /// <summary>Whether any row is visible. Drives the list/empty switch.</summary>
    public bool HasRows => _rows.Count > 0;

    /// <summary>Whether the latest scan finished. Drives the summary line.</summary>
    public bool HasSnapshot => _hasSnapshot;

    /// <summary>All endpoints before filtering.</summary>
    public int TotalCount => _allRows.Count;

    /// <summary>Rows after filtering.</summary>
    public int VisibleCount => _rows.Count;

    /// <summary>Distinct processes owning the displayed endpoints.</summary>
    public int ProcessCount => _processCount;

    /// <summary>Displayed rows whose owning process is restricted.</summary>
    public int RestrictedCount => _restrictedCount;

    /// <summary>Time of the latest completed scan.</summary>
    public DateTimeOffset? LastUpdated => _lastUpdated;

    /// <summary>Banner to show above the list, if any.</summary>
    public Notice? Notice
    {
        get => _notice;
        private set
        {
            if (SetProperty(ref _notice, value))
            {
                OnPropertyChanged(nameof(HasNotice));
                DismissNoticeCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>Whether to show the notice banner.</summary>
    public bool HasNotice => _notice is not null;

    /// <summary>Short result of the latest action, shown in the status bar until the next action or timeout. Null when none.</summary>
    public string? TransientMessage
    {
        get => _transientMessage;
        private set => SetProperty(ref _transientMessage, value);
    }

    /// <summary>Whether the process has administrator rights.</summary>
    public bool IsElevated => _environment.IsElevated;

    /// <summary>The privilege level.</summary>
    public string PrivilegeText => _environment.IsElevated ? "Administrator" : "Standard user";

    /// <summary>What standard rights mean here.</summary>
    public string PrivilegeToolTip => _environment.IsElevated
        ? "PortWho is running with administrator rights and can open more processes."
        : "PortWho is running as a standard user. Processes of other accounts and protected "
        + "processes cannot be opened; their names and services are still shown.";

    /// <summary>What the toolbar shows next to the filter count.</summary>
    public string SummaryText
    {
        get
        {
            if (!_hasSnapshot)
            {
                return string.Empty;
            }

            // With an active filter the text reads like "12 of 240 endpoints". Without one it
            // reads like "240 endpoints · 37 processes". Plural adds "endpoint" or "process" only
            // for a count of exactly 1.
            return Filters.IsActive
                ? $"{EndpointText.Number(_rows.Count)} of {Plural(_allRows.Count, "endpoint", "endpoints")}"
                : $"{Plural(_allRows.Count, "endpoint", "endpoints")} · {Plural(_processCount, "process", "processes")}";
        }
    }

    /// <summary>Updated time in the local time zone.</summary>
    public string LastUpdatedText => _lastUpdated is { } updated
        ? "Updated " + TimeZoneInfo.ConvertTime(updated, _time.LocalTimeZone)
            .ToString("T", CultureInfo.CurrentCulture)
        : string.Empty;

    /// <summary>What the progress line shows while something is in flight.</summary>
    public string ActivityText
    {
        get
        {
            if (_isRefreshing)
            {
                // Before the first snapshot the text matches the Loading empty state. After it,
                // the old rows stay visible and only "Refreshing…" shows.
                return _hasSnapshot ? "Refreshing…" : "Reading network tables…";
            }

            return _isVerifyingSignatures
                ? $"Verifying signatures ({EndpointText.Number(_signaturesVerified)} of {EndpointText.Number(_signaturesTotal)})…"
                : string.Empty;
        }
    }

    /// <summary>Heading of the empty state.</summary>
    public string EmptyTitle => _listState switch
    {
        ListState.Loading => "Reading network tables…",
        ListState.Failed => "Could not read the network tables",
        ListState.Cancelled => "Loading was cancelled",
        ListState.NoEndpoints => "No listening endpoints",
        ListState.PortFree => $"Nothing is listening on port {PortLabel}",
        ListState.NoMatches => Filters.Port.HasValue
            ? $"No endpoint on port {PortLabel} matches the other filters"
            : "No endpoints match the filters",
        _ => string.Empty,
    };

    /// <summary>Detail text of the empty state, with the reasons for a closed port.</summary>
    public string EmptyMessage => _listState switch
    {
        ListState.Loading => "Listing listening TCP sockets and bound UDP sockets, with their processes and services.",
        ListState.Failed => _loadError + " Press Refresh (F5) to try again.",
        ListState.Cancelled => "Press Refresh (F5) to read the network tables.",
        ListState.NoEndpoints => "Windows reports no listening TCP sockets and no bound UDP sockets.",
        ListState.PortFree => $"No program is listening on TCP port {PortLabel} or bound to UDP port {PortLabel}, over IPv4 or IPv6. " +
                              "Outgoing connections and TCP sockets that are bound but not listening can still hold the port; " +
                              "'Get-NetTCPConnection -LocalPort " + PortLabel + "' shows them. Windows may also have reserved " +
                              "it (Hyper-V and WSL reserve port ranges): 'netsh interface ipv4 show excludedportrange protocol=tcp' lists them.",
        ListState.NoMatches => Filters.Port.HasValue
            ? $"Port {PortLabel} is in use, but not by an endpoint that matches the other filters."
            : "Change or clear the filters to see more endpoints.",
        _ => string.Empty,
    };

    /// <summary>Whether the empty state offers to clear every filter.</summary>
    public bool CanClearFiltersFromEmptyState => _listState == ListState.NoMatches;

    /// <summary>Whether the empty state offers to clear every filter except the port.</summary>
    public bool CanClearOtherFiltersFromEmptyState =>
        _listState == ListState.NoMatches && Filters.Port.HasValue && Filters.HasCriteriaBesidesPort;

    /// <summary>Whether the standard-user notice stays hidden for this process.</summary>
    public bool RestrictedNoticeDismissed
    {
        get => _restrictedNoticeDismissed;
        // Recomputes the notice straight away, so the restricted banner disappears or reappears
        // without waiting for the next scan.
        set { if (SetProperty(ref _restrictedNoticeDismissed, value)) { UpdateState(); } }
    }

    /// <summary>Whether the list rescans on a timer.</summary>
    public bool AutoRefreshEnabled
    {
        get => _autoRefreshEnabled;
        // Turning auto-refresh off cancels the running delay loop. Turning it on starts a new loop
        // with the selected interval.
        set { if (SetProperty(ref _autoRefreshEnabled, value)) RestartAutoRefresh(); }
    }

    /// <summary>Fixed auto-refresh intervals.</summary>
    public IReadOnlyList<AutoRefreshOption> AutoRefreshOptions => _options.AutoRefreshOptions;

    /// <summary>Selected auto-refresh interval.</summary>
    public AutoRefreshOption AutoRefreshOption
    {
        get => _autoRefreshOption;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (SetProperty(ref _autoRefreshOption, value))
            {
                // Starts a fresh delay loop, so the new interval counts from the moment of the
                // change rather than from the last tick.
                RestartAutoRefresh();
            }
        }
    }

    /// <summary>Reloads the list.</summary>
    public RelayCommand RefreshCommand { get; }
    /// <summary>Clears the signature cache and verifies again.</summary>
    public RelayCommand ReverifySignaturesCommand { get; }
    /// <summary>Stops loading or signature verification.</summary>
    public RelayCommand CancelCommand { get; }
    /// <summary>Sorts the list.</summary>
    public RelayCommand<EndpointColumn> SortCommand { get; }
    /// <summary>Clears every filter.</summary>
    public RelayCommand ClearFiltersCommand { get; }
    /// <summary>Clears every filter except the port, for the picture around a port.</summary>
    public RelayCommand ClearFiltersButPortCommand { get; }
    /// <summary>Selects the first row.</summary>
    public RelayCommand SelectFirstRowCommand { get; }
    /// <summary>Copies a one-line summary of the selected endpoint.</summary>
    public RelayCommand CopySelectedSummaryCommand { get; }
    /// <summary>Copies the selected endpoint's executable path.</summary>
    public RelayCommand CopySelectedPathCommand { get; }
    /// <summary>Saves the list as JSON.</summary>
    public AsyncRelayCommand ExportJsonCommand { get; }
    /// <summary>Saves the list as CSV.</summary>
    public AsyncRelayCommand ExportCsvCommand { get; }
    /// <summary>Hides the notice.</summary>
    public RelayCommand DismissNoticeCommand { get; }

    /// <summary>The operation in flight. Tests await it.</summary>
    public Task CurrentOperation => _operation;

    /// <summary>The port filter as text, or empty without one.</summary>
    private string PortLabel => Filters.Port is { } port ? EndpointText.Number(port) : string.Empty;

    /// <summary>Loads the list once. Applies an initial port filter. Safe to call repeatedly.</summary>
    public Task InitializeAsync(StartupOptions? startup = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Later calls start no new scan. They return whatever operation is current, so every
        // caller can await the same work.
        if (_initialized)
        {
            return _operation;
        }

        _initialized = true;
        if (startup?.Port is { } port)
        {
            // Setting the port text goes through the filter view model, so the first snapshot is
            // already filtered to that port. The flag then selects the first matching row.
            Filters.PortText = EndpointText.Number(port);
            _selectFirstRowAfterLoad = true;
        }

        // Must follow setting _initialized, because RestartAutoRefresh does nothing before
        // initialization. The first automatic tick comes one interval after this call.
        RestartAutoRefresh();
        return RefreshAsync();
    }

    /// <summary>Rescans immediately. Cancels a scan in flight.</summary>
    public Task RefreshAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Goes through StartOperation like manual refreshes, so a scan already in flight is
        // cancelled and awaited before the new one runs.
        return StartOperation(automatic: false);
    }

    /// <summary>Stops loading or signature verification.</summary>
    public void Cancel() => _operationCancellation?.Cancel();

    /// <summary>Whether the view is on screen.</summary>
    public void SetViewVisible(bool visible)
    {
        // Read only by the auto-refresh loop, which skips ticks while this is false.
        _isViewVisible = visible;
    }

    /// <summary>Stops background work and releases resources. Idempotent.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Incrementing the generation makes every in-flight run, verification and
        // abandoned-signature pass treat itself as superseded.
        _generation++;
        Filters.Changed -= OnFiltersChanged;
        // The operation source is only cancelled here. RunOperationAsync disposes it in its own
        // finally block once the run unwinds.
        _operationCancellation?.Cancel();
        CancelAndDispose(ref _autoRefreshCancellation);
        CancelAndDispose(ref _messageCancellation);
        _details?.Dispose();
    }

    void IEndpointActions.Copy(string description, string text) => Copy(description, text);

    void IEndpointActions.CopySummary(EndpointRowViewModel row) => CopySummary(row);

    void IEndpointActions.CopyJson(EndpointRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Wraps the single row in a list, so it goes through the same JSON writer as a full
        // export, stamped with CapturedAt.
        Copy("endpoint as JSON", EndpointExport.ToJson([row.ToInspectedEndpoint()], CapturedAt));
    }

    async Task IEndpointActions.ShowInFolderAsync(string path)
    {
        // A path with such a name is answered with a specific message, and the shell is never
        // asked to open it.
        if (FilePaths.HasTrailingDotOrSpace(path))
        {
            ShowMessage("File Explorer cannot show this file: its path has a name that ends in a dot or a space.");
            return;
        }

        bool shown;
        // An exception from the shell is treated like a false result, so the user sees the same
        // message either way.
        try
        {
            shown = await _shell.ShowInFolderAsync(path).ConfigureAwait(true);
        }
        catch (Exception)
        {
            shown = false;
        }

        if (!shown)
        {
            ShowMessage("Could not open File Explorer at this file.");
        }
    }

    /// <summary>The capture time used by the exports; the last completed scan, or now before any.</summary>
    private DateTimeOffset CapturedAt => _lastUpdated ?? _time.GetUtcNow();

    /// <summary>The user asked for a rescan.</summary>
    private void StartManualRefresh() => _ = RefreshAsync();

    /// <summary>Clears the signature cache and verifies again.</summary>
    private void ReverifySignatures()
    {
        // Clearing the cache first means LookupCachedSignatures finds nothing, so every executable
        // of the next snapshot is queued for verification.
        _signatures.Clear();
        _ = RefreshAsync();
    }

    /// <summary>Cancels the previous operation and starts a new one.</summary>
    private Task StartOperation(bool automatic)
    {
        // The previous task is captured and its token cancelled before the fields are replaced, so
        // the new run can wait for the old one to unwind.
        Task previous = _operation;
        _operationCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _operationCancellation = cancellation;
        // The new run owns the incremented value. If runs 3 and 4 start in quick succession, run 3
        // sees _generation at 4 after its awaits and returns.
        int generation = ++_generation;
        Task operation = RunOperationAsync(previous, generation, automatic, cancellation);
        _operation = operation;
        return operation;
    }

    /// <summary>Loads a snapshot, then verifies signatures. A failed scan keeps the rows on screen.</summary>
    private async Task RunOperationAsync(Task previous, int generation, bool automatic, CancellationTokenSource cancellation)
    {
        CancellationToken token = cancellation.Token;
        try
        {
            // The abandoned operation unwinds concurrently; wait for it so the unwind cannot land on this one
            // and cancel the new scan, which flashes the interface back to its initial state.
            await previous.ConfigureAwait(true);
            // A still newer start may have happened while waiting. In that case this run does
            // nothing at all.
            if (generation != _generation)
            {
                return;
            }

            // A superseded verification returns without clearing its flag, so the new run clears
            // it before showing the refresh.
            IsVerifyingSignatures = false;
            IsRefreshing = true;
            UpdateState();
            InspectionSnapshot snapshot;
            IReadOnlyDictionary<string, SignatureInfo> cachedSignatures;
            IReadOnlyList<EndpointRowViewModel> pending;
            try
            {
                snapshot = await _source.CaptureAsync(token).ConfigureAwait(true);

                // Disk reads and hashing run off the UI thread; the snapshot has the values.
                cachedSignatures = await Task.Run(() => LookupCachedSignatures(snapshot, token), token)
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                if (generation == _generation)
                {
                    // The Cancelled empty state appears only when there are no earlier rows to
                    // keep showing.
                    _loadCancelled = !_hasSnapshot;
                    // Rows that an earlier, abandoned verification left pending would otherwise
                    // stay in the verifying state indefinitely.
                    await ResolveAbandonedSignaturesAsync(generation, cancelled: true).ConfigureAwait(true);
                }

                return;
            }
            catch (Exception exception)
            {
                if (generation == _generation)
                {
                    ReportRefreshFailure(exception, automatic);
                    await ResolveAbandonedSignaturesAsync(generation, cancelled: false).ConfigureAwait(true);
                }

                return;
            }
            finally
            {
                // Runs after either catch block has finished, so the refresh flag drops only after
                // abandoned signatures are resolved. Only the current generation may clear it.
                if (generation == _generation)
                {
                    IsRefreshing = false;
                    UpdateState();
                }
            }

            // A newer start during capture makes this snapshot stale, so it is dropped without
            // being applied.
            if (generation != _generation)
            {
                return;
            }

            // ApplySnapshot turns on IsVerifyingSignatures when rows still need checking.
            // Verification continues under the same token, so Cancel stops it too.
            pending = ApplySnapshot(snapshot, cachedSignatures);
            await VerifySignaturesAsync(pending, generation, token).ConfigureAwait(true);
        }
        finally
        {
            // A newer start may already have replaced the field. Clearing it then would lose the
            // newer source and make Cancel do nothing for the newer run.
            if (ReferenceEquals(_operationCancellation, cancellation))
            {
                _operationCancellation = null;
            }

            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Detaches signature verification from an abandoned scan, switching Refresh back on for what it left behind.
    /// </summary>
    private async Task ResolveAbandonedSignaturesAsync(int generation, bool cancelled)
    {
        // Only rows still marked pending are touched. Rows with results keep them.
        List<EndpointRowViewModel> pending = _allRows.Where(row => row.IsSignaturePending).ToList();
        if (pending.Count == 0)
        {
            return;
        }

        // Each distinct path is looked up once, even when many rows share an executable.
        string[] paths = pending.Select(row => row.ExecutablePath!).Distinct(StringComparer.Ordinal).ToArray();
        Dictionary<string, SignatureInfo> results;
        try
        {
            results = await Task.Run(() =>
            {
                // Whatever an abandoned verification managed to compute is already in the cache.
                var found = new Dictionary<string, SignatureInfo>(StringComparer.Ordinal);
                foreach (string path in paths)
                {
                    if (_signatures.TryGetCached(path, out SignatureInfo info))
                    {
                        found[path] = info;
                    }
                }

                return found;
            }).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // A failed cache lookup counts as no results, so every pending row becomes NotChecked.
            results = [];
        }

        // A newer run may have started during the lookup. That run now owns the rows and their
        // signature state.
        if (generation != _generation)
        {
            return;
        }

        var notChecked = 0;
        // Filtered again because a row can have received a result after the pending list was
        // built.
        foreach (EndpointRowViewModel row in pending.Where(row => row.IsSignaturePending))
        {
            if (results.TryGetValue(row.ExecutablePath!, out SignatureInfo? info))
            {
                row.SetSignature(info);
            }
            else
            {
                row.SetSignature(SignatureInfo.NotChecked);
                notChecked++;
            }
        }

        // The message appears only when cancellation left rows unverified. A failed scan resolves
        // its rows silently.
        if (cancelled && notChecked > 0)
        {
            ShowMessage("Signature verification was cancelled.");
        }

        // The view is rebuilt only when a search is active or the sort is by publisher, where new
        // signature values can change which rows match or their order.
        if (Filters.ToFilter().HasSearch || _sortColumn == EndpointColumn.Publisher)
        {
            ApplyView(afterRefresh: false);
        }
    }

    /// <summary>Signatures already cached for these paths. Does not touch the disk.</summary>
    private Dictionary<string, SignatureInfo> LookupCachedSignatures(InspectionSnapshot snapshot, CancellationToken token)
    {
        var found = new Dictionary<string, SignatureInfo>(StringComparer.Ordinal);
        foreach (InspectedEndpoint endpoint in snapshot.Endpoints)
        {
            // Checked for every endpoint, so cancelling a large snapshot stops the lookup quickly.
            token.ThrowIfCancellationRequested();
            string? path = endpoint.Process.ExecutablePath;
            // Rows without a path are skipped, and each path is added at most once.
            if (path is not null && !found.ContainsKey(path) && _signatures.TryGetCached(path, out SignatureInfo info))
            {
                found.Add(path, info);
            }
        }

        return found;
    }

    /// <summary>Publishes a snapshot, reusing rows for endpoints that did not change. Returns rows still to verify.</summary>
    private List<EndpointRowViewModel> ApplySnapshot(
        InspectionSnapshot snapshot,
        IReadOnlyDictionary<string, SignatureInfo> cachedSignatures)
    {
        // Indexed by key, so a row for an unchanged endpoint keeps its object, its signature and
        // its identity as the selection.
        var previousRows = new Dictionary<string, EndpointRowViewModel>(_allRows.Count, StringComparer.Ordinal);
        foreach (EndpointRowViewModel row in _allRows)
        {
            previousRows[row.Key] = row;
        }

        // Keys are assigned while walking the default order, so a "#2" suffix on a duplicate key
        // follows the same order from scan to scan.
        IReadOnlyList<InspectedEndpoint> ordered = EndpointOrdering.DefaultOrder(snapshot.Endpoints);
        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        var rows = new List<EndpointRowViewModel>(ordered.Count);
        var pending = new List<EndpointRowViewModel>();
        for (int index = 0; index < ordered.Count; index++)
        {
            InspectedEndpoint endpoint = ordered[index];
            string key = RowKey(endpoint.Endpoint, occurrences);
            // A row is reused only when the key matches and HasSameCapture accepts the new
            // endpoint. Otherwise a new row is built for this position.
            bool reusable = previousRows.TryGetValue(key, out EndpointRowViewModel? existing) && existing.HasSameCapture(endpoint);
            if (!reusable)
            {
                existing = new EndpointRowViewModel(endpoint, index, key);
            }

            // Updated on reused rows too, so Sequence always reflects the position in the current
            // default order.
            existing!.Sequence = index;

            string? path = existing.ExecutablePath;
            if (path is not null)
            {
                // A cached result is applied even to a reused row and replaces whatever it showed.
                if (cachedSignatures.TryGetValue(path, out SignatureInfo? info))
                {
                    existing.SetSignature(info);
                }
                else
                {
                    // A new row, or a reused row holding a signed, Invalid or NotSigned result that
                    // the cache no longer has, is marked pending. A reused row with any other
                    // status keeps it on screen. Either way the row is queued for verification.
                    if (!reusable || existing.Signature.Status is SignatureStatus.EmbeddedSigned or SignatureStatus.CatalogSigned
                        or SignatureStatus.Invalid or SignatureStatus.NotSigned)
                    {
                        existing.MarkSignaturePending();
                    }

                    pending.Add(existing);
                }
            }

            rows.Add(existing);
        }

        _allRows = rows;
        _hasSnapshot = true;
        _loadError = null;
        _loadCancelled = false;
        _refreshError = null;
        // Dismissal is reset only when the warnings differ in content or order. A repeat of the
        // same warnings stays hidden.
        if (!_warnings.SequenceEqual(snapshot.Warnings, StringComparer.Ordinal))
        {
            _warnings = snapshot.Warnings;
            _warningsDismissed = false;
        }

        _lastUpdated = snapshot.CapturedAt;
        // Process and restricted counts are taken over all rows of the snapshot, before filtering.
        _processCount = rows.Select(row => row.ProcessId).Distinct().Count();
        _restrictedCount = rows.Count(row => row.IsProcessRestricted);
        _restrictedProcessCount = rows.Where(row => row.IsProcessRestricted).Select(row => row.ProcessId).Distinct().Count();

        _signaturesVerified = 0;
        // The total counts distinct paths, matching one verification per file. For example, 30
        // pending rows from 4 executables give a total of 4.
        _signaturesTotal = pending.Select(row => row.ExecutablePath).Distinct(StringComparer.Ordinal).Count();
        IsVerifyingSignatures = pending.Count > 0;

        // The view is applied first, so _rows already reflects the current filter when the first
        // row is picked.
        ApplyView(afterRefresh: true);

        if (_selectFirstRowAfterLoad)
        {
            _selectFirstRowAfterLoad = false;
            // The flag is consumed by the first applied snapshot even if nothing matches. An
            // existing selection is never replaced.
            if (_rows.Count > 0 && _selectedRow is null)
            {
                SetSelectedRow(_rows[0], forceNotify: false);
            }
        }

        UpdateState();
        return pending;
    }

    /// <summary>Verifies each signable file once and shares the result with the endpoints that use it.</summary>
    private async Task VerifySignaturesAsync(IReadOnlyList<EndpointRowViewModel> rows, int generation, CancellationToken token)
    {
        if (rows.Count == 0)
        {
            return;
        }

        // One binary often runs many times (a web server spawns a process per request), and every
        // WinVerifyTrust call walks the certificate chain. Unique files, started a few at a time.
        List<IGrouping<string, EndpointRowViewModel>> groups =
            rows.GroupBy(row => row.ExecutablePath!, StringComparer.Ordinal).ToList();
        // At least one slot is used even when the configured parallelism is zero or negative.
        var throttle = new SemaphoreSlim(Math.Max(1, _options.SignatureParallelism));
        try
        {
            var pending = new Dictionary<Task<SignatureInfo?>, IGrouping<string, EndpointRowViewModel>>(groups.Count);
            foreach (IGrouping<string, EndpointRowViewModel> group in groups)
            {
                // Every file's task starts immediately. The semaphore decides how many actually
                // reach Verify at once.
                pending.Add(VerifyFileAsync(group.Key, throttle, token), group);
            }

            // Results are applied as they finish.
            while (pending.Count > 0)
            {
                // WhenAny waits over the remaining tasks, and the dictionary maps each finished
                // task back to the rows of its file.
                Task<SignatureInfo?> finished = await Task.WhenAny(pending.Keys).ConfigureAwait(true);
                IGrouping<string, EndpointRowViewModel> group = pending[finished];
                pending.Remove(finished);
                // The task has already finished, so this just yields its result. VerifyFileAsync
                // turns cancellation into null and other failures into Unavailable, so this await
                // does not throw for them.
                SignatureInfo? info = await finished.ConfigureAwait(true);
                // Results of a cancelled or superseded run are discarded. The loop still drains
                // every task, so the semaphore is disposed only after all of them have released
                // it.
                if (info is null || generation != _generation || token.IsCancellationRequested)
                {
                    continue;
                }

                foreach (EndpointRowViewModel row in group)
                {
                    row.SetSignature(info);
                }

                // Counts files, not rows, which matches SignaturesTotal.
                _signaturesVerified++;
                OnPropertyChanged(nameof(SignaturesVerified));
                OnPropertyChanged(nameof(ActivityText));
            }

            // A superseded run leaves the busy flag and the view to the run that replaced it.
            if (generation != _generation)
            {
                return;
            }

            if (token.IsCancellationRequested)
            {
                // Rows whose file never got a result because of cancellation become NotChecked
                // instead of staying pending.
                foreach (EndpointRowViewModel row in rows.Where(row => row.IsSignaturePending))
                {
                    row.SetSignature(SignatureInfo.NotChecked);
                }

                ShowMessage("Signature verification was cancelled.");
            }

            // Cleared before UpdateState, so the activity text and the busy-dependent commands
            // update together.
            IsVerifyingSignatures = false;

            if (Filters.ToFilter().HasSearch || _sortColumn == EndpointColumn.Publisher)
            {
                ApplyView(afterRefresh: false);
            }

            UpdateState();
        }
        finally
        {
            throttle.Dispose();
        }
    }

    private async Task<SignatureInfo?> VerifyFileAsync(string path, SemaphoreSlim throttle, CancellationToken token)
    {
        try
        {
            // A cancelled wait returns before the try block below, so Release runs only after a
            // slot was actually taken.
            await throttle.WaitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }

        try
        {
            // WinVerifyTrust blocks, so it runs on the thread pool.
            return await Task.Run(() => _signatures.Verify(path, token), CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception exception)
        {
            // Any other failure becomes an Unavailable result carrying the message, so the file's
            // rows still leave the pending state.
            return SignatureInfo.Unavailable(exception.Message);
        }
        finally
        {
            throttle.Release();
        }
    }

    /// <summary>Keeps the rows from the last scan on screen when a refresh fails.</summary>
    private void ReportRefreshFailure(Exception exception, bool automatic)
    {
        // Trailing spaces are removed and a period is added, so "Access denied " becomes "Access
        // denied." Messages shown later can then simply append more sentences.
        string reason = exception.Message.TrimEnd();
        if (!reason.EndsWith('.'))
        {
            reason += ".";
        }

        // With earlier rows on screen, the failure becomes a dismissible banner, and automatic
        // failures are labelled as such. Otherwise it fills the Failed empty state.
        if (_hasSnapshot)
        {
            _refreshError = automatic ? $"Automatic refresh failed: {reason}" : reason;
        }
        else
        {
            _loadError = reason;
        }

        UpdateState();
    }

    /// <summary>A filter changed: re-apply the view without reordering the rows.</summary>
    private void OnFiltersChanged(object? sender, FilterChangedEventArgs e)
    {
        // A filter change never counts as a refresh, so it cannot create a note about a closed
        // endpoint.
        ApplyView(afterRefresh: false);
        UpdateState();
    }

    private void Sort(EndpointColumn column)
    {
        // Choosing the current column reverses the direction. Choosing another column starts
        // ascending.
        if (column == _sortColumn)
        {
            _sortDescending = !_sortDescending;
        }
        else
        {
            _sortColumn = column;
            _sortDescending = false;
        }

        OnPropertyChanged(nameof(SortColumn));
        OnPropertyChanged(nameof(SortDescending));
        ApplyView(afterRefresh: false);
        UpdateState();
    }

    private void ApplyView(bool afterRefresh)
    {
        EndpointFilter filter = Filters.ToFilter();
        var filtered = new List<EndpointRowViewModel>(_allRows.Count);
        foreach (EndpointRowViewModel row in _allRows)
        {
            // A row must match both the endpoint criteria and the criteria for its current
            // process.
            if (filter.MatchesEndpoint(row.Endpoint) && filter.MatchesProcess(row.CurrentProcess))
            {
                filtered.Add(row);
            }
        }

        filtered.Sort(EndpointOrdering.Comparison(_sortColumn, _sortDescending));

        // A new sequence is an observable change even when the rows are reused objects: the built-in
        // data grid only reads the bindings while generating the row, so it keeps its stale cells.
        if (!filtered.SequenceEqual(_rows, ReferenceEqualityComparer.Instance))
        {
            PublishRows(filtered, afterRefresh);
        }
        else if (afterRefresh && _selectedRow is not null && !_rows.Contains(_selectedRow))
        {
            SetSelectedRow(null, forceNotify: true);
        }

        // Only refreshes try to bring back a selection that vanished in an earlier refresh.
        if (afterRefresh)
        {
            ReconcileVanishedSelection();
        }
    }

    private void ReconcileVanishedSelection()
    {
        string? key = _vanishedSelectionKey;
        // Nothing is restored without a remembered key, or once the user has selected another row.
        if (key is null || _selectedRow is not null)
        {
            return;
        }

        EndpointRowViewModel? returned = _rows.FirstOrDefault(row => row.Key == key);
        if (returned is not null)
        {
            // An endpoint with the same key reappeared among the visible rows. Selecting it also
            // clears the note and the key.
            SetSelectedRow(returned, forceNotify: true);
        }
        else if (_allRows.Any(row => row.Key == key))
        {
            SelectionNote = null;
            _vanishedSelectionKey = null;
        }
    }

    private void PublishRows(List<EndpointRowViewModel> rows, bool afterRefresh)
    {
        // Captured before the swap, because the grid's writes during the change are ignored and
        // _selectedRow still holds the user's choice.
        EndpointRowViewModel? previousSelection = _selectedRow;
        _isPublishingRows = true;
        try
        {
            _rows = rows;
            OnPropertyChanged(nameof(Rows));
        }
        finally
        {
            _isPublishingRows = false;
        }

        // The data grid moves the visible selection to the first row whenever the items change. Put it back
        // on the row the user chose; if a refresh removed that row, say which endpoint closed instead of
        // showing almost-identical details in an unexplained jump.
        EndpointRowViewModel? keep = null;
        if (previousSelection is not null)
        {
            // Keeps the same object, or else a new row with the same key, for an endpoint whose
            // capture changed.
            keep = rows.Contains(previousSelection)
                ? previousSelection
                : rows.FirstOrDefault(row => row.Key == previousSelection.Key);
            // The note appears only when a refresh removed the key from all rows. A row that is
            // merely filtered out is deselected without a note.
            if (keep is null && afterRefresh && !_allRows.Any(row => row.Key == previousSelection.Key))
            {
                SelectionNote = $"{previousSelection.ProtocolText} {previousSelection.AddressWithPortText} " +
                                $"({previousSelection.ProcessNameText}, PID {previousSelection.ProcessIdText}) is no longer listed: " +
                                "the port was closed or its process exited.";
                _vanishedSelectionKey = previousSelection.Key;
            }
        }

        // The forced notification makes the view re-read SelectedRow even when it is unchanged,
        // undoing the grid's jump to the first row.
        SetSelectedRow(keep, forceNotify: true);
    }

    /// <summary>Selects a row and refreshes the details pane.</summary>
    private void SetSelectedRow(EndpointRowViewModel? row, bool forceNotify)
    {
        // Selecting the row that is already selected builds no new details. At most the view is
        // told to re-read the selection.
        if (ReferenceEquals(row, _selectedRow))
        {
            if (forceNotify)
            {
                OnPropertyChanged(nameof(SelectedRow));
            }

            return;
        }

        _selectedRow = row;
        if (row is not null)
        {
            // Selecting any row drops the note about a vanished endpoint. Clearing the selection
            // keeps the note.
            SelectionNote = null;
            _vanishedSelectionKey = null;
        }

        OnPropertyChanged(nameof(SelectedRow));
        // The old details are disposed before being replaced. New details receive this view model
        // as their IEndpointActions for copy and show-in-folder.
        _details?.Dispose();
        Details = row is null ? null : new EndpointDetailsViewModel(row, this);
        CopySelectedSummaryCommand.NotifyCanExecuteChanged();
        CopySelectedPathCommand.NotifyCanExecuteChanged();
    }

    private void SelectFirstRow()
    {
        if (_rows.Count > 0)
        {
            SetSelectedRow(_rows[0], forceNotify: true);
        }
    }

    private bool CanExport() => _rows.Count > 0 && !IsBusy && !_disposed;

    private async Task ExportAsync(ExportFormat format)
    {
        // Exports the visible rows in their displayed order, not every captured row.
        var endpoints = _rows.Select(row => row.ToInspectedEndpoint()).ToList();
        // The rows' capture time is taken with them: a refresh while the dialog is open must not
        // stamp them with its own.
        DateTimeOffset capturedAt = CapturedAt;
        // The file name is stamped with local time as yyyyMMdd-HHmmss, formatted with the
        // invariant culture so the digits never depend on the user's locale.
        string stamp = _time.GetLocalNow().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        string noun = Plural(endpoints.Count, "endpoint", "endpoints");
        SaveFileRequest request = format == ExportFormat.Json
            ? new SaveFileRequest($"Export {noun} as JSON", $"portwho-{stamp}.json", "JSON document", ".json")
            : new SaveFileRequest($"Export {noun} as CSV", $"portwho-{stamp}.csv", "CSV spreadsheet", ".csv");
        string? path = _files.PickSavePath(request);
        // A null path means the save dialog was cancelled. Nothing is written and no message is
        // shown.
        if (path is null)
        {
            return;
        }

        string document;
        System.Text.Encoding encoding;
        if (format == ExportFormat.Json)
        {
            document = EndpointExport.ToJson(endpoints, capturedAt);
            // JSON is written as UTF-8 without a byte order mark, while CSV below gets one.
            encoding = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        }
        else
        {
            document = EndpointExport.ToCsv(endpoints);
            encoding = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        }

        try
        {
            await _files.WriteAllTextAsync(path, document, encoding, CancellationToken.None).ConfigureAwait(true);
            ShowMessage($"Exported {noun} to {Path.GetFileName(path)}.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            ShowMessage($"Could not save {Path.GetFileName(path)}: {exception.Message}");
        }
    }

    /// <summary>Copies text to the clipboard and reports the result.</summary>
    private void Copy(string description, string text)
    {
        // Every outcome replaces the status message. A busy clipboard produces the retry hint
        // instead of a success text.
        ShowMessage(_clipboard.TrySetText(text)
            ? $"Copied {description}."
            : "Could not copy: another application is using the clipboard. Try again.");
    }

    private void CopySummary(EndpointRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Copy("endpoint details", EndpointExport.ToSummary(row.ToInspectedEndpoint()));
    }

    /// <summary>Shows a short result in the status bar until the next action or the configured timeout.</summary>
    private void ShowMessage(string message)
    {
        // The previous timer is cancelled first, so it cannot clear the new message. After
        // disposal nothing is shown at all.
        CancelAndDispose(ref _messageCancellation);
        if (_disposed)
        {
            return;
        }

        var cancellation = new CancellationTokenSource();
        _messageCancellation = cancellation;
        TransientMessage = message;
        _ = ClearMessageLaterAsync(message, cancellation.Token);
    }

    private async Task ClearMessageLaterAsync(string message, CancellationToken token)
    {
        try
        {
            // The delay runs on the injected TimeProvider, so tests can advance time to expire
            // messages.
            await Task.Delay(_options.MessageDuration, _time, token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Clears the message only while the text is still the one this timer was started for.
        if (TransientMessage == message)
        {
            TransientMessage = null;
        }
    }

    private void RestartAutoRefresh()
    {
        // Any running loop is cancelled first. A new loop starts only when auto-refresh is on,
        // initialization has happened and the view model is not disposed.
        CancelAndDispose(ref _autoRefreshCancellation);
        if (!_autoRefreshEnabled || !_initialized || _disposed)
        {
            return;
        }

        var cancellation = new CancellationTokenSource();
        _autoRefreshCancellation = cancellation;
        // The interval is captured now. Changing the option goes through this method again and
        // restarts the loop.
        _ = RunAutoRefreshAsync(_autoRefreshOption.Interval, cancellation.Token);
    }

    private async Task RunAutoRefreshAsync(TimeSpan interval, CancellationToken token)
    {
        while (true)
        {
            try
            {
                await Task.Delay(interval, _time, token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Catches a cancellation or disposal that happened just as the delay completed.
            if (token.IsCancellationRequested || _disposed)
            {
                return;
            }

            // A rescan while the window is closed writes rows nobody reads.
            if (!_isViewVisible)
            {
                continue;
            }

            // A busy tick is skipped, so a manual scan or a running verification is never
            // cancelled by the timer.
            if (IsBusy)
            {
                continue;
            }

            // The whole operation, including signature verification, is awaited before the next
            // delay. The interval therefore counts from the end of the previous scan.
            await StartOperation(automatic: true).ConfigureAwait(true);
        }
    }

    /// <summary>Dismisses the banner and whatever it was warning about.</summary>
    private void DismissNotice()
    {
        // Each kind clears its own cause. The restricted case goes through the property setter,
        // which also calls UpdateState.
        switch (_notice?.Kind)
        {
            case NoticeKind.RefreshFailed:
                _refreshError = null;
                break;
            case NoticeKind.InspectionWarning:
                _warningsDismissed = true;
                break;
            case NoticeKind.RestrictedProcesses:
                RestrictedNoticeDismissed = true;
                break;
        }

        UpdateState();
    }

    /// <summary>Recomputes everything the view binds to after list or filter state changes.</summary>
    private void UpdateState()
    {
        // ListState and Notice are recomputed first, because several of the texts notified below
        // depend on them.
        ListState = ComputeListState();
        Notice = ComputeNotice();

        // Derived properties have no backing fields to compare, so their notifications are raised
        // every time.
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(HasSnapshot));
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(VisibleCount));
        OnPropertyChanged(nameof(ProcessCount));
        OnPropertyChanged(nameof(RestrictedCount));
        OnPropertyChanged(nameof(LastUpdated));
        OnPropertyChanged(nameof(LastUpdatedText));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(ActivityText));
        OnPropertyChanged(nameof(SignaturesVerified));
        OnPropertyChanged(nameof(SignaturesTotal));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyMessage));
        OnPropertyChanged(nameof(CanClearFiltersFromEmptyState));
        OnPropertyChanged(nameof(CanClearOtherFiltersFromEmptyState));
        RefreshCommand.NotifyCanExecuteChanged();
        ReverifySignaturesCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        ClearFiltersCommand.NotifyCanExecuteChanged();
        ClearFiltersButPortCommand.NotifyCanExecuteChanged();
        SelectFirstRowCommand.NotifyCanExecuteChanged();
        ExportJsonCommand.NotifyCanExecuteChanged();
        ExportCsvCommand.NotifyCanExecuteChanged();
        CopySelectedSummaryCommand.NotifyCanExecuteChanged();
        CopySelectedPathCommand.NotifyCanExecuteChanged();
    }

    /// <summary>What the main area shows and why.</summary>
    private ListState ComputeListState()
    {
        // Failed and Cancelled can only appear before the first snapshot. While that first scan is
        // running, Loading wins over both.
        if (!_hasSnapshot)
        {
            if (_isRefreshing)
            {
                return ListState.Loading;
            }

            return _loadError is not null ? ListState.Failed
                : _loadCancelled ? ListState.Cancelled
                : ListState.Loading;
        }

        // An empty snapshot shows NoEndpoints whatever the filters are.
        if (_allRows.Count == 0)
        {
            return ListState.NoEndpoints;
        }

        if (_rows.Count > 0)
        {
            return ListState.Ready;
        }

        // Filters only: distinguish "this port is closed" from "this port is in use but filtered out".
        // The first is the reason for using the app.
        if (Filters.Port is { } port && !_allRows.Any(row => row.Port == port))
        {
            return ListState.PortFree;
        }

        return ListState.NoMatches;
    }

    /// <summary>Chooses one notice and says whether it can be dismissed.</summary>
    private Notice? ComputeNotice()
    {
        // The order sets the priority: refresh failure, then warnings, then restricted processes.
        // Dismissing the shown notice reveals the next pending one.
        if (_refreshError is not null)
        {
            return new Notice(
                NoticeKind.RefreshFailed,
                StatusTone.Danger,
                "Refresh failed",
                _refreshError + " Showing the results from " + LastUpdatedText.Replace("Updated ", string.Empty, StringComparison.Ordinal) + ".",
                Dismissible: true);
        }

        if (_warnings.Count > 0 && !_warningsDismissed)
        {
            return new Notice(
                NoticeKind.InspectionWarning,
                StatusTone.Warning,
                "Some information is unavailable",
                string.Join(" ", _warnings),
                Dismissible: true);
        }

        // The restricted notice applies only to a standard user who has not dismissed it.
        if (_hasSnapshot && _restrictedCount > 0 && !_environment.IsElevated && !_restrictedNoticeDismissed)
        {
            return new Notice(
                NoticeKind.RestrictedProcesses,
                StatusTone.Info,
                "Some processes are restricted",
                $"{Plural(_restrictedCount, "endpoint", "endpoints")} {(_restrictedCount == 1 ? "belongs" : "belong")} to {Plural(_restrictedProcessCount, "process", "processes")} that " +
                "Windows does not let a standard user open, such as services and programs of other accounts. " +
                "Names and services are shown; executable paths and signatures are not.",
                Dismissible: true);
        }

        return null;
    }

    /// <summary>
    /// A stable key for one endpoint, including the owning process so that a multi-process socket (the same
    /// port bound by several processes that share one socket) keeps a separate row per process.
    /// </summary>
    private static string RowKey(NetworkEndpoint endpoint, Dictionary<string, int> occurrences)
    {
        // Built with the invariant culture, so the key text never depends on the user's locale. It
        // has the form "tcp|address|port|pid".
        string key = string.Create(
            CultureInfo.InvariantCulture,
            $"{(endpoint.Protocol == TransportProtocol.Tcp ? "tcp" : "udp")}|{endpoint.LocalAddress}|{endpoint.LocalPort}|{endpoint.ProcessId}");

        // Duplicate keys within one snapshot are numbered by occurrence: the first keeps the plain
        // key, the second gets "#2" and the third "#3".
        int seen = occurrences.TryGetValue(key, out int count) ? count + 1 : 1;
        occurrences[key] = seen;
        return seen == 1 ? key : string.Create(CultureInfo.InvariantCulture, $"{key}#{seen}");
    }

    /// <summary>
    /// Exactly 1 takes the singular. Zero and every other count take the plural, as in "0
    /// endpoints".
    /// </summary>
    private static string Plural(int count, string singular, string plural) =>
        EndpointText.Number(count) + " " + (count == 1 ? singular : plural);

    private static void CancelAndDispose(ref CancellationTokenSource? cancellation)
    {
        if (cancellation is null)
        {
            return;
        }

        // Cancel, dispose, then clear the field, so a later restart or Dispose never touches a
        // disposed source.
        cancellation.Cancel();
        cancellation.Dispose();
        cancellation = null;
    }

    /// <summary>
    /// Selects the dialog text, file extension, writer and encoding inside ExportAsync.
    /// </summary>
    private enum ExportFormat { Json, Csv }
}
