/*
 * Shared vocabulary for the endpoint list: the host actions rows call back into, the sortable
 * columns, the list's display states and the notice kinds.
 */
namespace PortWho.Presentation.ViewModels;

/// <summary>Host actions a view model cannot perform on its own.</summary>
internal interface IEndpointActions
{
    /// <summary>
    /// Unlike the row-based copies, takes a description alongside the raw text.
    /// </summary>
    void Copy(string description, string text);

    void CopySummary(EndpointRowViewModel row);

    void CopyJson(EndpointRowViewModel row);

    Task ShowInFolderAsync(string path);
}

/// <summary>Which column a row sorts by.</summary>
public enum EndpointColumn
{
    Protocol,
    AddressFamily,
    LocalAddress,
    Port,
    ProcessId,
    Process,
    Services,
    Publisher,
    Path,
}

/// <summary>What the endpoint list currently shows.</summary>
public enum ListState
{
    /// <summary>
    /// Loading is the zero value, so a default ListState reads as loading.
    /// </summary>
    Loading,
    Ready,
    NoEndpoints,
    NoMatches,
    PortFree,
    Failed,
    Cancelled,
}

/// <summary>The kind of notice shown above the list.</summary>
public enum NoticeKind
{
    RefreshFailed,
    InspectionWarning,
    RestrictedProcesses,
}
