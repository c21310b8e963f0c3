/*
 * The tunable settings of the endpoint list: which auto-refresh intervals are offered and which is
 * selected by default, how many signature checks run at once, and how long a status message
 * stays. The defaults are what the app uses; tests pass their own.
 */
namespace PortWho.Presentation.ViewModels;

/// <summary>One auto-refresh interval and the label a list shows for it.</summary>
public sealed record AutoRefreshOption(TimeSpan Interval, string Label);

/// <summary>Settings for <see cref="MainViewModel"/>.</summary>
public sealed class MainViewModelOptions
{
    /// <summary>
    /// The offered intervals: 5, 15 and 60 seconds. A saved interval that matches none of them is
    /// mapped to the nearest (App.ClosestOption).
    /// </summary>
    public IReadOnlyList<AutoRefreshOption> AutoRefreshOptions { get; init; } =
    [
        new(TimeSpan.FromSeconds(5), "5 seconds"),
        new(TimeSpan.FromSeconds(15), "15 seconds"),
        new(TimeSpan.FromSeconds(60), "1 minute"),
    ];

    /// <summary>Index into <see cref="AutoRefreshOptions"/>; 0 matches the settings' default of 5 seconds.</summary>
    public int DefaultAutoRefreshOption { get; init; }

    /// <summary>
    /// How many files are verified at once. Each check mostly reads and hashes one file, so a few
    /// in parallel shorten a refresh without saturating the disk.
    /// </summary>
    public int SignatureParallelism { get; init; } = 4;

    /// <summary>How long a status-bar message stays before it clears itself.</summary>
    public TimeSpan MessageDuration { get; init; } = TimeSpan.FromSeconds(5);
}
