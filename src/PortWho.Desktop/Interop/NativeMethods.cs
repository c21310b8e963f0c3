/*
 * Declares the Win32 calls the desktop app makes itself: the shell's item ID list functions that
 * open Explorer with a file selected, and the window placement pair that saves and restores the
 * main window's bounds.
 */
using System.Runtime.InteropServices;

namespace PortWho.Desktop.Interop;

/// <summary>P/Invoke declarations for shell32 and user32, generated at compile time.</summary>
internal static partial class NativeMethods
{
    /// <summary>Returns the item ID list of a path, or zero when the shell can't resolve it.</summary>
    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    internal static partial nint ILCreateFromPathW(string pszPath);

    /// <summary>
    /// With no children (cidl 0), the folder of <paramref name="pidlFolder"/> opens with that item
    /// selected. Returns an HRESULT.
    /// </summary>
    [LibraryImport("shell32.dll")]
    internal static partial int SHOpenFolderAndSelectItems(nint pidlFolder, uint cidl, nint apidl, uint dwFlags);

    [LibraryImport("shell32.dll")]
    internal static partial void ILFree(nint pidl);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetWindowPlacement(nint hWnd, ref NativeWindowPlacement lpwndpl);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool SetWindowPlacement(nint hWnd, ref NativeWindowPlacement lpwndpl);
}

/// <summary>
/// WINDOWPLACEMENT. Its normal position is in workspace coordinates and physical pixels, so a
/// placement read with GetWindowPlacement goes back unchanged through SetWindowPlacement.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeWindowPlacement
{
    /// <summary>Must be set to the structure's size before either call.</summary>
    public uint Length;
    public uint Flags;
    public uint ShowCmd;
    public NativePoint MinPosition;
    public NativePoint MaxPosition;
    public NativeRect NormalPosition;
}

/// <summary>POINT.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativePoint
{
    public int X;
    public int Y;
}

/// <summary>RECT.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}
