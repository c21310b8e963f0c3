/*
 * Holds the usage text, one line for each argument the parser accepts, and builds the "portwho"
 * version line from the metadata of its own assembly.
 */
using System.Reflection;

namespace PortWho.Cli;

/// <summary>
/// The usage and version text shown by the command-line interface.
/// </summary>
internal static class HelpText
{
    /// <summary>
    /// The usage text: the usage line and one line for each argument the parser accepts.
    /// </summary>
    /// <remarks>
    /// Nothing ties these lines to the cases in <see cref="CommandLineParser"/>, so an option added
    /// there needs its line added here too.
    /// </remarks>
    internal const string Usage = """
        Usage: portwho [port] [options]

          port                             Show the endpoints on this local port (0-65535) in detail.
          -h, -?, /?, --help               Show this help.
          --version                        Show the version.
          -j, --json                       Write the endpoints as a JSON report.
          -d, --details                    Show one block of detail per endpoint.
          --tcp                            Show only TCP listeners.
          --udp                            Show only bound UDP endpoints.
          -4, --ipv4                       Show only IPv4 endpoints.
          -6, --ipv6                       Show only IPv6 endpoints.
          -p, --pid <id>                   Show only the endpoints of this process id.
          -s, --search <text>              Search process names, paths, signers and services.
          --no-signature, --no-signatures  Skip the signature check.
        """;

    /// <summary>
    /// Gets the version display value.
    /// </summary>
    internal static string Version
    {
        get
        {
            Assembly assembly = typeof(HelpText).Assembly;
            // Uses the informational version first, then the assembly version, and finally
            // "unknown", so a line is always printed.
            string version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? assembly.GetName().Version?.ToString()
                ?? "unknown";

            return $"portwho {version}";
        }
    }
}
