/*
 * Loads and saves display preferences as one JSON file. Load and Save both pass values through
 * Sanitize, so out-of-range values are corrected in both directions. Save writes a temp file next
 * to the target and moves it over the target. It first refuses if either path, or its directory,
 * is a reparse point.
 */
using System.IO;
using System.Security;
using System.Text.Json;

namespace PortWho.Desktop.Settings;

/// <summary>
/// The desktop shell's only persistence: one JSON record.
/// Reads never throw (a missing, corrupt or unreadable file is
/// <see cref="DesktopSettings.Default"/>). Writes are atomic and report
/// failure to the caller rather than throwing: a launch must not fail because
/// the settings file is read-only.
/// </summary>
public sealed class SettingsStore
{
    private readonly string _path;

    public SettingsStore(string path)
    {
        // A null or blank path fails at construction rather than on the first Load or Save.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <summary>The per-user settings file (<c>%LOCALAPPDATA%\PortWho\settings.json</c>).</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PortWho",
        "settings.json");

    public string FilePath => _path;

    public DesktopSettings Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                // A first run with no file yet gets the shared default instance.
                return DesktopSettings.Default;
            }

            // A file that contains only the JSON literal null deserialises to null, which is also
            // treated as the default.
            var loaded = JsonSerializer.Deserialize(
                File.ReadAllText(_path), SettingsJsonContext.Default.DesktopSettings);
            return loaded is null ? DesktopSettings.Default : Sanitize(loaded);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or JsonException
            or NotSupportedException or SecurityException)
        {
            // Only the listed IO, access, parse and security failures are absorbed; any other
            // exception still propagates.
            return DesktopSettings.Default;
        }
    }

    /// <summary>
    /// Persists atomically (write a sibling temp file, then replace). The
    /// value is sanitised first, so no caller can persist rejected values.
    /// Returns false on any I/O failure instead of throwing.
    /// </summary>
    public bool Save(DesktopSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        try
        {
            // CreateDirectory does nothing when the directory already exists. The null-forgiving
            // operator assumes the path has a directory component.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The temp file sits next to the target on the same volume, so the move below replaces
            // the target in one step.
            var temp = _path + ".tmp";
            // Both the target and the temp file are checked, since either one could be a link
            // redirecting the write.
            if (!IsSafeToWrite(_path) || !IsSafeToWrite(temp))
            {
                return false;
            }
            File.WriteAllText(
                temp, JsonSerializer.Serialize(
                    Sanitize(settings), SettingsJsonContext.Default.DesktopSettings));
            File.Move(temp, _path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or NotSupportedException or SecurityException)
        {
            // JsonException is not caught here because a sanitised record is expected to
            // serialise.
            return false;
        }
    }

    /// <summary>
    /// The store owns the settings path and must never follow its final
    /// component out of the profile. Reject a link, so the atomic replace
    /// below cannot retarget it.
    /// </summary>
    internal static bool IsSafeToWrite(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        try
        {
            var file = new FileInfo(filePath);
            // A file that exists and is a reparse point (a symlink or junction) is refused.
            if (file.Exists && file.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return false;
            }
            var directory = file.Directory;
            // A missing directory counts as writable, because it holds no link to follow; only an
            // existing directory that is a reparse point is refused.
            return directory is null || !directory.Exists
                || !directory.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or SecurityException or ArgumentException
            or NotSupportedException)
        {
            // Malformed paths also land here as ArgumentException or NotSupportedException, and
            // they count as unsafe rather than throwing.
            return false;
        }
    }

    internal static DesktopSettings Sanitize(DesktopSettings settings)
    {
        // Sanitising returns a corrected copy and never changes the input record.
        var window = settings.Window;
        if (window is not null)
        {
            // A degenerate persisted geometry must not yield a degenerate
            // native window (zero/negative bounds, absurd screens). Restore
            // then falls back to the default size.
            if (window.Width < 200 || window.Height < 150
                || window.Width > 30000 || window.Height > 30000)
            {
                // The whole placement is dropped rather than repaired. For example, Left 0 and
                // Right 150 give Width 150, which is below 200, so no bounds are kept.
                window = null;
            }
        }
        // Worked values: a theme stored as 7 becomes Auto; AutoRefreshSeconds 0 becomes 1 and 7200
        // becomes 3600; a pane width of 1200 becomes 900 and NaN becomes 360.
        return settings with
        {
            // A preference added by a future schema reads as the safe default.
            Theme = Enum.IsDefined(settings.Theme) ? settings.Theme : ThemePreference.Auto,
            AutoRefreshSeconds = Math.Clamp(settings.AutoRefreshSeconds, 1, 3600),
            DetailsPaneWidth = double.IsFinite(settings.DetailsPaneWidth)
                ? Math.Clamp(settings.DetailsPaneWidth, 280, 900)
                : DesktopSettings.DefaultDetailsPaneWidth,
            Window = window,
        };
    }
}
