/*
 * Writes each inspected endpoint as a header line with the protocol and address:port, followed by
 * indented lines for the process, path, services, signature and an optional note. All display
 * strings come from EndpointFormatting, and blocks are separated by a single blank line.
 */
using System.Globalization;
using PortWho.Core.Models;

namespace PortWho.Cli;

/// <summary>
/// Renders inspected endpoints as one block of detail per endpoint.
/// </summary>
internal static class DetailsRenderer
{
    /// <summary>
    /// Writes the blocks to the supplied writer.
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

        // The flag puts a blank line between blocks but none before the first or after the last;
        // an empty list writes nothing.
        bool first = true;
        foreach (InspectedEndpoint inspected in endpoints)
        {
            if (!first)
            {
                writer.WriteLine();
            }

            first = false;
            RenderBlock(inspected, writer);
        }
    }

    /// <summary>
    /// Writes one block of detail for an endpoint.
    /// </summary>
    /// <param name="inspected">
    /// The inspected endpoint.
    /// </param>
    /// <param name="writer">
    /// The writer to render onto.
    /// </param>
    private static void RenderBlock(InspectedEndpoint inspected, TextWriter writer)
    {
        NetworkEndpoint endpoint = inspected.Endpoint;
        ProcessInfo process = inspected.Process;

        writer.WriteLine($"{EndpointFormatting.Protocol(endpoint.Protocol)} {EndpointFormatting.AddressWithPort(endpoint)}");

        string processLabel = EndpointFormatting.ProcessLabel(process);
        // The PID comes from the endpoint rather than the process data, so it is printed even when
        // the lookup failed and the label shows only a status.
        writer.WriteLine($"  Process    {processLabel} (PID {endpoint.ProcessId.ToString(CultureInfo.InvariantCulture)})");
        writer.WriteLine($"  Path       {process.ExecutablePath ?? "(not available)"}");
        writer.WriteLine($"  Services   {EndpointFormatting.Services(process.Services, withDisplayNames: true)}");
        writer.WriteLine($"  Signature  {EndpointFormatting.SignatureDescription(process.Signature)}");

        // The note line appears only when the process data carries a detail.
        if (process.Detail is not null)
        {
            writer.WriteLine($"  Note       {process.Detail}");
        }
    }
}
