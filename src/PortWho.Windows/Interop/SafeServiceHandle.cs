/*
 * A service control manager or service handle, closed through CloseServiceHandle when released.
 */
using System.Runtime.InteropServices;

namespace PortWho.Windows.Interop;

/// <summary>
/// An SC_HANDLE; zero is the invalid value OpenSCManager returns on failure.
/// </summary>
internal sealed class SafeServiceHandle : SafeHandle
{
    /// <summary>
    /// Used by the interop marshaller, which then sets the handle the call returned.
    /// </summary>
    public SafeServiceHandle()
        : base(IntPtr.Zero, ownsHandle: true)
    {
    }

    public override bool IsInvalid => handle == IntPtr.Zero;

    protected override bool ReleaseHandle() => Advapi32.CloseServiceHandle(handle);
}
