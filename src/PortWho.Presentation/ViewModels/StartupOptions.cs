/*
 * Reads the desktop app's command line. The only option is a port, given as a bare argument and
 * parsed by the same strict rules as the filter's port field (FilterViewModel.ParsePort), so
 * "8080" and ":8080" both open the list on port 8080.
 */
namespace PortWho.Presentation.ViewModels;

/// <summary>What the app was started with: an optional port to show first.</summary>
public sealed record StartupOptions(int? Port)
{
    /// <summary>
    /// The first argument that parses as a port supplies it; without one there is no port.
    /// Arguments that do not parse are ignored, so a stray argument never blocks startup.
    /// </summary>
    public static StartupOptions Parse(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        foreach (string argument in args)
        {
            if (FilterViewModel.ParsePort(argument).Value is { } port)
            {
                return new StartupOptions(port);
            }
        }

        return new StartupOptions(Port: null);
    }
}
