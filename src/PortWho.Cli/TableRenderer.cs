/*
 * Writes the inspected endpoints as a table: a header line followed by one line per endpoint with
 * the protocol, address, port, PID, process, services and signature. Every cell is built first, so
 * each column can be padded to its widest cell, header included. Cells use the short forms from
 * EndpointFormatting.
 */
using System.Globalization;
using PortWho.Core.Models;

namespace PortWho.Cli;

/// <summary>
/// Renders inspected endpoints as the compact, column-based listing.
/// </summary>
internal static class TableRenderer
{
    /// <summary>
    /// The text between two columns.
    /// </summary>
    private const string Separator = "  ";

    /// <summary>
    /// The column headers, in the order the cells of each row are built.
    /// </summary>
    private static readonly string[] Headers = ["Proto", "Address", "Port", "PID", "Process", "Services", "Signature"];

    /// <summary>
    /// Writes the table to the supplied writer.
    /// </summary>
    /// <param name="endpoints">
    /// The endpoints to render.
    /// </param>
    /// <param name="writer">
    /// The writer to render onto.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="endpoints"/> or <paramref name="writer"/> is <see langword="null"/>.
    /// </exception>
    internal static void Render(IReadOnlyList<InspectedEndpoint> endpoints, TextWriter writer)
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        ArgumentNullException.ThrowIfNull(writer);

        List<string[]> rows = [Headers, .. endpoints.Select(Cells)];

        int[] widths = new int[Headers.Length];
        foreach (string[] row in rows)
        {
            for (int column = 0; column < row.Length; column++)
            {
                widths[column] = Math.Max(widths[column], row[column].Length);
            }
        }

        foreach (string[] row in rows)
        {
            // The last column is not padded, so no line ends in spaces.
            writer.WriteLine(string.Join(
                Separator,
                row.Select((cell, column) => column == row.Length - 1 ? cell : cell.PadRight(widths[column]))));
        }
    }

    /// <summary>
    /// Builds the cells of one endpoint's line.
    /// </summary>
    /// <param name="inspected">
    /// The inspected endpoint.
    /// </param>
    /// <returns>
    /// One cell per column, in the order of the headers.
    /// </returns>
    private static string[] Cells(InspectedEndpoint inspected)
    {
        NetworkEndpoint endpoint = inspected.Endpoint;
        ProcessInfo process = inspected.Process;

        // As in the details view, the PID comes from the endpoint, so it is shown even when the
        // process lookup failed.
        return
        [
            EndpointFormatting.Protocol(endpoint.Protocol),
            EndpointFormatting.Address(endpoint),
            endpoint.LocalPort.ToString(CultureInfo.InvariantCulture),
            endpoint.ProcessId.ToString(CultureInfo.InvariantCulture),
            EndpointFormatting.ProcessLabel(process),
            EndpointFormatting.Services(process.Services, withDisplayNames: false),
            EndpointFormatting.SignatureLabel(process.Signature),
        ];
    }
}
