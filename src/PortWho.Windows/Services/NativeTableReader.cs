/*
 * Copies an IP Helper table out of native memory. The first query only asks for the size; the
 * buffer is then allocated, and grown again for as long as the table outgrows it between calls.
 */
using PortWho.Windows.Interop;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PortWho.Windows.Services;

/// <summary>
/// Reads a whole table through a size-then-fill query.
/// </summary>
internal static class NativeTableReader
{
    private const uint ErrorInsufficientBuffer = 122;

    /// <summary>
    /// Returns the table's bytes, or throws <see cref="Win32Exception"/> with the query's error
    /// when it fails for any reason other than a buffer too small.
    /// </summary>
    internal static byte[] Read(IpHelperTableQuery query)
    {
        uint size = 0;
        IntPtr buffer = IntPtr.Zero;
        try
        {
            // Without a buffer the query answers ERROR_INSUFFICIENT_BUFFER with the size it needs.
            uint error = query(IntPtr.Zero, ref size);
            while (error == ErrorInsufficientBuffer)
            {
                buffer = buffer == IntPtr.Zero
                    ? Marshal.AllocHGlobal(checked((nint)size))
                    : Marshal.ReAllocHGlobal(buffer, checked((nint)size));
                error = query(buffer, ref size);
            }

            if (error != 0)
            {
                throw new Win32Exception(checked((int)error));
            }

            var table = new byte[size];
            Marshal.Copy(buffer, table, 0, table.Length);
            return table;
        }
        finally
        {
            // Freed on every path, the exceptions above included.
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
