using System.Net.Sockets;
using PortWho.Core.Models;

namespace PortWho.Core.Reporting;

/// <summary>
/// Provides canonical names for core enumerations used by listener reports.
/// </summary>
public static class ReportNames
{
    /// <summary>
    /// Returns the lowercase protocol name.
    /// </summary>
    public static string Protocol(TransportProtocol protocol) => protocol switch
    {
        TransportProtocol.Tcp => "tcp",
        TransportProtocol.Udp => "udp",
        _ => throw new ArgumentOutOfRangeException(nameof(protocol), protocol, null)
    };

    /// <summary>
    /// Returns the stable address-family string for an IP listener.
    /// </summary>
    public static string AddressFamily(AddressFamily family) => family switch
    {
        System.Net.Sockets.AddressFamily.InterNetwork => "ipv4",
        System.Net.Sockets.AddressFamily.InterNetworkV6 => "ipv6",
        _ => throw new ArgumentOutOfRangeException(nameof(family), family, null)
    };

    /// <summary>
    /// Returns the stable JSON name for process-lookup status.
    /// </summary>
    public static string ProcessStatus(ProcessLookupStatus status) => status switch
    {
        ProcessLookupStatus.Resolved => "resolved",
        ProcessLookupStatus.AccessDenied => "accessDenied",
        ProcessLookupStatus.NotFound => "notFound",
        ProcessLookupStatus.System => "system",
        ProcessLookupStatus.Failed => "failed",
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, null)
    };

    /// <summary>
    /// Returns the stable JSON name for signature status.
    /// </summary>
    public static string SignatureStatus(SignatureStatus status) => status switch
    {
        Models.SignatureStatus.NotChecked => "notChecked",
        Models.SignatureStatus.EmbeddedSigned => "signed",
        Models.SignatureStatus.CatalogSigned => "catalogSigned",
        Models.SignatureStatus.NotSigned => "unsigned",
        Models.SignatureStatus.Invalid => "invalid",
        Models.SignatureStatus.Unavailable => "unavailable",
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, null)
    };
}
