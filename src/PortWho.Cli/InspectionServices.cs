using PortWho.Core.Services;

namespace PortWho.Cli;

/// <summary>
/// The platform services that read the local endpoints.
/// </summary>
/// <param name="EndpointProvider">
/// The provider listing the local endpoints.
/// </param>
/// <param name="ProcessInspector">
/// The process inspector resolving endpoint owners.
/// </param>
internal sealed record class InspectionServices(
    INetworkEndpointProvider EndpointProvider,
    IProcessInspector ProcessInspector);
