/*
 * Turns inspected endpoints into text in three ways. ToJson hands the list to EndpointReport.
 * ToCsv writes a header and one row per endpoint. ToSummary describes one endpoint over several
 * lines. Free text from a process and its signature first goes through Text, which guards formula
 * starts. AppendRow then applies CSV quoting, so a guard quote ends up inside any surrounding
 * quotes. The class keeps no state, so the calls need no order.
 */
using System.Text;
using PortWho.Core.Models;
using PortWho.Core.Reporting;
using PortWho.Presentation.Formatting;

namespace PortWho.Presentation.Export;

/// <summary>Produces the JSON report and a CSV of an endpoint list.</summary>
/// <remarks>
/// CSV cells that Excel would evaluate as a formula are prefixed with a quote, so a hostile
/// executable path cannot ride into a spreadsheet.
/// </remarks>
public static class EndpointExport
{
    /// <summary>The CSV header, one name per column.</summary>
    public static IReadOnlyList<string> CsvColumns { get; } =
    [
        "protocol", "addressFamily", "localAddress", "localPort", "processId",
        "processStatus", "processName", "executablePath", "services",
        "signatureStatus", "publisher", "signer", "organization", "issuer",
        "signatureDetail", "processDetail",
    ];

    /// <summary>Serialises the endpoints as a JSON report.</summary>
    public static string ToJson(IReadOnlyList<InspectedEndpoint> endpoints, DateTimeOffset generatedAt)
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        // Passes generatedAt through unchanged, and all JSON shaping happens in EndpointReport.
        return EndpointReport.Create(endpoints, generatedAt).ToJson();
    }

    /// <summary>Serialises one row per endpoint as conventional CSV.</summary>
    public static string ToCsv(IReadOnlyList<InspectedEndpoint> endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        // CRLF, the RFC 4180 row terminator that every spreadsheet reads back cleanly.
        var csv = new StringBuilder();
        AppendRow(csv, CsvColumns);

        foreach (var inspected in endpoints)
        {
            // Protocol, address, number and status cells come from the report entry and skip the
            // formula guard. Only raw process and signature text is wrapped in Text.
            var entry = EndpointReportEntry.From(inspected);
            var process = inspected.Process;
            var signature = process.Signature;

            // Cells must stay in CsvColumns order, one per name, or values shift under the wrong
            // header. The publisher cell is filled only for embedded or catalog signatures, so a
            // publisher on any other status is dropped. Services are joined with ';' before Text,
            // which lets Text guard each name: "svc;=x" becomes "svc;'=x".
            AppendRow(csv,
            [
                entry.Protocol,
                entry.AddressFamily,
                entry.LocalAddress,
                EndpointText.Number(entry.LocalPort),
                EndpointText.Number(entry.ProcessId),
                entry.Process.Status,
                Text(process.Name),
                Text(process.ExecutablePath),
                Text(string.Join(";", process.Services.Select(static service => service.Name))),
                entry.Process.Signature.Status,
                Text(signature.Status is SignatureStatus.EmbeddedSigned or SignatureStatus.CatalogSigned
                    ? signature.Publisher
                    : null),
                Text(signature.Signer),
                Text(signature.Organization),
                Text(signature.Issuer),
                Text(signature.Detail),
                Text(process.Detail),
            ]);
        }

        return csv.ToString();
    }

    /// <summary>Describes one row as plain text, for the clipboard summary.</summary>
    public static string ToSummary(InspectedEndpoint inspected)
    {
        ArgumentNullException.ThrowIfNull(inspected);

        var endpoint = inspected.Endpoint;
        var process = inspected.Process;
        // The display state is worked out from the process and its signature together.
        // DescribeSignature then pairs it with the raw signature fields.
        var state = EndpointText.SignatureState(process, process.Signature, false);

        var builder = new StringBuilder();
        builder.Append(EndpointText.Protocol(endpoint.Protocol)).Append(' ')
            .Append(EndpointText.AddressWithPort(endpoint)).Append(" (")
            .Append(EndpointText.AddressFamily(endpoint.LocalAddress)).Append(", ")
            .Append(EndpointText.SocketState(endpoint.Protocol).ToLowerInvariant()).AppendLine(")");

        builder.Append("Process    ").Append(EndpointText.ProcessName(process))
            .Append(" (PID ").Append(EndpointText.Number(endpoint.ProcessId)).Append(')');

        var status = EndpointText.ProcessStatusLabel(process.Status);
        // An empty label adds nothing, so the line ends at the PID without a dangling dash.
        if (status.Length > 0)
        {
            builder.Append(" - ").Append(status.ToLowerInvariant());
        }
        builder.AppendLine();

        builder.Append("Path       ").AppendLine(process.ExecutablePath ?? "(not available)");

        // Services are comma-separated here, unlike the ';' used in the CSV cell.
        builder.Append("Services   ").AppendLine(process.Services.Count == 0
            ? "none"
            : string.Join(", ", process.Services.Select(DescribeService)));

        builder.Append("Signature  ").AppendLine(DescribeSignature(state, process.Signature));

        // TrimEnd drops the newline left by the last AppendLine, so the text ends with the
        // signature line.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Adds the display name in parentheses only when it differs from the name, ignoring case.
    /// "svc" with "My Service" gives "svc (My Service)", while "svc" with "SVC" gives "svc".
    /// </summary>
    private static string DescribeService(ServiceInfo service) =>
        string.Equals(service.Name, service.DisplayName, StringComparison.OrdinalIgnoreCase)
            ? service.Name
            : service.Name + " (" + service.DisplayName + ")";

    private static string DescribeSignature(SignatureDisplayState state, SignatureInfo signature)
    {
        // Without a signer, the organization or a placeholder stands in. With a signer, the
        // organization is appended only when it is present and different, so Signer "A" with
        // Organization "B" gives "A (B)".
        var signer = signature.Signer is null
            ? (signature.Organization ?? "an unnamed publisher")
            : signature.Organization is null
                || string.Equals(signature.Organization, signature.Signer, StringComparison.OrdinalIgnoreCase)
                ? signature.Signer
                : signature.Signer + " (" + signature.Organization + ")";

        var issuer = signature.Issuer is null ? string.Empty : "; issuer " + signature.Issuer;

        // Pending and NotChecked share the default arm, so both read "not checked". Invalid and
        // Unavailable fall back to fixed text when Detail is null.
        return state switch
        {
            SignatureDisplayState.EmbeddedSigned => "signed by " + signer + issuer,
            SignatureDisplayState.CatalogSigned => "catalog-signed by " + signer + issuer,
            SignatureDisplayState.NotSigned => "not signed",
            SignatureDisplayState.Invalid => "INVALID: " + (signature.Detail ?? "verification failed"),
            SignatureDisplayState.Unavailable => "unavailable: " + (signature.Detail ?? "the file could not be read"),
            SignatureDisplayState.NotApplicable => "not applicable (kernel process)",
            _ => "not checked",
        };
    }

    /// <summary>
    /// A quote goes before a formula-start character that opens the value or comes right after a
    /// ';'. So "=1+2" becomes "'=1+2", while "a-b" is kept as it is because its '-' is mid-cell.
    /// </summary>
    private static string Text(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length + 2);
        var startOfCell = true;
        foreach (var character in value)
        {
            if (startOfCell && IsFormulaStart(character))
            {
                builder.Append('\'');
            }

            builder.Append(character);
            // Only a ';' separates services, so a later value starts a new cell.
            startOfCell = character == ';';
        }

        return builder.ToString();
    }

    /// <summary>
    /// Whether a character starts a formula that Excel, Sheets, and Calc evaluate - including the
    /// full-width forms an IME or East Asian input can produce.
    /// </summary>
    private static bool IsFormulaStart(char character) => character is
        '\t' or '\r' or '+' or '-' or '=' or '@' or
        '＋' or '－' or '＝' or '＠';

    /// <summary>
    /// Joins cells with commas and puts quotes around any cell holding a comma, quote, CR or LF,
    /// doubling its inner quotes. So say "x" is written as "say ""x""".
    /// </summary>
    private static void AppendRow(StringBuilder builder, IReadOnlyList<string> cells)
    {
        for (var index = 0; index < cells.Count; index++)
        {
            if (index > 0)
            {
                builder.Append(',');
            }

            var cell = cells[index];
            if (cell.AsSpan().IndexOfAny(",\"\r\n".AsSpan()) >= 0)
            {
                builder.Append('"').Append(cell.Replace("\"", "\"\"", StringComparison.Ordinal)).Append('"');
            }
            else
            {
                builder.Append(cell);
            }
        }

        builder.Append("\r\n");
    }
}
