/*
 * Turns inspection data into the strings that the views print, with a short form and a long form
 * where they differ. SignatureLabel gives a compact signer indicator, and SignatureDescription
 * adds the issuer, the claimed signer and the failure detail. Services either lists bare names or
 * adds display names. Missing names and details become fixed placeholders, so every method returns
 * text for any input.
 */
using System.Globalization;
using PortWho.Core.Models;

namespace PortWho.Cli;

/// <summary>
/// Converts inspection data into display strings shared by the renderers.
/// </summary>
internal static class EndpointFormatting
{
    /// <summary>
    /// Gets the protocol display value.
    /// </summary>
    /// <param name="protocol">
    /// The transport protocol.
    /// </param>
    /// <returns>
    /// The protocol display value.
    /// </returns>
    internal static string Protocol(TransportProtocol protocol) =>
        protocol == TransportProtocol.Tcp ? "TCP" : "UDP";

    /// <summary>
    /// Gets the local address display value (no port).
    /// </summary>
    /// <param name="endpoint">
    /// The endpoint to format.
    /// </param>
    /// <returns>
    /// The address display value.
    /// </returns>
    internal static string Address(NetworkEndpoint endpoint) =>
        endpoint.LocalAddress.ToString();

    /// <summary>
    /// Gets the local address and port display value, with bracketed IPv6 addresses when needed.
    /// </summary>
    /// <param name="endpoint">
    /// The endpoint to format.
    /// </param>
    /// <returns>
    /// The address and port display value.
    /// </returns>
    internal static string AddressWithPort(NetworkEndpoint endpoint)
    {
        string address = endpoint.LocalAddress.ToString();
        string portText = endpoint.LocalPort.ToString(CultureInfo.InvariantCulture);

        return endpoint.LocalAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
            ? $"[{address}]:{portText}"
            : $"{address}:{portText}";
    }

    /// <summary>
    /// Gets the owning process display value, with a note when its details are unavailable.
    /// </summary>
    /// <param name="process">
    /// The owning process.
    /// </param>
    /// <returns>
    /// The process display value.
    /// </returns>
    internal static string ProcessLabel(ProcessInfo process)
    {
        // Resolved and System (the kernel's pseudo-processes) print the bare name, or "(unknown)"
        // when it is null. Any other status adds a suffix, so AccessDenied gives "svchost.exe
        // (access denied)" or just "(access denied)" without a name, NotFound gives "(exited)", and
        // any status not listed gets "(lookup failed)".
        return process.Status switch
        {
            ProcessLookupStatus.Resolved or ProcessLookupStatus.System => process.Name ?? "(unknown)",
            ProcessLookupStatus.AccessDenied => Suffix(process.Name, "(access denied)"),
            ProcessLookupStatus.NotFound => Suffix(process.Name, "(exited)"),
            _ => Suffix(process.Name, "(lookup failed)"),
        };
    }

    /// <summary>
    /// Gets the short signature indicator for the table.
    /// </summary>
    /// <param name="signature">
    /// The signature status.
    /// </param>
    /// <returns>
    /// The signature display value: the verified signer, <c>unsigned</c>, <c>INVALID</c> or
    /// <c>unavailable</c>, with <c>-</c> when the file has not been checked.
    /// </returns>
    internal static string SignatureLabel(SignatureInfo signature)
    {
        // A catalog signature from publisher P shows "P (catalog)", or "catalog-signed" without a
        // publisher. Any status not listed prints its enum name.
        return signature.Status switch
        {
            SignatureStatus.NotChecked => "-",
            SignatureStatus.EmbeddedSigned => signature.Publisher ?? "signed",
            SignatureStatus.CatalogSigned => signature.Publisher is null ? "catalog-signed" : $"{signature.Publisher} (catalog)",
            SignatureStatus.NotSigned => "unsigned",
            SignatureStatus.Invalid => "INVALID",
            SignatureStatus.Unavailable => "unavailable",
            _ => signature.Status.ToString(),
        };
    }

    /// <summary>
    /// Gets the detailed signature description for the details view.
    /// </summary>
    /// <param name="signature">
    /// The signature status.
    /// </param>
    /// <returns>
    /// The signature description, including the signer and the issuing certificate authority where
    /// they are known.
    /// </returns>
    internal static string SignatureDescription(SignatureInfo signature)
    {
        // The "; " prefix lives in this value, so an unknown issuer adds nothing and a known one
        // gives "signed by A; issuer B".
        string issuer = signature.Issuer is null ? string.Empty : $"; issuer {signature.Issuer}";

        // An invalid signature with signer S and no detail gives "INVALID (claims S): verification
        // failed"; without a signer the claims part is left out.
        return signature.Status switch
        {
            SignatureStatus.NotChecked => "not checked",
            SignatureStatus.EmbeddedSigned => $"signed by {SignerName(signature)}{issuer}",
            SignatureStatus.CatalogSigned => $"catalog-signed by {SignerName(signature)}{issuer}",
            SignatureStatus.NotSigned => "unsigned",
            SignatureStatus.Invalid => "INVALID"
                + (signature.Signer is null ? string.Empty : $" (claims {SignerName(signature)})")
                + $": {signature.Detail ?? "verification failed"}",
            SignatureStatus.Unavailable => $"unavailable: {signature.Detail ?? "the file could not be read"}",
            _ => signature.Status.ToString(),
        };
    }

    /// <summary>
    /// Gets the services display value.
    /// </summary>
    /// <param name="services">
    /// The services.
    /// </param>
    /// <param name="withDisplayNames">
    /// <see langword="true"/> to include the display names.
    /// </param>
    /// <returns>
    /// The services display value.
    /// </returns>
    internal static string Services(IReadOnlyList<ServiceInfo> services, bool withDisplayNames)
    {
        // An empty list gives "none" in the long form and "-" in the short one, never an empty
        // string.
        if (services.Count == 0)
        {
            return withDisplayNames ? "none" : "-";
        }

        // The display name is added in parentheses only when it differs ignoring case, so Dnscache
        // with "DNS Client" gives "Dnscache (DNS Client)". The list keeps its given order.
        return string.Join(", ", services.Select(service =>
            withDisplayNames && !string.Equals(service.Name, service.DisplayName, StringComparison.OrdinalIgnoreCase)
                ? $"{service.Name} ({service.DisplayName})"
                : service.Name));
    }

    /// <summary>
    /// Gets the name of the signer, falling back to the certificate organization when the signer
    /// certificate has no usable subject name of its own.
    /// </summary>
    /// <param name="signature">
    /// The signature status.
    /// </param>
    /// <returns>
    /// The display value.
    /// </returns>
    private static string SignerName(SignatureInfo signature)
    {
        // Without a signer, the organization stands alone, or the placeholder when that is missing
        // too.
        if (signature.Signer is null)
        {
            return signature.Organization ?? "an unnamed publisher";
        }

        // The organization is added only when it differs from the signer ignoring case, so signer
        // S with organization O gives "S (O)", and with organization "s" just "S".
        return signature.Organization is not null
            && !string.Equals(signature.Organization, signature.Signer, StringComparison.OrdinalIgnoreCase)
            ? $"{signature.Signer} ({signature.Organization})"
            : signature.Signer;
    }

    /// <summary>
    /// Gets a display value with a status suffix appended when a value is available.
    /// </summary>
    /// <param name="name">
    /// The name, when known; otherwise <see langword="null"/>.
    /// </param>
    /// <param name="suffix">
    /// The status suffix.
    /// </param>
    /// <returns>
    /// The display value with the suffix appended when <paramref name="name"/> is not
    /// <see langword="null"/>; otherwise just the suffix.
    /// </returns>
    private static string Suffix(string? name, string suffix) =>
        name is null ? suffix : $"{name} {suffix}";
}
