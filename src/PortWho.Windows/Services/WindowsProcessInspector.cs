/*
 * Gathers three lookups into one ProcessInfo per process ID: the image resolver for status, name
 * and path, the service map for hosted services, and the Authenticode inspector for the signature.
 * The resolver's clock stamps are taken when this instance is built. Its results therefore judge
 * process times against a port list read after construction. If the service map fails to load,
 * _serviceLookupError records the message and an empty map is used instead.
 */
using PortWho.Core.Models;
using PortWho.Core.Services;
using System.ComponentModel;

namespace PortWho.Windows.Services;

/// <summary>
/// Resolves a process ID to its executable image, service association, and signature state.
/// </summary>
public sealed class WindowsProcessInspector : IProcessInspector
{
    private readonly AuthenticodeInspector? _signatures;
    private readonly Prefetched<ServiceProcessMap> _services;
    private readonly ProcessImageResolver _images;

    private string? _serviceLookupError;

    public WindowsProcessInspector(bool checkSignatures = true)
        : this(checkSignatures, ServiceProcessMap.Load, ProcessImageResolver.LoadProcessNames)
    {
    }

    internal WindowsProcessInspector(
        bool checkSignatures,
        Func<ServiceProcessMap> loadServices,
        Func<Dictionary<int, string>> loadProcessNames)
    {
        // With checking off, every result carries SignatureInfo.NotChecked.
        _signatures = checkSignatures ? new AuthenticodeInspector() : null;
        // The load goes through LoadServices so that its documented failures are caught there.
        _services = new Prefetched<ServiceProcessMap>(() => LoadServices(loadServices));
        _images = new ProcessImageResolver(loadProcessNames, TimeProvider.System);
    }

    /// <summary>
    /// Why service names could not be read, if they could not. <see langword="null"/> when
    /// service enumeration succeeded or was never attempted.
    /// </summary>
    public string? ServiceLookupError => _serviceLookupError;

    public ProcessInfo Inspect(int processId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The first Resolve call fixes the time by which the port list had been read.
        ProcessImage image = _images.Resolve(processId);

        // System pseudo-processes skip the service lookup.
        IReadOnlyList<ServiceInfo> services = image.Status == ProcessLookupStatus.System
            ? Array.Empty<ServiceInfo>()
            : _services.Value.GetServices(processId);

        // A signature is checked only when a path is known, which includes exited processes whose
        // image could still be read.
        SignatureInfo signature = image.ExecutablePath is { } path && _signatures is not null
            ? _signatures.Inspect(path, cancellationToken)
            : SignatureInfo.NotChecked;

        return new ProcessInfo(
            processId,
            image.Status,
            image.Name,
            image.ExecutablePath,
            services,
            signature,
            image.Detail);
    }

    private ServiceProcessMap LoadServices(Func<ServiceProcessMap> load)
    {
        try
        {
            return load();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Every process then shows no services instead of the inspection failing.
            _serviceLookupError = ex.Message;
            return ServiceProcessMap.Empty;
        }
    }
}
