/*
 * Helpers for path segments ending in a dot or space: one detects them, the other makes Windows
 * take a path verbatim so such names survive.
 */
namespace PortWho.Presentation.Inspection;

/// <summary>
/// Short helpers for talking honestly about file paths.
/// </summary>
public static class FilePaths
{
    /// <summary>
    /// On Windows, a fully qualified path with the <c>\\?\</c> prefix, so the OS takes it verbatim instead
    /// of normalising it (which strips trailing dots and spaces from segment names). Relative and already
    /// prefixed paths, and every path on other platforms, are returned as they are.
    /// </summary>
    public static string ExactSpelling(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

#pragma warning disable CA1416 // The \\?\ prefix is Windows-only; other platforms get the path as-is
        // Already prefixed paths and \\.\ device paths are left alone, so a prefix is never
        // doubled. Non-fully-qualified paths such as "C:app.exe" or "app.exe" also pass through
        // unchanged.
        if (!OperatingSystem.IsWindows() || !Path.IsPathFullyQualified(path) ||
            path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            return path;
        }

        // A UNC path keeps its server and share after the UNC marker: \\srv\share\a.exe becomes
        // \\?\UNC\srv\share\a.exe, while C:\x\a.exe becomes \\?\C:\x\a.exe.
        return path.StartsWith(@"\\", StringComparison.Ordinal)
            ? @"\\?\UNC\" + path[2..]
            : @"\\?\" + path;
#pragma warning restore CA1416
    }

    /// <summary>
    /// True when any path segment other than "." or ".." ends in a dot or a space – the characters the
    /// Win32 layer silently removes during path normalisation, turning one file into another.
    /// </summary>
    public static bool HasTrailingDotOrSpace(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Both separators split the path, and the Length check skips empty segments from leading
        // \\ or doubled separators. For example, "C:\dir.\app.exe" yields "dir." and returns true,
        // while "..\app.exe" returns false.
        foreach (var segment in path.Split('\\', '/'))
        {
            if (segment.Length > 0 && (!segment.Equals(".", StringComparison.Ordinal) && !segment.Equals("..", StringComparison.Ordinal)) &&
                (segment[^1] == ' ' || segment[^1] == '.'))
            {
                return true;
            }
        }

        return false;
    }
}
