using PortWho.Core.Models;

namespace PortWho.Windows.Services;

/// <param name="Status">How the lookup ended.</param>
/// <param name="Name">The process name, filled in as availability allows.</param>
/// <param name="ExecutablePath">The image path. Populated for running processes and for exited
/// processes whose image could still be read; <see langword="null"/> otherwise.</param>
/// <param name="Detail">Why <paramref name="Status"/> is what it is, for display.</param>
internal sealed record ProcessImage(
    ProcessLookupStatus Status,
    string? Name,
    string? ExecutablePath,
    string? Detail);
