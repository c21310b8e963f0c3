/*
 * Reports whether the current process token is in the Administrators role, computing the answer on
 * first use and caching it.
 */
using System.Security.Principal;
using PortWho.Presentation.Services;

namespace PortWho.Desktop.Services;

/// <summary>
/// Elevation, read exactly once. A process never gains or loses administrator
/// rights, so the answer is safe to memoise; re-reading the token on every
/// render would be wasted work.
/// </summary>
internal sealed class WindowsAppEnvironment : IAppEnvironment
{
    /// <summary>
    /// Lazy's default mode is thread-safe, so concurrent first reads still run ReadElevated only
    /// once.
    /// </summary>
    private readonly Lazy<bool> _elevated = new(ReadElevated);

    public bool IsElevated => _elevated.Value;

    private static bool ReadElevated()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // With UAC, a non-elevated administrator's filtered token is not in this role, so this
        // reflects actual elevation.
        return new WindowsPrincipal(identity)
            .IsInRole(WindowsBuiltInRole.Administrator);
    }
}
