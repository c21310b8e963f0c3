/*
 * Turns a core signature result into a report row. The status becomes the fixed text from
 * ReportNames.SignatureStatus, while signer, organization, issuer and detail pass through
 * unchanged, nulls included.
 */
using PortWho.Core.Models;

namespace PortWho.Core.Reporting;

/// <summary>
/// Describes a signature as it is rendered in a listener report.
/// </summary>
/// <param name="Status">Stable status name.</param>
/// <param name="Signer">Certificate display name or subject name.</param>
/// <param name="Organization">Certificate organization, or fallback value.</param>
/// <param name="Issuer">Certificate issuer name.</param>
/// <param name="Detail">Optional human-readable explanation.</param>
public sealed record SignatureReportEntry(
    string Status,
    string? Signer,
    string? Organization,
    string? Issuer,
    string? Detail)
{
    /// <summary>
    /// Creates a report entry from a core signature result in its display order.
    /// </summary>
    public static SignatureReportEntry From(SignatureInfo signature)
    {
        // A null signature throws ArgumentNullException naming signature before any field is read.
        ArgumentNullException.ThrowIfNull(signature);

        // An unmapped status makes ReportNames throw ArgumentOutOfRangeException, so no entry is
        // built.
        return new(
            ReportNames.SignatureStatus(signature.Status),
            signature.Signer,
            signature.Organization,
            signature.Issuer,
            signature.Detail);
    }
}
