/*
 * Static mapping from core capture models to display strings, tones and states, with no shared
 * state. Signature display is a chain: SignatureState turns the process, the signature and the
 * pending flag into one display state. SignatureTone, SignatureVerdict, PublisherColumn and
 * SignatureExplanation all key off that state, so a row computes it once and passes it on. Any
 * lower-layer Detail text shown to the user goes through Clause or Sentence, so it reads with
 * exactly one closing period however it arrived.
 */
using System.Globalization;
using System.Net;
using PortWho.Core.Models;
using PortWho.Presentation.Inspection;

namespace PortWho.Presentation.Formatting;

/// <summary>
/// Turns PortWho's capture facts into display strings. Every wording PortWho invents for display lives
/// here, so the GUI, any future native UI and the tests agree on what a value means and so the copy can
/// change in one place.
/// </summary>
public static class EndpointText
{
    /// <summary>
    /// Used when an exited process carries no Detail; ExitedAdvice is appended to both exited
    /// wordings.
    /// </summary>
    private const string ExitedFallback = "The process that opened this socket has exited.";

    private const string ExitedAdvice =
        "If the endpoint is still listed after a refresh, the socket is still open: another process, "
            + "typically a child that inherited it, holds it. Otherwise the port has been closed.";

    /// <summary>
    /// System rows with this id get the kernel-owned-port explanation; other System rows fall back
    /// to their Detail.
    /// </summary>
    private const int WindowsKernelPseudoProcessId = 4;

    /// <summary>
    /// Every value other than Tcp, including undefined ones, reads as UDP; SocketState follows the
    /// same rule.
    /// </summary>
    public static string Protocol(TransportProtocol protocol) => protocol switch
    {
        TransportProtocol.Tcp => "TCP",
        _ => "UDP",
    };

    /// <summary>
    /// The SOCKET's address family, "IPv4" or "IPv6". A dual-mode listener (address <c>[::]</c>)
    /// therefore reads as IPv6, which is what it is.
    /// </summary>
    public static string AddressFamily(IPAddress address) =>
        address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "IPv6" : "IPv4";

    /// <summary><paramref name="value"/> in the invariant locale, so grouping never leaks into a port.</summary>
    public static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The local address and port exactly as an address bar would read them: "0.0.0.0:8080",
    /// "[::]:22" for IPv6. The copyable form – IP versions are mixed routinely during migrations,
    /// so the family has to travel with the address.
    /// </summary>
    public static string AddressWithPort(NetworkEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);

        var host = endpoint.LocalAddress.ToString();
        var port = Number(endpoint.LocalPort);
        // IPv6 hosts are bracketed so the port colon is unambiguous; a scoped address prints as
        // "[fe80::1%12]:80" because IPAddress.ToString includes the scope id.
        return endpoint.LocalAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{host}]:{port}" : $"{host}:{port}";
    }

    /// <summary>The socket state column: TCP endpoints are "Listening", UDP reports "Bound".</summary>
    public static string SocketState(TransportProtocol protocol) => protocol switch
    {
        TransportProtocol.Tcp => "Listening",
        _ => "Bound",
    };

    public static string ProcessName(ProcessInfo process)
    {
        ArgumentNullException.ThrowIfNull(process);
        // A known name always wins, even for an exited process; without one, the fallback depends
        // on status.
        return process.Name ?? (process.Status == ProcessLookupStatus.NotFound ? "Exited process" : "Unknown process");
    }

    public static string ProcessStatusLabel(ProcessLookupStatus status) => status switch
    {
        ProcessLookupStatus.Resolved => string.Empty,
        ProcessLookupStatus.AccessDenied => "Restricted",
        ProcessLookupStatus.NotFound => "Exited",
        ProcessLookupStatus.System => "System",
        ProcessLookupStatus.Failed => "Lookup failed",
        _ => status.ToString(),
    };

    /// <summary>
    /// A plain-language account of a row's process lookup; empty for an ordinary
    /// <see cref="ProcessLookupStatus.Resolved"/> row.
    /// </summary>
    public static string ProcessStatusExplanation(ProcessInfo process)
    {
        ArgumentNullException.ThrowIfNull(process);

        return process.Status switch
        {
            ProcessLookupStatus.Resolved when FilePaths.HasTrailingDotOrSpace(process.ExecutablePath) =>
                "The executable's path has a name that ends in a dot or a space. File Explorer and most "
                    + "other programs drop that character and would show a different file with almost the "
                    + "same name. PortWho reads and verifies the file exactly as the process uses it.",

            ProcessLookupStatus.Resolved => string.Empty,

            ProcessLookupStatus.AccessDenied =>
                "Windows does not let PortWho open this process: it is protected or runs under another "
                    + "account, such as SYSTEM or a service account. The name comes from the system process "
                    + "list. The executable path and signature cannot be read without administrator rights, "
                    + "and some protected processes hide them even from administrators.",

            ProcessLookupStatus.NotFound when process.ExecutablePath is not null =>
                $"{Sentence(process.Detail, ExitedFallback)} The name and executable are those of the "
                    + "program that opened the socket; the signature describes that file as it is now. "
                    + ExitedAdvice,

            ProcessLookupStatus.NotFound => $"{Sentence(process.Detail, ExitedFallback)} {ExitedAdvice}",

            ProcessLookupStatus.System when process.ProcessId == WindowsKernelPseudoProcessId =>
                "This port is owned by the Windows kernel rather than by a program. Kernel-mode components "
                    + "own ports such as HTTP.sys (web servers and services that use it, for example IIS or "
                    + "Windows Remote Management), the SMB file-sharing server (445) and NetBIOS (137-139). "
                    + "For HTTP.sys, 'netsh http show servicestate' lists the registered applications.",

            ProcessLookupStatus.System => process.Detail ?? "Kernel pseudo-process; it has no executable file.",

            ProcessLookupStatus.Failed =>
                $"PortWho could not read this process: {Clause(process.Detail, "the lookup failed for an unknown reason")}.",

            _ => process.Detail ?? string.Empty,
        };
    }

    /// <summary>
    /// What the signature column claims about a row. <see cref="SignatureDisplayState.Pending"/> wins while
    /// a capture is still in flight, so an old verdict is never presented as the answer for new data.
    /// </summary>
    public static SignatureDisplayState SignatureState(ProcessInfo process, SignatureInfo signature, bool pending)
    {
        ArgumentNullException.ThrowIfNull(process);
        ArgumentNullException.ThrowIfNull(signature);

        // Pending is checked before the signature status, so an existing verdict cannot show while
        // a capture is in flight.
        if (pending)
        {
            return SignatureDisplayState.Pending;
        }

        return signature.Status switch
        {
            SignatureStatus.EmbeddedSigned => SignatureDisplayState.EmbeddedSigned,
            SignatureStatus.CatalogSigned => SignatureDisplayState.CatalogSigned,
            SignatureStatus.NotSigned => SignatureDisplayState.NotSigned,
            SignatureStatus.Invalid => SignatureDisplayState.Invalid,
            SignatureStatus.Unavailable => SignatureDisplayState.Unavailable,
            _ when process.Status == ProcessLookupStatus.System => SignatureDisplayState.NotApplicable,
            _ => SignatureDisplayState.NotChecked,
        };
    }

    /// <summary>
    /// Unavailable, Not checked and Not applicable stay neutral, so they never read as a warning
    /// about the file.
    /// </summary>
    public static StatusTone SignatureTone(SignatureDisplayState state) => state switch
    {
        SignatureDisplayState.EmbeddedSigned or
        SignatureDisplayState.CatalogSigned => StatusTone.Success,

        SignatureDisplayState.NotSigned => StatusTone.Warning,
        SignatureDisplayState.Invalid => StatusTone.Danger,
        SignatureDisplayState.Pending => StatusTone.Info,
        _ => StatusTone.Neutral,
    };

    /// <summary>A short verdict word, for the row text and automation.</summary>
    public static string SignatureVerdict(SignatureDisplayState state) => state switch
    {
        SignatureDisplayState.Pending => "Checking…",
        SignatureDisplayState.EmbeddedSigned => "Signed",
        SignatureDisplayState.CatalogSigned => "Signed (catalog)",
        SignatureDisplayState.NotSigned => "Not signed",
        SignatureDisplayState.Invalid => "Invalid signature",
        SignatureDisplayState.Unavailable => "Unavailable",
        SignatureDisplayState.NotChecked => "Not checked",
        SignatureDisplayState.NotApplicable => "Not applicable",
        _ => state.ToString(),
    };

    /// <summary>What the row's publisher column shows: the publisher when there is one, else the verdict.</summary>
    public static string PublisherColumn(SignatureDisplayState state, SignatureInfo signature)
    {
        ArgumentNullException.ThrowIfNull(signature);

        // Only while Windows has actually vouched for the file does the column name it. A claimed-but-not-verified publisher is never served.
        return state is SignatureDisplayState.EmbeddedSigned or SignatureDisplayState.CatalogSigned
            ? signature.Publisher ?? "Signed, publisher unnamed"
            : SignatureVerdict(state);
    }

    public static string SignatureExplanation(SignatureDisplayState state, SignatureInfo signature, ProcessInfo process)
    {
        ArgumentNullException.ThrowIfNull(signature);
        ArgumentNullException.ThrowIfNull(process);

        return state switch
        {
            SignatureDisplayState.Pending =>
                "Verifying the Authenticode signature…",

            SignatureDisplayState.EmbeddedSigned =>
                "The file carries a valid Authenticode signature. Verified offline: "
                    + "certificate revocation was not checked.",

            SignatureDisplayState.CatalogSigned =>
                "The file has no signature of its own; Windows vouches for it through a signed security "
                    + "catalog. The signer shown is the catalog's signer. Verified offline: certificate "
                    + "revocation was not checked.",

            SignatureDisplayState.NotSigned =>
                "The file has no Authenticode signature and is not listed in a Windows security catalog. "
                    + "Unsigned does not mean malicious, but the publisher cannot be confirmed.",

            SignatureDisplayState.Invalid =>
                $"A signature is present but failed verification: "
                    + $"{Clause(signature.Detail, "the reason is unknown")}. "
                    + "Treat any publisher name it claims as unconfirmed.",

            SignatureDisplayState.Unavailable =>
                $"PortWho could not verify the file: {Clause(signature.Detail, "the reason is unknown")}. "
                    + "This says nothing about whether the file is signed.",

            SignatureDisplayState.NotChecked when process.ExecutablePath is not null =>
                "Not checked: verification was cancelled before it finished. Refresh to verify this file.",

            SignatureDisplayState.NotChecked when process.Status == ProcessLookupStatus.AccessDenied =>
                "Not checked: Windows hides the executable path of this process, so there is no file to verify.",

            SignatureDisplayState.NotChecked =>
                "Not checked: the executable path is unknown, so there is no file to verify.",

            SignatureDisplayState.NotApplicable =>
                "Not applicable: kernel processes have no executable file.",

            _ => string.Empty,
        };
    }

    /// <summary>
    /// The services column: the first service running in the owning process, plus how many more share it.
    /// Windows reports the process that owns a socket, never the service.
    /// </summary>
    public static string ServicesColumn(IReadOnlyList<ServiceInfo> services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The list order decides which name shows: services A, B and C yield "A +2".
        return services.Count switch
        {
            0 => string.Empty,
            1 => services[0].Name,
            _ => $"{services[0].Name} +{Number(services.Count - 1)}",
        };
    }

    /// <summary>
    /// The count is passed separately from the list; from 2 upward the wording adds that any of the
    /// services may own the port.
    /// </summary>
    public static string ServicesExplanation(int count) => count switch
    {
        0 => "No Windows service runs in this process.",
        1 => "This Windows service runs in the owning process.",
        _ => $"{Number(count)} Windows services share this process. Windows reports the process that "
            + "owns a socket, not the service, so any of them may be the one using this port.",
    };

    public static AddressScope DescribeAddress(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);

        // The wildcard addresses are checked first, so they are described as all interfaces and
        // never fall through to the later cases.
        if (address.Equals(IPAddress.Any))
        {
            return new AddressScope(
                "All IPv4 interfaces",
                "Accepts traffic on every IPv4 address of this computer. Other devices can reach it "
                    + "unless a firewall blocks them.");
        }

        if (address.Equals(IPAddress.IPv6Any))
        {
            return new AddressScope(
                "All IPv6 interfaces",
                "Accepts traffic on every IPv6 address of this computer (and, for dual-mode sockets, "
                    + "IPv4 too). Other devices can reach it unless a firewall blocks them.");
        }

        if (IPAddress.IsLoopback(address))
        {
            return new AddressScope("Loopback only", "Only programs running on this computer can reach it.");
        }

        // Only IPv6 link-local addresses get this description; an IPv4 169.254.x.x address reads
        // as "One specific address".
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && address.IsIPv6LinkLocal)
        {
            return new AddressScope(
                "Link-local address",
                "Reachable only from devices on the same network link.");
        }

        return new AddressScope(
            "One specific address",
            "Accepts traffic only on this address, through the network interface that owns it.");
    }

    /// <summary>
    /// The fallback replaces null, empty or whitespace-only detail. The text is trimmed, then
    /// trailing periods and spaces are removed: "  Failed . " becomes "Failed".
    /// </summary>
    private static string Clause(string? detail, string fallback) =>
        (string.IsNullOrWhiteSpace(detail) ? fallback : detail.Trim()).TrimEnd('.').TrimEnd();

    /// <summary>
    /// Appends exactly one period to the trimmed clause, so "Access denied." stays "Access denied."
    /// and does not double the period.
    /// </summary>
    private static string Sentence(string? detail, string fallback) => Clause(detail, fallback) + ".";
}
