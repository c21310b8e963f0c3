/*
 * Holds saved window bounds and derives their size from the edges.
 */
namespace PortWho.Desktop.Settings;

/// <summary>
/// Normal (restored) window bounds in physical pixels. One shape serves both
/// serialisation and a WPF rectangle: the store never pulls WPF types into
/// its model.
/// </summary>
public sealed record WindowPlacement(int Left, int Top, int Right, int Bottom, bool Maximized)
{
    /// <summary>
    /// Size is derived from the edges, for example Left 100 and Right 900 give Width 800. Inverted
    /// edges give a negative size, which Sanitize rejects.
    /// </summary>
    public int Width => Right - Left;
    public int Height => Bottom - Top;
}
