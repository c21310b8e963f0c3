/*
 * Turns inspected endpoints into a flat export shape and serializes it to JSON. Create projects
 * each InspectedEndpoint through EndpointReportEntry.From, which builds the nested process,
 * service and signature entries. It then stamps the schema version, the supplied time and the row
 * count. Protocol, address family and process status are written as strings produced by
 * ReportNames.
 */
using System.Text.Json;
using PortWho.Core.Models;

namespace PortWho.Core.Reporting;

/// <summary>Versioned JSON export envelope.</summary>
public sealed record EndpointReport(
    int SchemaVersion,
    DateTimeOffset GeneratedAt,
    int EndpointCount,
    IReadOnlyList<EndpointReportEntry> Endpoints)
{
    /// <summary>The JSON schema version produced by this application version.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>Creates a report from inspected endpoints.</summary>
    public static EndpointReport Create(IReadOnlyList<InspectedEndpoint> endpoints, DateTimeOffset generatedAt)
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        // Materialized into a list so EndpointCount always equals the number of serialized
        // entries. Empty input gives a count of 0 and an empty array.
        var entries = endpoints.Select(EndpointReportEntry.From).ToList();
        // The timestamp comes from the caller rather than the clock, so the same input and time
        // produce the same report.
        return new EndpointReport(CurrentSchemaVersion, generatedAt, entries.Count, entries);
    }

    /// <summary>Serializes this report with source-generated JSON metadata.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, EndpointReportJsonContext.Default.EndpointReport);
}

/// <summary>Export model for one endpoint.</summary>
public sealed record EndpointReportEntry(
    string Protocol,
    string AddressFamily,
    string LocalAddress,
    int LocalPort,
    int ProcessId,
    ProcessReportEntry Process)
{
    /// <summary>Projects an inspected endpoint into an export row.</summary>
    public static EndpointReportEntry From(InspectedEndpoint inspected)
    {
        ArgumentNullException.ThrowIfNull(inspected);
        var endpoint = inspected.Endpoint;
        // ProcessId comes from the endpoint itself, so it is present even when the nested process
        // entry describes a failed inspection. The address is written as its ToString text.
        return new EndpointReportEntry(
            ReportNames.Protocol(endpoint.Protocol),
            ReportNames.AddressFamily(endpoint.LocalAddress.AddressFamily),
            endpoint.LocalAddress.ToString(),
            endpoint.LocalPort,
            endpoint.ProcessId,
            ProcessReportEntry.From(inspected.Process));
    }
}

/// <summary>Export model for the owning process details.</summary>
public sealed record ProcessReportEntry(
    string Status,
    string Name,
    string? ExecutablePath,
    IReadOnlyList<ServiceReportEntry> Services,
    SignatureReportEntry Signature,
    string? Detail)
{
    /// <summary>Projects process information into an export detail.</summary>
    public static ProcessReportEntry From(ProcessInfo process)
    {
        ArgumentNullException.ThrowIfNull(process);
        // Services are projected into a new list of name and display-name pairs. Nullable values
        // such as ExecutablePath and Detail pass through unchanged.
        return new ProcessReportEntry(
            ReportNames.ProcessStatus(process.Status),
            process.Name,
            process.ExecutablePath,
            process.Services.Select(service => new ServiceReportEntry(service.Name, service.DisplayName)).ToList(),
            SignatureReportEntry.From(process.Signature),
            process.Detail);
    }
}
