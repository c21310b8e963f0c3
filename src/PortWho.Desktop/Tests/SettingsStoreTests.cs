/*
 * Checks SettingsStore's rules: a missing, corrupt or null file loads as the defaults, Sanitize
 * clamps out-of-range values and drops a degenerate placement, a saved record loads back equal, a
 * theme the file names by an unknown number reads as Auto, and a link in place of the settings
 * file or its folder makes Save refuse.
 */
using PortWho.Desktop.Settings;

namespace PortWho.Desktop.Tests;

public sealed class SettingsStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("portwho-settings-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// A null contents means no file at all; every case must hand back the shared default.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ \"theme\": ")]
    [InlineData("null")]
    public void Load_returns_the_defaults_for_a_missing_or_unreadable_file(string? contents)
    {
        var path = Path.Combine(_folder, "settings.json");
        if (contents is not null)
        {
            File.WriteAllText(path, contents);
        }

        Assert.Same(DesktopSettings.Default, new SettingsStore(path).Load());
    }

    [Fact]
    public void Sanitize_clamps_values_into_their_ranges()
    {
        var settings = DesktopSettings.Default with
        {
            Theme = (ThemePreference)7,
            AutoRefreshSeconds = 7200,
            DetailsPaneWidth = double.NaN,
        };

        var sanitized = SettingsStore.Sanitize(settings);

        Assert.Equal(ThemePreference.Auto, sanitized.Theme);
        Assert.Equal(3600, sanitized.AutoRefreshSeconds);
        Assert.Equal(DesktopSettings.DefaultDetailsPaneWidth, sanitized.DetailsPaneWidth);
        Assert.Equal(1, SettingsStore.Sanitize(settings with { AutoRefreshSeconds = 0 }).AutoRefreshSeconds);
        Assert.Equal(900, SettingsStore.Sanitize(settings with { DetailsPaneWidth = 1200 }).DetailsPaneWidth);
    }

    /// <summary>
    /// Width and Height come from the edges: 150 wide, 140 high, 30001 wide and an inverted
    /// rectangle are all dropped, while 200 by 150 is the smallest placement kept.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 150, 600, false)]
    [InlineData(0, 0, 800, 140, false)]
    [InlineData(0, 0, 30001, 600, false)]
    [InlineData(900, 0, 100, 600, false)]
    [InlineData(-300, 10, -100, 160, true)]
    public void Sanitize_keeps_only_a_placement_of_sensible_size(int left, int top, int right, int bottom, bool kept)
    {
        var placement = new WindowPlacement(left, top, right, bottom, Maximized: true);

        var sanitized = SettingsStore.Sanitize(DesktopSettings.Default with { Window = placement });

        Assert.Equal(kept ? placement : null, sanitized.Window);
    }

    [Fact]
    public void Save_then_Load_gives_back_the_same_settings()
    {
        var store = new SettingsStore(Path.Combine(_folder, "new", "settings.json"));
        var settings = new DesktopSettings
        {
            Theme = ThemePreference.Dark,
            AutoRefresh = true,
            AutoRefreshSeconds = 60,
            RestrictedNoticeDismissed = true,
            Window = new WindowPlacement(10, 20, 1210, 820, Maximized: true),
            DetailsPaneWidth = 420,
        };

        Assert.True(store.Save(settings));

        Assert.Equal(settings, store.Load());
        Assert.False(File.Exists(store.FilePath + ".tmp"));
    }

    /// <summary>
    /// A theme that a later version adds arrives as an unknown number; the rest of the file must
    /// still load, with the theme back at Auto.
    /// </summary>
    [Fact]
    public void Load_reads_an_unknown_theme_as_Auto_and_keeps_the_rest()
    {
        var path = Path.Combine(_folder, "settings.json");
        File.WriteAllText(path, """{ "version": 2, "theme": 7, "autoRefreshSeconds": 15, "futureMember": true }""");

        var loaded = new SettingsStore(path).Load();

        Assert.Equal((ThemePreference.Auto, 2, 15), (loaded.Theme, loaded.Version, loaded.AutoRefreshSeconds));
    }

    /// <summary>
    /// The link points at a real file or folder elsewhere; Save must refuse rather than write
    /// through it, and the file behind the link keeps its contents.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Save_refuses_a_link_in_place_of_the_file_or_its_folder(bool linkFolder)
    {
        var elsewhere = Directory.CreateDirectory(Path.Combine(_folder, "elsewhere")).FullName;
        var target = Path.Combine(elsewhere, "settings.json");
        File.WriteAllText(target, "kept");
        string path;
        if (linkFolder)
        {
            Directory.CreateSymbolicLink(Path.Combine(_folder, "linked"), elsewhere);
            path = Path.Combine(_folder, "linked", "settings.json");
        }
        else
        {
            path = Path.Combine(_folder, "settings.json");
            File.CreateSymbolicLink(path, target);
        }

        Assert.False(new SettingsStore(path).Save(DesktopSettings.Default));
        Assert.Equal("kept", File.ReadAllText(target));
    }
}
