namespace PortWho.Core.Reporting;

/// <summary>
/// Describes a Windows service as it is rendered in a listener report.
/// </summary>
/// <param name="Name">Service control name, such as <c>WinMgmt</c>.</param>
/// <param name="DisplayName">Human-readable service name.</param>
public sealed record ServiceReportEntry(string Name, string DisplayName);
