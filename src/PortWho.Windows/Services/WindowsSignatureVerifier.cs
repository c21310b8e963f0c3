/*
 * Checks one executable's Authenticode signature on every call, after rejecting a null, empty or
 * blank path and an already cancelled token.
 */
using PortWho.Core.Models;
using PortWho.Core.Services;

namespace PortWho.Windows.Services;

/// <summary>
/// Verifies the Authenticode signature of a single executable.
/// </summary>
/// <remarks>
/// This verifies fresh on each call. Callers verifying one path repeatedly should cache the
/// result themselves.
/// </remarks>
public sealed class WindowsSignatureVerifier : ISignatureVerifier
{
    public SignatureInfo Verify(string executablePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        cancellationToken.ThrowIfCancellationRequested();

        // The token is checked only before this call; it is not passed on.
        return AuthenticodeInspector.InspectUncached(executablePath);
    }
}
