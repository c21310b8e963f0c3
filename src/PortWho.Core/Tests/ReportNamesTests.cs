/*
 * Checks the fixed report text that ReportNames returns for each protocol, address family, process
 * lookup status and signature status. It also checks that each mapping throws
 * ArgumentOutOfRangeException, naming its parameter, for a value it does not map. Further tests
 * cover SignatureReportEntry.From, which translates the status and copies the text fields
 * unchanged, and ServiceReportEntry, which keeps its names exactly as given.
 */
using PortWho.Core.Models;
using PortWho.Core.Reporting;

namespace PortWho.Core.Tests;

public sealed class ReportNamesTests
{
    /// <summary>
    /// Each row pairs a member with the exact lowercase string expected in report text.
    /// </summary>
    [Theory]
    [InlineData(TransportProtocol.Tcp, "tcp")]
    [InlineData(TransportProtocol.Udp, "udp")]
    public void Protocol_returns_stable_lowercase_names(
        TransportProtocol protocol,
        string expected) => Assert.Equal(expected, ReportNames.Protocol(protocol));

    /// <summary>
    /// Casting 999 gives an enum value that matches no switch arm, so the discard arm must throw
    /// with the parameter name protocol.
    /// </summary>
    [Fact]
    public void Protocol_rejects_unknown_values() => Assert.Throws<ArgumentOutOfRangeException>(
        "protocol",
        static () => ReportNames.Protocol((TransportProtocol)999));

    /// <summary>
    /// Only InterNetwork and InterNetworkV6 are mapped; any other framework family reaches the
    /// throwing arm.
    /// </summary>
    [Theory]
    [InlineData(System.Net.Sockets.AddressFamily.InterNetwork, "ipv4")]
    [InlineData(System.Net.Sockets.AddressFamily.InterNetworkV6, "ipv6")]
    public void AddressFamily_returns_stable_enumeration_names(
        System.Net.Sockets.AddressFamily family,
        string expected) => Assert.Equal(expected, ReportNames.AddressFamily(family));

    [Fact]
    public void AddressFamily_rejects_unknown_values() => Assert.Throws<ArgumentOutOfRangeException>(
        "family",
        static () => ReportNames.AddressFamily((System.Net.Sockets.AddressFamily)999));

    /// <summary>
    /// These names are camelCase, for example AccessDenied becomes accessDenied, unlike the
    /// all-lowercase protocol names.
    /// </summary>
    [Theory]
    [InlineData(ProcessLookupStatus.Resolved, "resolved")]
    [InlineData(ProcessLookupStatus.AccessDenied, "accessDenied")]
    [InlineData(ProcessLookupStatus.NotFound, "notFound")]
    [InlineData(ProcessLookupStatus.System, "system")]
    [InlineData(ProcessLookupStatus.Failed, "failed")]
    public void ProcessStatus_returns_stable_json_names(
        ProcessLookupStatus status,
        string expected) => Assert.Equal(expected, ReportNames.ProcessStatus(status));

    [Fact]
    public void ProcessStatus_rejects_unknown_values()
    {
        var exception = Assert.Throws<ArgumentOutOfRangeException>(
            "status",
            static () => ReportNames.ProcessStatus((ProcessLookupStatus)999));

        // ActualValue must hold the rejected value typed as ProcessLookupStatus rather than a
        // boxed int, because the switch passes the enum itself to the exception.
        Assert.Equal((ProcessLookupStatus)999, Assert.IsType<ProcessLookupStatus>(exception.ActualValue));
    }

    /// <summary>
    /// Two strings differ from their member names, EmbeddedSigned to signed and NotSigned to
    /// unsigned, so these rows catch any change to that mapping.
    /// </summary>
    [Theory]
    [InlineData(SignatureStatus.NotChecked, "notChecked")]
    [InlineData(SignatureStatus.EmbeddedSigned, "signed")]
    [InlineData(SignatureStatus.CatalogSigned, "catalogSigned")]
    [InlineData(SignatureStatus.NotSigned, "unsigned")]
    [InlineData(SignatureStatus.Invalid, "invalid")]
    [InlineData(SignatureStatus.Unavailable, "unavailable")]
    public void SignatureStatus_returns_stable_json_names(
        SignatureStatus status,
        string expected) => Assert.Equal(expected, ReportNames.SignatureStatus(status));

    [Fact]
    public void SignatureStatus_rejects_unknown_values()
    {
        var exception = Assert.Throws<ArgumentOutOfRangeException>(
            "status",
            static () => ReportNames.SignatureStatus((SignatureStatus)999));

        // As with process status, the exception carries the rejected enum value.
        Assert.Equal((SignatureStatus)999, Assert.IsType<SignatureStatus>(exception.ActualValue));
    }

    [Fact]
    public void SignatureReportEntry_maps_a_signature_without_renaming_signer_issuer_or_detail()
    {
        var entry = SignatureReportEntry.From(new(
            SignatureStatus.EmbeddedSigned,
            "Example Signer",
            "Example Organization",
            "Example Issuer",
            null));

        // The status goes through ReportNames.SignatureStatus, so EmbeddedSigned appears as
        // signed.
        Assert.Equal("signed", entry.Status);
        Assert.Equal("Example Signer", entry.Signer);
        Assert.Equal("Example Organization", entry.Organization);
        Assert.Equal("Example Issuer", entry.Issuer);
        // A null detail stays null and is not replaced by any fallback text.
        Assert.Null(entry.Detail);
    }

    /// <summary>
    /// The null-forgiving operator lets null reach the ThrowIfNull guard despite the non-nullable
    /// parameter.
    /// </summary>
    [Fact]
    public void SignatureReportEntry_rejects_missing_signature() => Assert.Throws<ArgumentNullException>(
        "signature",
        static () => SignatureReportEntry.From(null!));

    [Fact]
    public void ServiceReportEntry_uses_explicit_names_and_preserves_windows_name_casing()
    {
        var entry = new ServiceReportEntry("WinMgmt", "Windows Management Instrumentation");

        Assert.Equal("WinMgmt", entry.Name);
        Assert.Equal("Windows Management Instrumentation", entry.DisplayName);
        // The expected text follows the ToString format C# records produce, so adding or renaming
        // a positional property changes it.
        Assert.Equal(
            "ServiceReportEntry { Name = WinMgmt, DisplayName = Windows Management Instrumentation }",
            entry.ToString());
    }
}
