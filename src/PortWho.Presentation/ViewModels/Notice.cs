/*
 * The one banner shown above the list: what it is about, its tone, its heading and text, and
 * whether the user may dismiss it. A record, so an identical recomputed notice is no change.
 */
using PortWho.Presentation.Formatting;

namespace PortWho.Presentation.ViewModels;

/// <summary>A banner above the endpoint list.</summary>
public sealed record Notice(NoticeKind Kind, StatusTone Tone, string Title, string Message, bool Dismissible)
{
    /// <summary>Whether the banner offers a Dismiss button.</summary>
    public bool CanDismiss => Dismissible;
}
