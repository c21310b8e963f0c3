/*
 * Turns the raw argument list into a CommandLineOptions record or an error message, scanning the
 * arguments once from left to right. Flags set booleans, value options get their value from an '='
 * suffix or from the next argument through TryTakeValue, and any bare argument is read as the
 * single port. Conflicting protocol or address-family flags are rejected only after the whole
 * scan. The record then derives the rendering mode and the EndpointFilter from these values: JSON
 * wins over details, and naming a port alone selects the details view. Apart from a null list,
 * every problem comes back as a failed result rather than an exception.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Sockets;
using PortWho.Core.Models;
using PortWho.Core.Services;

namespace PortWho.Cli;

/// <summary>
/// Selects how the inspected endpoints are rendered.
/// </summary>
public enum OutputMode
{
    /// <summary>
    /// The compact, column-based listing.
    /// </summary>
    Table,

    /// <summary>
    /// One block of detail per endpoint.
    /// </summary>
    Details,

    /// <summary>
    /// A JSON document.
    /// </summary>
    Json,
}

/// <summary>
/// The fully parsed command line.
/// </summary>
internal sealed record class CommandLineOptions
{
    /// <summary>
    /// Gets the local port asked about, when one was given; otherwise <see langword="null"/>.
    /// </summary>
    public int? Port { get; init; }

    /// <summary>
    /// Gets the protocol asked about, when one was given; otherwise <see langword="null"/>.
    /// </summary>
    public TransportProtocol? Protocol { get; init; }

    /// <summary>
    /// Gets the address family asked about, when one was given; otherwise <see langword="null"/>.
    /// </summary>
    public AddressFamily? AddressFamily { get; init; }

    /// <summary>
    /// Gets the owning process asked about, when one was given; otherwise <see langword="null"/>.
    /// </summary>
    public int? ProcessId { get; init; }

    /// <summary>
    /// Gets the free-text search, when one was given; otherwise <see langword="null"/>.
    /// </summary>
    public string? Search { get; init; }

    /// <summary>
    /// Gets a value indicating whether the inspected endpoints are rendered as JSON.
    /// </summary>
    public bool Json { get; init; }

    /// <summary>
    /// Gets a value indicating whether the inspected endpoints are rendered one block of detail per
    /// endpoint, overriding the table layout.
    /// </summary>
    public bool Details { get; init; }

    /// <summary>
    /// Gets a value indicating whether signature verification is skipped.
    /// </summary>
    public bool SkipSignatures { get; init; }

    /// <summary>
    /// Gets a value indicating whether the usage text is shown instead of inspecting the machine.
    /// </summary>
    public bool ShowHelp { get; init; }

    /// <summary>
    /// Gets a value indicating whether the version string is shown instead of inspecting the machine.
    /// </summary>
    public bool ShowVersion { get; init; }

    /// <summary>
    /// Gets the rendering appropriate for these options.
    /// </summary>
    public OutputMode OutputMode => Json
        ? OutputMode.Json
        : Details || Port is not null ? OutputMode.Details : OutputMode.Table;

    /// <summary>
    /// Converts the filtering options into an <see cref="EndpointFilter"/>.
    /// </summary>
    /// <returns>
    /// The matching filter.
    /// </returns>
    public EndpointFilter ToFilter() => new(Port, Protocol, AddressFamily, ProcessId, Search);
}

/// <summary>
/// The outcome of parsing the command line.
/// </summary>
/// <param name="Options">
/// The parsed options, or <see langword="null"/> when the command line is invalid.
/// </param>
/// <param name="Error">
/// A description of what is wrong, or <see langword="null"/> when parsing succeeded.
/// </param>
/// <remarks>
/// Parsing returns a result rather than throwing or exiting, so the rules can be checked by tests.
/// </remarks>
internal sealed record class CommandLineParseResult(CommandLineOptions? Options, string? Error)
{
    /// <summary>
    /// Gets a value indicating whether parsing succeeded.
    /// </summary>
    public bool IsSuccess => Options is not null && Error is null;

    /// <summary>
    /// Creates a successful parse result.
    /// </summary>
    /// <param name="options">
    /// The parsed options.
    /// </param>
    /// <returns>
    /// A result with those options and no error.
    /// </returns>
    public static CommandLineParseResult Success(CommandLineOptions options) => new(options, null);

    /// <summary>
    /// Creates a failed parse result.
    /// </summary>
    /// <param name="error">
    /// A description of what is wrong.
    /// </param>
    /// <returns>
    /// A result with no options and that error.
    /// </returns>
    public static CommandLineParseResult Failure(string error) => new(null, error);
}

/// <summary>
/// Parses the portwho command line
/// </summary>
internal static class CommandLineParser
{
    /// <summary>
    /// Parses the command-line arguments.
    /// </summary>
    /// <param name="args">
    /// The command-line arguments.
    /// </param>
    /// <returns>
    /// The parse result; never <see langword="null"/>.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="args"/> is <see langword="null"/>.
    /// </exception>
    internal static CommandLineParseResult Parse(IReadOnlyList<string> args)
    {
        // A null list is the only input that throws; every malformed argument produces a failure
        // result instead.
        ArgumentNullException.ThrowIfNull(args);

        // Null means the option was not given; these locals are copied into the options record
        // only after the whole list has been accepted.
        int? port = null;
        int? processId = null;
        string? search = null;
        // Each flag is tracked on its own so a conflicting pair is reported whatever order the two
        // appear in.
        bool tcp = false;
        bool udp = false;
        bool ipv4 = false;
        bool ipv6 = false;
        bool json = false;
        bool details = false;
        bool skipSignatures = false;
        bool showHelp = false;
        bool showVersion = false;

        // TryTakeValue can advance index by ref to consume the next argument, so with "-p 4242 80"
        // the 4242 is taken as the process id and the loop then reads 80 as the port.
        for (int index = 0; index < args.Count; index++)
        {
            string argument = args[index];

            // Allow an option value to be attached with '=', as in "--pid=4242".
            string? inlineValue = null;
            // Only long options are split, so "-p=4242" stays whole, falls to the default case and
            // fails as an unknown option.
            if (argument.StartsWith("--", StringComparison.Ordinal))
            {
                int equalsIndex = argument.IndexOf('=', StringComparison.Ordinal);
                // Any '=' after the leading dashes counts, so "--pid=" yields an empty inline
                // value, which later fails as "'' is not a valid process id.".
                if (equalsIndex > 0)
                {
                    // Only the first '=' splits the argument, so "--search=a=b" searches for
                    // "a=b".
                    inlineValue = argument[(equalsIndex + 1)..];
                    argument = argument[..equalsIndex];
                }
            }

            // Matching is exact and case-sensitive. Repeating a flag only sets it again, and a
            // repeated --pid or --search keeps the last value.
            switch (argument)
            {
                case "-h":
                case "-?":
                case "/?":
                case "--help" when inlineValue is null:
                    // Help and version do not end the scan, so "-h 99999" still fails on the
                    // invalid port.
                    showHelp = true;
                    break;

                case "--version" when inlineValue is null:
                    showVersion = true;
                    break;

                case "-j":
                case "--json" when inlineValue is null:
                    json = true;
                    break;

                case "-d":
                case "--details" when inlineValue is null:
                    details = true;
                    break;

                case "--tcp" when inlineValue is null:
                    tcp = true;
                    break;

                case "--udp" when inlineValue is null:
                    udp = true;
                    break;

                case "-4":
                case "--ipv4" when inlineValue is null:
                    ipv4 = true;
                    break;

                case "-6":
                case "--ipv6" when inlineValue is null:
                    ipv6 = true;
                    break;

                case "--no-signature" when inlineValue is null:
                case "--no-signatures" when inlineValue is null:
                    skipSignatures = true;
                    break;

                case "-p":
                case "--pid":
                {
                    // The next argument is taken even when it begins with '-', so "--search
                    // --json" searches for the text "--json".
                    if (!TryTakeValue(args, ref index, inlineValue, argument, out string value, out string? error))
                    {
                        return CommandLineParseResult.Failure(error);
                    }

                    // NumberStyles.None rejects signs, whitespace and separators, so "-1", " 42"
                    // and "4,242" all fail, as does a number too large for an int.
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int owner))
                    {
                        return CommandLineParseResult.Failure($"'{value}' is not a valid process id.");
                    }

                    processId = owner;
                    break;
                }

                case "-s":
                case "--search":
                {
                    if (!TryTakeValue(args, ref index, inlineValue, argument, out string value, out string? error))
                    {
                        return CommandLineParseResult.Failure(error);
                    }

                    // Text made only of whitespace is rejected here; otherwise the value is stored
                    // trimmed, so " nginx " searches for "nginx".
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return CommandLineParseResult.Failure("The search text cannot be empty.");
                    }

                    search = value.Trim();
                    break;
                }

                default:
                {
                    // A non-null inline value means a long option with '=' matched no case. With
                    // "--json=yes" the argument was cut to "--json", so the error names "--json".
                    // A lone "-" has length 1 and goes on to the port check.
                    if (inlineValue is not null || (argument.Length > 1 && argument[0] == '-'))
                    {
                        return CommandLineParseResult.Failure($"Unknown option '{argument}'.");
                    }

                    // A second bare argument is an error, rather than the last one winning as
                    // --pid does.
                    if (port is not null)
                    {
                        return CommandLineParseResult.Failure("Only one port can be specified.");
                    }

                    // Leading zeros are accepted, so "080" becomes port 80, while "65536" or any
                    // text fails; 0 is allowed.
                    if (!int.TryParse(argument, NumberStyles.None, CultureInfo.InvariantCulture, out int number)
                        || number > 65535)
                    {
                        return CommandLineParseResult.Failure(
                            $"'{argument}' is not a valid port (0-65535).");
                    }

                    port = number;
                    break;
                }
            }
        }

        // Checked only after the loop, so "--udp --tcp" fails the same way as "--tcp --udp".
        if (tcp && udp)
        {
            return CommandLineParseResult.Failure("--tcp and --udp cannot be combined.");
        }

        if (ipv4 && ipv6)
        {
            return CommandLineParseResult.Failure("--ipv4 and --ipv6 cannot be combined.");
        }

        // With neither flag given, both stay null and the options record leaves that filter unset.
        TransportProtocol? protocol = tcp ? TransportProtocol.Tcp : udp ? TransportProtocol.Udp : null;
        AddressFamily? addressFamily = ipv4 ? AddressFamily.InterNetwork
            : ipv6 ? AddressFamily.InterNetworkV6 : null;

        // Success is reached only after every argument passed, so no partial options are ever
        // returned.
        return CommandLineParseResult.Success(new CommandLineOptions
        {
            Port = port,
            Protocol = protocol,
            AddressFamily = addressFamily,
            ProcessId = processId,
            Search = search,
            Json = json,
            Details = details,
            SkipSignatures = skipSignatures,
            ShowHelp = showHelp,
            ShowVersion = showVersion,
        });
    }

    /// <summary>
    /// Takes the value belonging to an option, either attached with '=' or as the next argument.
    /// </summary>
    /// <param name="args">
    /// The command-line arguments.
    /// </param>
    /// <param name="index">
    /// The index of the option; advanced when the value is taken from the next argument.
    /// </param>
    /// <param name="inlineValue">
    /// The value attached with '=', or <see langword="null"/>.
    /// </param>
    /// <param name="option">
    /// The option name, used in the error.
    /// </param>
    /// <param name="value">
    /// The option value.
    /// </param>
    /// <param name="error">
    /// A description of what is wrong, when no value was given.
    /// </param>
    /// <returns>
    /// <see langword="true"/> when a value was taken; otherwise <see langword="false"/>.
    /// </returns>
    private static bool TryTakeValue(
        IReadOnlyList<string> args,
        ref int index,
        string? inlineValue,
        string option,
        out string value,
        [NotNullWhen(false)] out string? error)
    {
        // An '=' value wins and the next argument is left alone, so "--pid=5 6" takes 5 as the
        // process id and 6 as the port.
        if (inlineValue is not null)
        {
            value = inlineValue;
            error = null;
            return true;
        }

        // Without an inline value, the next argument is consumed whatever it looks like, and index
        // moves past it so the loop does not read it again.
        if (index + 1 < args.Count)
        {
            index++;
            value = args[index];
            error = null;
            return true;
        }

        // An empty value only fills the out parameter; both callers return the error without
        // reading it.
        value = string.Empty;
        error = $"Option '{option}' requires a value.";
        return false;
    }
}
