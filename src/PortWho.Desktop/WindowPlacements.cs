/*
 * Saves and restores the main window's restored bounds and maximised state through the Win32
 * window placement, which is in physical pixels, so a placement saved on one monitor's DPI comes
 * back the same on another, and Windows pulls a window that would land off every screen back
 * into view.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using PortWho.Desktop.Interop;
using PortWho.Desktop.Settings;

namespace PortWho.Desktop;

/// <summary>Moves a <see cref="WindowPlacement"/> into and out of a WPF window.</summary>
internal static class WindowPlacements
{
    private const uint ShowNormal = 1;
    private const uint ShowMinimized = 2;
    private const uint ShowMaximized = 3;
    /// <summary>WPF_RESTORETOMAXIMIZED: a minimised window that was maximised before.</summary>
    private const uint RestoreToMaximized = 2;

    /// <summary>
    /// The placement needs the window's handle, which exists from SourceInitialized on, before the
    /// window is first shown; so it is applied then, once.
    /// </summary>
    public static void RestoreWhenCreated(Window window, WindowPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(placement);

        void OnSourceInitialized(object? sender, EventArgs e)
        {
            window.SourceInitialized -= OnSourceInitialized;
            var native = NewPlacement();
            // Never minimised: a window that closed minimised opens normal or maximised.
            native.ShowCmd = placement.Maximized ? ShowMaximized : ShowNormal;
            native.NormalPosition = new NativeRect
            {
                Left = placement.Left,
                Top = placement.Top,
                Right = placement.Right,
                Bottom = placement.Bottom,
            };
            // A failure leaves the window where WPF put it, which is no reason to stop starting.
            NativeMethods.SetWindowPlacement(new WindowInteropHelper(window).Handle, ref native);
        }

        window.SourceInitialized += OnSourceInitialized;
    }

    /// <summary>
    /// The restored bounds even while the window is maximised or minimised, and whether it would
    /// come back maximised. Null when the window has no handle (it was never shown) or the call
    /// fails, so the caller keeps what it had.
    /// </summary>
    public static WindowPlacement? Read(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        nint handle = new WindowInteropHelper(window).Handle;
        var native = NewPlacement();
        if (handle == 0 || !NativeMethods.GetWindowPlacement(handle, ref native))
        {
            return null;
        }

        bool maximized = native.ShowCmd == ShowMaximized
            || (native.ShowCmd == ShowMinimized && (native.Flags & RestoreToMaximized) != 0);
        var bounds = native.NormalPosition;
        return new WindowPlacement(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom, maximized);
    }

    private static NativeWindowPlacement NewPlacement() =>
        new() { Length = (uint)Marshal.SizeOf<NativeWindowPlacement>() };
}
