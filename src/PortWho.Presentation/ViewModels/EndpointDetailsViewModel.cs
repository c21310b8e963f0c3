/*
 * The details pane of the selected row. It shows the row itself plus the explanations EndpointText
 * offers for it: the process lookup, the signature, the services and the bound address. Only the
 * signature side of a row ever changes, so the view model listens to the row and re-announces
 * SignatureExplanation whenever the row's signature state does; Dispose stops listening. Every
 * command hands its work to the host's IEndpointActions, which owns the clipboard and the shell.
 */
using System.ComponentModel;
using PortWho.Presentation.Formatting;
using PortWho.Presentation.Mvvm;

namespace PortWho.Presentation.ViewModels;

/// <summary>What the details pane shows for one row, and its copy and show-in-folder commands.</summary>
public sealed class EndpointDetailsViewModel : ObservableObject, IDisposable
{
    private readonly IEndpointActions _actions;

    internal EndpointDetailsViewModel(EndpointRowViewModel row, IEndpointActions actions)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(actions);

        Row = row;
        _actions = actions;

        // The process capture and the endpoint are fixed for the row's life, so these are
        // computed once.
        ProcessStatusExplanation = EndpointText.ProcessStatusExplanation(row.Process);
        ServicesExplanation = EndpointText.ServicesExplanation(row.Process.Services.Count);
        AddressScope = EndpointText.DescribeAddress(row.Endpoint.LocalAddress);

        CopyAddressCommand = new RelayCommand(() => _actions.Copy("address", Row.AddressWithPortText));
        // The path commands exist only for rows with a path; a row's path never changes, so their
        // predicates never need re-notifying.
        CopyPathCommand = new RelayCommand(() => _actions.Copy("path", Row.ExecutablePath!), () => Row.ExecutablePath is not null);
        CopySummaryCommand = new RelayCommand(() => _actions.CopySummary(Row));
        CopyJsonCommand = new RelayCommand(() => _actions.CopyJson(Row));
        ShowInFolderCommand = new AsyncRelayCommand(() => _actions.ShowInFolderAsync(Row.ExecutablePath!), () => Row.ExecutablePath is not null);

        Row.PropertyChanged += OnRowPropertyChanged;
    }

    /// <summary>The selected row, for its cell texts.</summary>
    public EndpointRowViewModel Row { get; }

    /// <summary>Why the process reads as it does; empty for an ordinary resolved process.</summary>
    public string ProcessStatusExplanation { get; }

    /// <summary>What the current signature verdict means, kept current while the row is re-verified.</summary>
    public string SignatureExplanation => EndpointText.SignatureExplanation(Row.SignatureState, Row.Signature, Row.Process);

    /// <summary>What the services running in the owning process say about this port.</summary>
    public string ServicesExplanation { get; }

    /// <summary>Who can reach the bound address.</summary>
    public AddressScope AddressScope { get; }

    /// <summary>Copies the address with its port, as "127.0.0.1:8080" or "[::1]:8080".</summary>
    public RelayCommand CopyAddressCommand { get; }
    /// <summary>Copies the executable path.</summary>
    public RelayCommand CopyPathCommand { get; }
    /// <summary>Copies the plain-text summary of the endpoint.</summary>
    public RelayCommand CopySummaryCommand { get; }
    /// <summary>Copies the endpoint as a JSON report.</summary>
    public RelayCommand CopyJsonCommand { get; }
    /// <summary>Opens the executable's folder with the file selected.</summary>
    public AsyncRelayCommand ShowInFolderCommand { get; }

    /// <summary>Stops listening to the row, which may outlive the selection.</summary>
    public void Dispose() => Row.PropertyChanged -= OnRowPropertyChanged;

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The row raises SignatureState whenever its signature or pending flag changes, which are
        // the only inputs of the explanation that can change.
        if (e.PropertyName == nameof(EndpointRowViewModel.SignatureState))
        {
            OnPropertyChanged(nameof(SignatureExplanation));
        }
    }
}
