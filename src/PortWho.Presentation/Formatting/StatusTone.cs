/*
 * Five display tones for statuses, Neutral being the zero default.
 */
namespace PortWho.Presentation.Formatting;

/// <summary>The tone a status is shown in.</summary>
public enum StatusTone
{
    Neutral = 0,
    Success = 1,
    Warning = 2,
    Danger = 3,
    Info = 4,
}
