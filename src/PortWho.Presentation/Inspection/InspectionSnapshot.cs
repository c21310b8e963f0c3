using PortWho.Core.Models;

namespace PortWho.Presentation.Inspection;

/// <summary>
/// Everything the inspector learned in one capture: the endpoints, the moment they were read and any
/// warnings. Handed to the UI from a background worker, which is why it is pure immutable data with no
/// live handles.
/// </summary>
public sealed record InspectionSnapshot(
    IReadOnlyList<InspectedEndpoint> Endpoints,
    DateTimeOffset CapturedAt,
    IReadOnlyList<string> Warnings
);
