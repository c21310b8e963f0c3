/*
 * Checks the rules that CommandLine.cs states for CommandLineParser.Parse: which values are taken
 * after '=' or from the next argument, the port's range and leading zeros, search trimming, the
 * rendering mode the options select, and the error for each kind of invalid command line.
 */
using PortWho.Core.Services;

namespace PortWho.Cli.Tests;

public sealed class CommandLineParserTests
{
    /// <summary>
    /// Ports: leading zeros are accepted and 0 and 65535 are the bounds. Values: an '=' value
    /// leaves the next argument alone, a value is taken even when it looks like an option, only
    /// the first '=' splits, and search text is trimmed. Modes: a port alone selects details and
    /// JSON wins over both.
    /// </summary>
    [Theory]
    [InlineData(new[] { "080" }, 80, null, null, OutputMode.Details)]
    [InlineData(new[] { "0" }, 0, null, null, OutputMode.Details)]
    [InlineData(new[] { "65535", "--json", "-d" }, 65535, null, null, OutputMode.Json)]
    [InlineData(new[] { "--pid=5", "6" }, 6, 5, null, OutputMode.Details)]
    [InlineData(new[] { "-p", "4242", "80" }, 80, 4242, null, OutputMode.Details)]
    [InlineData(new[] { "--search", "--json" }, null, null, "--json", OutputMode.Table)]
    [InlineData(new[] { "--search=a=b", "-d" }, null, null, "a=b", OutputMode.Details)]
    [InlineData(new[] { "-s", " nginx " }, null, null, "nginx", OutputMode.Table)]
    public void Parse_accepts(string[] args, int? port, int? processId, string? search, OutputMode mode)
    {
        CommandLineParseResult result = CommandLineParser.Parse(args);

        Assert.True(result.IsSuccess, result.Error);
        Assert.Equal(new EndpointFilter(port, null, null, processId, search), result.Options!.ToFilter());
        Assert.Equal(mode, result.Options.OutputMode);
    }

    [Theory]
    // Conflicting flags, in either order.
    [InlineData("--tcp and --udp cannot be combined.", "--tcp", "--udp")]
    [InlineData("--tcp and --udp cannot be combined.", "--udp", "--tcp")]
    [InlineData("--ipv4 and --ipv6 cannot be combined.", "-4", "--ipv6")]
    [InlineData("--ipv4 and --ipv6 cannot be combined.", "-6", "-4")]
    // Missing and malformed values.
    [InlineData("Option '--pid' requires a value.", "--pid")]
    [InlineData("Option '-s' requires a value.", "-s")]
    [InlineData("'' is not a valid process id.", "--pid=")]
    [InlineData("'-1' is not a valid process id.", "-p", "-1")]
    // Only long options take '=' values, and an unknown one is named without its value.
    [InlineData("Unknown option '-p=4242'.", "-p=4242")]
    [InlineData("Unknown option '--json'.", "--json=yes")]
    [InlineData("Unknown option '--JSON'.", "--JSON")]
    // The port's range, a second bare argument, and help not ending the scan.
    [InlineData("'65536' is not a valid port (0-65535).", "65536")]
    [InlineData("'-' is not a valid port (0-65535).", "-")]
    [InlineData("'99999' is not a valid port (0-65535).", "-h", "99999")]
    [InlineData("Only one port can be specified.", "80", "080")]
    // Search text of whitespace only.
    [InlineData("The search text cannot be empty.", "--search", "  ")]
    public void Parse_rejects(string expectedError, params string[] args)
    {
        CommandLineParseResult result = CommandLineParser.Parse(args);

        Assert.Null(result.Options);
        Assert.Equal(expectedError, result.Error);
    }
}
