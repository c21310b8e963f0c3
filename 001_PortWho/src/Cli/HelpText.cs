/*
 * Builds the "portwho" version line from the metadata of its own assembly.
 */
using System.Reflection;

namespace PortWho.Cli;

/// <summary>
/// The usage and version text shown by the command-line interface.
/// </summary>
internal static class HelpText
{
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
