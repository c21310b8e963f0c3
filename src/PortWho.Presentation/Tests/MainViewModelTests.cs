/*
 * Each job of the endpoint list through MainViewModel over the real EndpointSource and the Windows
 * services, joined as App joins them (on the Win32 stand-in here). Only the clipboard, the save
 * dialog, the shell and the environment are fakes, and time is a FakeTimeProvider. Each test opens
 * its own loopback TCP listener and UDP socket and awaits the view model's own tasks, so nothing
 * sleeps; other sockets on the machine may come and go, so assertions look for these two.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Time.Testing;
using PortWho.Core.Models;
using PortWho.Presentation.Export;
using PortWho.Presentation.Formatting;
using PortWho.Presentation.Inspection;
using PortWho.Presentation.ViewModels;
using PortWho.Windows.Services;

namespace PortWho.Presentation.Tests;

public sealed class MainViewModelTests : IDisposable
{
    /// <summary>
    /// The fake clock's starting moment, in UTC, written as date digits and time digits. The export
    /// tests expect the suggested file name to be this stamp plus the extension.
    /// </summary>
    private const string Stamp = "portwho-20250314-092653";

    /// <summary>
    /// Port 0 lets Windows choose a free port; the Port property reads the chosen one back from
    /// LocalEndpoint.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// The UDP socket is bound while it is constructed, so it needs no Start call, unlike the
    /// listener.
    /// </summary>
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2025, 3, 14, 9, 26, 53, TimeSpan.Zero));
    private readonly string _directory = Directory.CreateTempSubdirectory("portwho-export-").FullName;
    private readonly FakeClipboard _clipboard = new();
    private readonly FakeShell _shell = new();
    private readonly FakeSaveDialog _files;
    private readonly MainViewModel _vm;
    /// <summary>
    /// The inspector factory below reads this on every capture, so setting it makes only the next
    /// capture and later ones fail.
    /// </summary>
    private bool _failCaptures;

    public MainViewModelTests()
    {
        _listener.Start();
        // With the local zone set to UTC, a local-time value such as the file-name stamp matches
        // the UTC instant whatever the machine's own zone is.
        _time.SetLocalTimeZone(TimeZoneInfo.Utc);
        _files = new FakeSaveDialog(_directory);

        // The inspector factory is App's, except that a test can make the next capture fail.
        var source = new EndpointSource(
            new WindowsNetworkEndpointProvider(),
            () => _failCaptures
                ? throw new InvalidOperationException("The process table could not be read")
                : new WindowsProcessInspector(checkSignatures: false),
            _time);
        _vm = new MainViewModel(
            source, new CachingSignatureVerifier(new WindowsSignatureVerifier()),
            _clipboard, _files, _shell, new StandardUser(), _time);
    }

    /// <summary>
    /// This is valid only after _listener.Start in the constructor has bound the socket.
    /// </summary>
    private int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private int UdpPort => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public void Dispose()
    {
        _vm.Dispose();
        _listener.Stop();
        _udp.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task The_first_load_lists_the_listener_the_test_opened()
    {
        // Awaiting the initial load is what the later assertions rely on: the rows, the list state
        // and the signature results must be in place when it returns.
        await _vm.InitializeAsync();

        var row = TcpRow();
        Assert.Equal(ListState.Ready, _vm.ListState);
        // The listener belongs to the test process itself, so its row must show this process's id
        // and executable path.
        Assert.Equal(Environment.ProcessId, row.ProcessId);
        Assert.Equal("127.0.0.1", row.AddressText);
        Assert.Equal(ProcessLookupStatus.Resolved, row.ProcessStatus);
        Assert.Equal(Environment.ProcessPath, row.ExecutablePath);
        Assert.Contains(_vm.Rows, other => other.Port == UdpPort && other.Endpoint.Protocol == TransportProtocol.Udp);
        // The fake clock never moves on its own, so the capture time equals the fake "now".
        Assert.Equal(_time.GetUtcNow(), _vm.LastUpdated);
    }

    [Fact]
    public async Task Filters_by_port_process_id_and_search_then_clears()
    {
        await _vm.InitializeAsync();
        // The unfiltered count is taken here so that clearing every filter at the end can be
        // checked against it.
        int total = _vm.VisibleCount;
        string program = Path.GetFileName(TcpRow().ExecutablePath)!;

        _vm.Filters.PortText = Text(Port);
        // Distinct reduces the result to its set of port numbers, so other sockets that happen to
        // share the port still pass as long as nothing else shows through.
        Assert.Equal([Port], _vm.Rows.Select(row => row.Port).Distinct());

        _vm.Filters.Clear();
        _vm.Filters.ProcessIdText = Text(Environment.ProcessId);
        Assert.All(_vm.Rows, row => Assert.Equal(Environment.ProcessId, row.ProcessId));
        // The UDP socket also belongs to this process, so filtering by process id has to keep it
        // alongside the listener.
        Assert.Contains(_vm.Rows, row => row.Port == UdpPort);

        _vm.Filters.Clear();
        _vm.Filters.SearchText = program;
        // TcpRow is called here only for its assertion: Assert.Single fails unless exactly one TCP
        // row on the port survives the search.
        TcpRow();
        _vm.Filters.SearchText = "no such program";
        Assert.Equal(ListState.NoMatches, _vm.ListState);

        _vm.ClearFiltersCommand.Execute(null);
        Assert.False(_vm.Filters.IsActive);
        Assert.Equal(total, _vm.VisibleCount);
    }

    [Fact]
    public async Task A_port_nothing_uses_reads_as_free_and_a_used_one_filtered_out_as_no_match()
    {
        await _vm.InitializeAsync();
        // This finds the lowest port that no listed row uses. First throws if all 65535 ports are
        // in use.
        int free = Enumerable.Range(1, 65535).First(port => _vm.Rows.All(row => row.Port != port));

        _vm.Filters.PortText = Text(free);
        Assert.Equal(ListState.PortFree, _vm.ListState);
        Assert.Equal($"Nothing is listening on port {free}", _vm.EmptyTitle);

        _vm.Filters.PortText = Text(Port);
        _vm.Filters.Protocol = ProtocolChoice.Udp;
        Assert.Equal(ListState.NoMatches, _vm.ListState);
        // The port is in use but the protocol excludes it, so the empty state offers to clear the
        // other filters.
        Assert.True(_vm.CanClearOtherFiltersFromEmptyState);
    }

    [Fact]
    public async Task Sorting_follows_the_column_reverses_on_repeat_and_keeps_ties_in_default_order()
    {
        await _vm.InitializeAsync();
        // The default order is ascending by port, so choosing the Port column next reverses it.
        AssertSorted(row => row.Port, descending: false);

        _vm.SortCommand.Execute(EndpointColumn.Port);
        AssertSorted(row => row.Port, descending: true);

        // The test's two sockets share a process id, so they tie in this column.
        _vm.SortCommand.Execute(EndpointColumn.ProcessId);
        // Choosing a different column starts it ascending, and choosing that column again switches
        // it to descending.
        AssertSorted(row => row.ProcessId, descending: false);
        _vm.SortCommand.Execute(EndpointColumn.ProcessId);
        AssertSorted(row => row.ProcessId, descending: true);
        Assert.True(_vm.SortDescending);
    }

    [Fact]
    public async Task Verification_leaves_no_row_pending_and_the_details_follow_a_reverification()
    {
        await _vm.InitializeAsync();
        Assert.False(_vm.IsVerifyingSignatures);
        Assert.DoesNotContain(_vm.Rows, row => row.IsSignaturePending);
        Assert.Equal(_vm.SignaturesTotal, _vm.SignaturesVerified);
        _vm.SelectedRow = TcpRow();
        // The stand-in's executables carry no Authenticode signature and no catalog lists them.
        Assert.Equal(SignatureStatus.NotSigned, _vm.SelectedRow.Signature.Status);
        Assert.Equal(StatusTone.Warning, _vm.SelectedRow.SignatureTone);

        var raised = new List<string?>();
        // The handler is attached before reverification so that the notifications it raises are
        // recorded.
        _vm.Details!.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        _vm.ReverifySignaturesCommand.Execute(null);
        // Execute on the command starts the work without returning it, so the test awaits
        // CurrentOperation for the work to finish.
        await _vm.CurrentOperation;

        Assert.Contains(nameof(EndpointDetailsViewModel.SignatureExplanation), raised);
        Assert.DoesNotContain(_vm.Rows, row => row.IsSignaturePending);
        Assert.StartsWith("The file has no Authenticode signature", _vm.Details.SignatureExplanation);
    }

    [Fact]
    public async Task Export_writes_json_and_csv_to_the_file_the_dialog_names()
    {
        await _vm.InitializeAsync();
        // The port filter narrows the export to the test's listener, which is why the JSON below
        // must hold a single endpoint.
        _vm.Filters.PortText = Text(Port);

        // The fake dialog and its writer finish synchronously, so the file is read as soon as
        // Execute returns.
        _vm.ExportJsonCommand.Execute(null);
        Assert.Equal(Stamp + ".json", _files.Request!.SuggestedFileName);
        using (var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(_directory, Stamp + ".json"))))
        {
            var endpoint = Assert.Single(json.RootElement.GetProperty("endpoints").EnumerateArray());
            Assert.Equal(Port, endpoint.GetProperty("localPort").GetInt32());
            Assert.Equal(_time.GetUtcNow(), json.RootElement.GetProperty("generatedAt").GetDateTimeOffset());
        }

        _vm.ExportCsvCommand.Execute(null);
        string[] csv = File.ReadAllLines(Path.Combine(_directory, Stamp + ".csv"));
        Assert.Equal(string.Join(',', EndpointExport.CsvColumns), csv[0]);
        Assert.StartsWith($"tcp,ipv4,127.0.0.1,{Port},{Environment.ProcessId},resolved,", csv[1]);
        Assert.Equal($"Exported 1 endpoint to {Stamp}.csv.", _vm.TransientMessage);
    }

    [Fact]
    public async Task Json_export_keeps_the_capture_time_of_its_rows_when_a_refresh_runs_behind_the_dialog()
    {
        await _vm.InitializeAsync();
        DateTimeOffset? captured = _vm.LastUpdated;
        // WhileOpen runs inside PickSavePath. It moves the clock on and blocks on a full refresh,
        // so new rows and a new capture time arrive while the export waits for its path.
        _files.WhileOpen = () =>
        {
            _time.Advance(TimeSpan.FromMinutes(1));
            _vm.RefreshAsync().GetAwaiter().GetResult();
        };

        _vm.ExportJsonCommand.Execute(null);

        Assert.NotEqual(captured, _vm.LastUpdated);
        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(_directory, Stamp + ".json")));
        // generatedAt must be the capture time of the rows being exported, not the time of the
        // refresh that ran during the dialog.
        Assert.Equal(captured, json.RootElement.GetProperty("generatedAt").GetDateTimeOffset());
    }

    [Fact]
    public async Task Copy_summary_and_path_put_the_selected_endpoint_on_the_clipboard()
    {
        await _vm.InitializeAsync();
        // With no row selected there is no path to copy, so the command is disabled.
        Assert.False(_vm.CopySelectedPathCommand.CanExecute(null));
        _vm.SelectedRow = TcpRow();

        _vm.CopySelectedSummaryCommand.Execute(null);

        Assert.StartsWith($"TCP 127.0.0.1:{Port} (IPv4, listening)", _clipboard.Text);
        Assert.Contains($"(PID {Environment.ProcessId})", _clipboard.Text);
        Assert.Equal("Copied endpoint details.", _vm.TransientMessage);

        _vm.CopySelectedPathCommand.Execute(null);
        Assert.Equal(Environment.ProcessPath, _clipboard.Text);
    }

    [Fact]
    public async Task The_filter_keys_select_the_first_row_and_clear_the_port_and_search()
    {
        await _vm.InitializeAsync();
        _vm.Filters.PortText = Text(Port);
        _vm.Filters.SearchText = "no such program";
        // The search hides every row, so there is no first row to select.
        Assert.False(_vm.SelectFirstRowCommand.CanExecute(null));

        _vm.Filters.ClearSearchCommand.Execute(null);
        _vm.SelectFirstRowCommand.Execute(null);
        // Assert.Same requires the selected row to be the very instance in the list, not an equal
        // copy.
        Assert.Same(TcpRow(), _vm.SelectedRow);

        _vm.Filters.ClearPortCommand.Execute(null);
        Assert.False(_vm.Filters.IsActive);
        // The search was cleared earlier and the port is cleared now, so no filter remains. With
        // empty port text, ClearPort is disabled again.
        Assert.False(_vm.Filters.ClearPortCommand.CanExecute(null));
    }

    [Fact]
    public async Task Only_a_process_that_could_not_be_read_is_marked_and_its_status_named()
    {
        await _vm.InitializeAsync();
        var row = TcpRow();
        Assert.False(row.HasProcessIssue);
        Assert.Equal(row.ProcessNameText, row.ProcessAccessibleText);

        // This builds a row from the same endpoint with a copy of the process record whose only
        // change is an AccessDenied status.
        var denied = new EndpointRowViewModel(
            new InspectedEndpoint(row.Endpoint, row.Process with { Status = ProcessLookupStatus.AccessDenied }), 1, row.Key);
        Assert.True(denied.HasProcessIssue);
        Assert.Equal($"{row.ProcessNameText}, restricted", denied.ProcessAccessibleText);
    }

    [Fact]
    public async Task A_refresh_that_fails_after_a_good_one_shows_the_banner_and_keeps_the_rows()
    {
        await _vm.InitializeAsync();
        // The endpoint source's factory now throws on the next capture.
        _failCaptures = true;

        await _vm.RefreshAsync();

        var notice = Assert.IsType<Notice>(_vm.Notice);
        Assert.Equal(NoticeKind.RefreshFailed, notice.Kind);
        Assert.Equal(StatusTone.Danger, notice.Tone);
        Assert.StartsWith("The process table could not be read. Showing the results from", notice.Message);
        // The failed refresh keeps the previous rows and the Ready state; only the banner reports
        // the failure.
        Assert.Equal(ListState.Ready, _vm.ListState);
        TcpRow();
    }

    [Fact]
    public async Task A_startup_port_filters_to_it_and_selects_the_first_row()
    {
        // The port passes through the same command-line parsing the app uses.
        await _vm.InitializeAsync(StartupOptions.Parse([Text(Port)]));

        Assert.Equal(Port, _vm.Filters.Port);
        Assert.Same(_vm.Rows[0], _vm.SelectedRow);
        Assert.Same(TcpRow(), _vm.Details!.Row);
    }

    [Fact]
    public async Task The_details_copy_and_show_the_file_through_the_host()
    {
        await _vm.InitializeAsync();
        var row = TcpRow();
        _vm.SelectedRow = row;
        var details = _vm.Details!;
        Assert.Equal("Loopback only", details.AddressScope.Title);

        details.CopyAddressCommand.Execute(null);
        Assert.Equal($"127.0.0.1:{Port}", _clipboard.Text);
        details.CopyPathCommand.Execute(null);
        Assert.Equal(row.ExecutablePath, _clipboard.Text);
        details.CopySummaryCommand.Execute(null);
        Assert.Equal(EndpointExport.ToSummary(row.ToInspectedEndpoint()), _clipboard.Text);
        details.CopyJsonCommand.Execute(null);
        using (var json = JsonDocument.Parse(_clipboard.Text!))
        {
            Assert.Equal(Port, json.RootElement.GetProperty("endpoints")[0].GetProperty("localPort").GetInt32());
        }

        details.ShowInFolderCommand.Execute(null);
        Assert.NotNull(_shell.Shown);
        Assert.Equal(row.ExecutablePath, _shell.Shown);
    }

    private static string Text(int number) => number.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Assert.Single both returns the row and fails unless exactly one TCP row has the listener's
    /// port.
    /// </summary>
    private EndpointRowViewModel TcpRow() =>
        Assert.Single(_vm.Rows, row => row.Port == Port && row.Endpoint.Protocol == TransportProtocol.Tcp);

    /// <summary>Each row precedes the next by the key, or ties with it in the default order.</summary>
    private void AssertSorted(Func<EndpointRowViewModel, int> key, bool descending)
    {
        // Zip with Skip(1) pairs each row with its successor, so n rows give n-1 pairs. An empty
        // or single-row list passes with nothing to check.
        foreach (var (first, second) in _vm.Rows.Zip(_vm.Rows.Skip(1)))
        {
            // Multiplying by -1 flips the comparison when descending, so one check covers both
            // directions. Tied rows must keep their ascending Sequence, which is the default
            // order.
            int order = key(first).CompareTo(key(second)) * (descending ? -1 : 1);
            Assert.True(order < 0 || (order == 0 && first.Sequence < second.Sequence));
        }
    }
}
