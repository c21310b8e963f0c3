/*
 * Immutable records and enums describing an endpoint, its owning process and that process's
 * services and signature; InspectedEndpoint pairs a NetworkEndpoint with the ProcessInfo looked up
 * by its ProcessId.
 */
using System.Net;

namespace PortWho.Core.Models;

public enum TransportProtocol
{
    Tcp,
    Udp
}

public sealed record NetworkEndpoint(
    TransportProtocol Protocol,
    IPAddress LocalAddress,
    int LocalPort,
    int ProcessId);

public enum ProcessLookupStatus
{
    Resolved,
    AccessDenied,
    NotFound,
    System,
    Failed
}

public sealed record ServiceInfo(string Name, string DisplayName);

public enum SignatureStatus
{
    NotChecked,
    EmbeddedSigned,
    CatalogSigned,
    NotSigned,
    Invalid,
    Unavailable
}

public sealed record SignatureInfo(
    SignatureStatus Status,
    string? Signer,
    string? Organization,
    string? Issuer,
    string? Detail)
{
    /// <summary>
    /// Prefers Organization and falls back to Signer, so it is null only when both are null.
    /// </summary>
    public string? Publisher => Organization ?? Signer;

    /// <summary>
    /// One shared instance with every detail null; NotSigned below has the same shape.
    /// </summary>
    public static SignatureInfo NotChecked { get; } = new(
        SignatureStatus.NotChecked,
        null,
        null,
        null,
        null);

    public static SignatureInfo NotSigned { get; } = new(
        SignatureStatus.NotSigned,
        null,
        null,
        null,
        null);

    /// <summary>
    /// Only Detail is set, from the given text.
    /// </summary>
    public static SignatureInfo Unavailable(string detail) => new(
        SignatureStatus.Unavailable,
        null,
        null,
        null,
        detail);
}

public sealed record ProcessInfo(
    int ProcessId,
    ProcessLookupStatus Status,
    string? Name,
    string? ExecutablePath,
    IReadOnlyList<ServiceInfo> Services,
    SignatureInfo Signature,
    string? Detail)
{
    /// <summary>
    /// Fills in an empty service list and a NotChecked signature, so Services and Signature are
    /// never null on failure.
    /// </summary>
    public static ProcessInfo Failed(
        int processId,
        string detail) => new(
            processId,
            ProcessLookupStatus.Failed,
            null,
            null,
            [],
            SignatureInfo.NotChecked,
            detail);
}

public sealed record InspectedEndpoint(
    NetworkEndpoint Endpoint,
    ProcessInfo Process);
