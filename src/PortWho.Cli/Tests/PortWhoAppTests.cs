/*
 * Runs the command line through PortWhoApp.RunAsync with the real Windows services, as Program.cs
 * joins them, against a TCP listener each test opens on 127.0.0.1: the listener must appear with
 * its port, this process's id and name in the table, the details and the JSON, and filters that
 * exclude it must leave it out. Help, version, a usage error, a failed read and cancellation are
 * checked for their output and exit code.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using PortWho.Core.Models;
using PortWho.Core.Services;
using PortWho.Windows.Services;

namespace PortWho.Cli.Tests;

public sealed class PortWhoAppTests : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly string _port;
    private readonly string _pid = Environment.ProcessId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The name the process inspector gives this process: its image's file name without the
    /// extension.
    /// </summary>
    private readonly string _name = Path.GetFileNameWithoutExtension(Environment.ProcessPath)!;

    public PortWhoAppTests()
    {
        // Port 0 lets the system pick a free port, so parallel runs never collide.
        _listener.Start();
        _port = ((IPEndPoint)_listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture);
    }

    public void Dispose() => _listener.Stop();

    [Fact]
    public async Task Table_lists_the_listener_with_its_port_pid_and_process()
    {
        (int code, string output, _) = await RunAsync();

        Assert.Equal(0, code);
        string[] lines = output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        string header = lines[0];
        Assert.StartsWith("Proto", header);

        // Cells are cut at the header's column starts, so a column narrower than its widest cell
        // would also break the match.
        string Cell(string line, string column, string next) =>
            line[header.IndexOf(column, StringComparison.Ordinal)..header.IndexOf(next, StringComparison.Ordinal)].Trim();

        string row = Assert.Single(lines, line => Cell(line, "Proto", "Address") == "TCP"
            && Cell(line, "Address", "Port") == "127.0.0.1"
            && Cell(line, "Port", "PID") == _port);
        Assert.Equal(_pid, Cell(row, "PID", "Process"));
        Assert.Equal(_name, Cell(row, "Process", "Services"));
    }

    [Fact]
    public async Task Port_argument_shows_the_details_of_the_listener()
    {
        (int code, string output, _) = await RunAsync(_port);

        Assert.Equal(0, code);
        Assert.Contains($"TCP 127.0.0.1:{_port}{Environment.NewLine}", output);
        Assert.Contains($"  Process    {_name} (PID {_pid})", output);
    }

    [Fact]
    public async Task Json_reports_the_listener()
    {
        (int code, string output, _) = await RunAsync("--json", "--no-signatures");

        Assert.Equal(0, code);
        using JsonDocument report = JsonDocument.Parse(output);
        JsonElement entry = Assert.Single(
            report.RootElement.GetProperty("endpoints").EnumerateArray(),
            endpoint => endpoint.GetProperty("localPort").GetInt32().ToString(CultureInfo.InvariantCulture) == _port
                && endpoint.GetProperty("localAddress").GetString() == "127.0.0.1");
        Assert.Equal(_pid, entry.GetProperty("processId").GetInt32().ToString(CultureInfo.InvariantCulture));
        Assert.Equal(_name, entry.GetProperty("process").GetProperty("name").GetString());
        // --no-signatures reaches the process inspector through the options.
        Assert.Equal("notChecked", entry.GetProperty("process").GetProperty("signature").GetProperty("status").GetString());
    }

    /// <summary>
    /// "{port}", "{pid}" and "{name}" stand for the listener's values. Each option must reach the
    /// filter: the first row matches on all of them, every other row excludes the listener through
    /// one of them, and with the port named the details view then says that nothing matched.
    /// </summary>
    [Theory]
    [InlineData(true, "--tcp", "-4", "--pid", "{pid}", "--search", "{name}")]
    [InlineData(false, "--udp")]
    [InlineData(false, "-6")]
    [InlineData(false, "--pid", "0")]
    [InlineData(false, "--search", "no process has this text")]
    public async Task Filters_keep_or_leave_out_the_listener(bool kept, params string[] filter)
    {
        string[] args = [_port, .. filter.Select(value => value.Replace("{pid}", _pid).Replace("{name}", _name))];

        (int code, string output, _) = await RunAsync(args);

        Assert.Equal(0, code);
        if (kept)
        {
            Assert.StartsWith($"TCP 127.0.0.1:{_port}", output);
        }
        else
        {
            Assert.Equal($"No matching endpoint on port {_port}.{Environment.NewLine}", output);
        }
    }

    /// <summary>
    /// None of these may build the services: the factory throws if called.
    /// </summary>
    [Theory]
    [InlineData(0, "Usage: portwho", "", "--version", "--help")]
    [InlineData(0, "portwho ", "", "--version")]
    [InlineData(2, "", "portwho: Unknown option '--bogus'.", "--bogus", "--help")]
    [InlineData(2, "", "Run 'portwho --help' for usage.", "80", "443")]
    public async Task Help_version_and_usage_errors_answer_without_inspecting(
        int expectedCode,
        string expectedOutput,
        string expectedError,
        params string[] args)
    {
        using StringWriter output = new();
        using StringWriter error = new();

        int code = await PortWhoApp.RunAsync(
            args, output, error, _ => throw new InvalidOperationException("built"), CancellationToken.None);

        Assert.Equal(expectedCode, code);
        Assert.StartsWith(expectedOutput, output.ToString());
        Assert.Contains(expectedError, error.ToString());
        // Exactly one of the two writers is used.
        Assert.True(output.ToString().Length == 0 ^ error.ToString().Length == 0);
    }

    [Fact]
    public async Task A_failed_read_prints_its_message_and_exits_with_1()
    {
        using StringWriter output = new();
        using StringWriter error = new();

        int code = await PortWhoApp.RunAsync(
            [],
            output,
            error,
            _ => new InspectionServices(new FailingReads(), new FailingReads()),
            CancellationToken.None);

        Assert.Equal(1, code);
        Assert.Equal($"portwho: table unreadable{Environment.NewLine}", error.ToString());
        Assert.Empty(output.ToString());
    }

    /// <summary>
    /// A socket the kernel owns (process id 4) names the System process, whose lookup succeeded.
    /// </summary>
    [Fact]
    public async Task A_kernel_owned_port_shows_the_system_process_without_a_failure()
    {
        using StringWriter output = new();

        int code = await PortWhoApp.RunAsync(
            ["445"],
            output,
            TextWriter.Null,
            options => new InspectionServices(new KernelListener(), CreateServices(options).ProcessInspector),
            CancellationToken.None);

        Assert.Equal(0, code);
        Assert.Contains($"  Process    System (PID 4){Environment.NewLine}", output.ToString());
    }

    [Fact]
    public async Task Cancellation_stops_the_run_with_130()
    {
        using StringWriter output = new();

        int code = await PortWhoApp.RunAsync(
            [], output, TextWriter.Null, CreateServices, new CancellationToken(canceled: true));

        Assert.Equal(130, code);
        Assert.Empty(output.ToString());
    }

    private static InspectionServices CreateServices(CommandLineOptions options) =>
        new(new WindowsNetworkEndpointProvider(), new WindowsProcessInspector(!options.SkipSignatures));

    private static async Task<(int Code, string Output, string Error)> RunAsync(params string[] args)
    {
        using StringWriter output = new();
        using StringWriter error = new();
        int code = await PortWhoApp.RunAsync(args, output, error, CreateServices, CancellationToken.None);
        return (code, output.ToString(), error.ToString());
    }

    /// <summary>
    /// A table with one TCP listener on port 445 that the kernel owns.
    /// </summary>
    private sealed class KernelListener : INetworkEndpointProvider
    {
        public Task<IReadOnlyList<NetworkEndpoint>> GetEndpointsAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<NetworkEndpoint>>([new(TransportProtocol.Tcp, IPAddress.Any, 445, 4)]);
    }

    /// <summary>
    /// Services whose table read fails the way IP Helper's does; no process is ever inspected.
    /// </summary>
    private sealed class FailingReads : INetworkEndpointProvider, IProcessInspector
    {
        public Task<IReadOnlyList<NetworkEndpoint>> GetEndpointsAsync(CancellationToken cancellationToken = default) =>
            Task.FromException<IReadOnlyList<NetworkEndpoint>>(new Win32Exception(5, "table unreadable"));

        public ProcessInfo Inspect(int processId, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("not reached");
    }
}
