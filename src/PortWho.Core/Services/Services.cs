/*
 * Contracts for the lookups: endpoints are listed asynchronously, while process inspection by id
 * and signature verification by executable path are synchronous calls that take a cancellation
 * token.
 */
using PortWho.Core.Models;

namespace PortWho.Core.Services;

public interface INetworkEndpointProvider
{
    Task<IReadOnlyList<NetworkEndpoint>> GetEndpointsAsync(
        CancellationToken cancellationToken = default);
}

public interface IProcessInspector
{
    ProcessInfo Inspect(
        int processId,
        CancellationToken cancellationToken = default);
}

public interface ISignatureVerifier
{
    SignatureInfo Verify(
        string executablePath,
        CancellationToken cancellationToken = default);
}
