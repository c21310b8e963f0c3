/*
 * What the save dialog is asked to show: its title, the suggested file name, and the one file type
 * offered, as a description and an extension with its dot (".json").
 */
namespace PortWho.Presentation.Services;

/// <summary>A request for a save destination, passed to <see cref="IFileSaveService.PickSavePath"/>.</summary>
public sealed record SaveFileRequest(string Title, string SuggestedFileName, string FilterDescription, string Extension);
