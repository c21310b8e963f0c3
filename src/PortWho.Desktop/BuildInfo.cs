/*
 * Reads the app's version from its own assembly once, for the error log.
 */
using System.Reflection;

namespace PortWho.Desktop;

/// <summary>The identity of the running build.</summary>
internal sealed class BuildInfo
{
    private BuildInfo(string version) => Version = version;

    /// <summary>Read once: the assembly can't change while the app runs.</summary>
    public static BuildInfo Current { get; } = new(ReadVersion());

    /// <summary>
    /// The informational version, which the SDK stamps with the project's version and, in a
    /// repository, the commit it was built from (for example "1.0.0+3f2a…").
    /// </summary>
    public string Version { get; }

    private static string ReadVersion() =>
        typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "unknown";
}
