/*
 * Keeps the filter fields as raw text next to their parsed values. Each setter stores the new
 * input, reparses number fields into a value and an error, then calls OnChanged. OnChanged
 * refreshes IsActive, HasCriteriaBesidesPort and the three clear commands, and raises Changed with
 * the kind of edit. ToFilter reads only the parsed values, so text that does not parse adds no
 * criterion. Clear writes the backing fields directly so that one Changed event covers the whole
 * reset, and ClearAllButPort builds on it. ParsePort and ParseProcessId are static and return a
 * value-or-error pair instead of throwing.
 */
using System.Globalization;
using PortWho.Core.Models;
using PortWho.Core.Services;
using PortWho.Presentation.Mvvm;

namespace PortWho.Presentation.ViewModels;

/// <summary>Presentation view model owning the filter modal's fields. It
/// translates user input into an <see cref="EndpointFilter"/> and validates the strict decimal
/// port fields — no exceptions escape validation, and an invalid field simply contributes
/// nothing to filtering while the apply affordance stays disabled with a message.</summary>
public sealed class FilterViewModel : ObservableObject
{
    /// <summary>
    /// _port and _portError are always derived from _portText by ParsePort. _port is non-null only
    /// for valid text, and _portError only for non-empty invalid text; the process-ID fields follow
    /// the same rule.
    /// </summary>
    private string _portText = string.Empty;
    private string? _portError;
    private int? _port;
    private string _processIdText = string.Empty;
    private string? _processIdError;
    private int? _processId;
    private string _searchText = string.Empty;
    private ProtocolChoice _protocol;
    private AddressFamilyChoice _addressFamily;

    public FilterViewModel()
    {
        // Each predicate is rechecked only after UpdateCommands notifies its command, so every
        // state change has to reach OnChanged or UpdateCommands.
        ClearCommand = new RelayCommand(Clear, () => IsActive);
        ClearSearchCommand = new RelayCommand(() => SearchText = string.Empty, () => SearchText.Length > 0);
        // Assigns through the PortText setter, so clearing the port reparses and raises Changed
        // with the Port kind like a typed edit.
        ClearPortCommand = new RelayCommand(() => PortText = string.Empty, () => PortText.Length > 0);
    }

    /// <summary>Raised when the criteria change by any means this view model itself performs
    /// — a field edit or <see cref="Clear"/> — so the owner can apply them immediately.</summary>
    public event EventHandler<FilterChangedEventArgs>? Changed;

    public RelayCommand ClearCommand { get; }
    public RelayCommand ClearSearchCommand { get; }
    public RelayCommand ClearPortCommand { get; }

    /// <summary>Raw port text as typed/pasted (decimal only, 0–65535; a single leading ':' is
    /// stripped). Empty means no port criterion.</summary>
    public string PortText
    {
        get => _portText;
        set
        {
            // Null is stored as empty. Unchanged text returns early, so setting the same text
            // again neither reparses nor raises Changed.
            if (!SetProperty(ref _portText, value ?? string.Empty))
            {
                return;
            }

            (_port, PortError) = ParsePort(_portText);
            // Parsing happens first so that Changed handlers read the updated Port and PortError.
            // For example ":8080" yields 8080 with no error, while "70000" yields null plus the
            // range message.
            OnChanged(FilterChangeKind.Port);
        }
    }

    public string? PortError
    {
        get => _portError;
        private set
        {
            // HasPortError is raised only when the message actually changes, for example moving
            // between valid and invalid text.
            if (SetProperty(ref _portError, value))
            {
                OnPropertyChanged(nameof(HasPortError));
            }
        }
    }

    public bool HasPortError => _portError is not null;

    /// <summary>Parsed port criterion, or <c>null</c> when the field is empty or invalid.</summary>
    public int? Port => _port;

    /// <summary>Raw process-ID text as typed (decimal only; empty means no criterion). It is a
    /// numeric-only PID criterion — it never matches the number shown in the Port column; that
    /// filtering stays with the Port field and the quick filter. Invalid text contributes
    /// nothing and is reported in <see cref="ProcessIdError"/>.</summary>
    public string ProcessIdText
    {
        get => _processIdText;
        set
        {
            if (!SetProperty(ref _processIdText, value ?? string.Empty))
            {
                return;
            }

            (_processId, ProcessIdError) = ParseProcessId(_processIdText);
            // Same order as the port setter: " 42 " yields 42, and "abc" yields null plus the
            // digits-only message, so the field adds no criterion.
            OnChanged(FilterChangeKind.ProcessId);
        }
    }

    public string? ProcessIdError
    {
        get => _processIdError;
        private set
        {
            if (SetProperty(ref _processIdError, value))
            {
                OnPropertyChanged(nameof(HasProcessIdError));
            }
        }
    }

    public bool HasProcessIdError => _processIdError is not null;

    /// <summary>Parsed process-ID criterion, or <c>null</c> when the field is empty or invalid.</summary>
    public int? ProcessId => _processId;

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Search text is not parsed here. Whitespace-only text still raises Changed, but
            // IsActive stays false and ToFilter passes null.
            if (SetProperty(ref _searchText, value ?? string.Empty))
            {
                OnChanged(FilterChangeKind.Search);
            }
        }
    }

    public ProtocolChoice Protocol
    {
        get => _protocol;
        set
        {
            if (SetProperty(ref _protocol, value))
            {
                // Both choice properties report the Choice kind, which IsTyping treats as a
                // committed action rather than typing.
                OnChanged(FilterChangeKind.Choice);
            }
        }
    }

    public AddressFamilyChoice AddressFamily
    {
        get => _addressFamily;
        set
        {
            if (SetProperty(ref _addressFamily, value))
            {
                OnChanged(FilterChangeKind.Choice);
            }
        }
    }

    /// <summary>True when any criterion is set (active-state button text).</summary>
    public bool IsActive =>
        _portText.Length > 0 || _processIdText.Length > 0 || !string.IsNullOrWhiteSpace(_searchText) ||
        _protocol != ProtocolChoice.Any ||
        _addressFamily != AddressFamilyChoice.Any;

    /// <summary>True when a criterion other than the port is set — the modal shows the port's
    /// inline correction notice only then, so an on-screen port correction never opens the
    /// modal (and a port-only criterion toggles straight back off).</summary>
    public bool HasCriteriaBesidesPort =>
        _processId is not null || !string.IsNullOrWhiteSpace(_searchText) || _protocol != ProtocolChoice.Any ||
        _addressFamily != AddressFamilyChoice.Any;

    /// <summary>Produces the endpoint filter, or one that matches everything when the fields
    /// are invalid or empty.</summary>
    public EndpointFilter ToFilter() => new(
        _port,
        _protocol switch
        {
            ProtocolChoice.Tcp => TransportProtocol.Tcp,
            ProtocolChoice.Udp => TransportProtocol.Udp,
            _ => null
        },
        _addressFamily switch
        {
            AddressFamilyChoice.IPv4 => System.Net.Sockets.AddressFamily.InterNetwork,
            AddressFamilyChoice.IPv6 => System.Net.Sockets.AddressFamily.InterNetworkV6,
            _ => null
        },
        _processId,
        string.IsNullOrWhiteSpace(_searchText) ? null : _searchText.Trim());

    /// <summary>Clears every criterion in one step (search, port, process ID, protocol, and
    /// address family), resets the modal, and — only if something was set — raises
    /// <see cref="Changed"/> so filtering reverts immediately.</summary>
    public void Clear()
    {
        // Captured before the reset, because IsActive is always false afterwards.
        bool wasActive = IsActive;

        // Backing fields are written directly rather than through the setters, which avoids a
        // reparse and a Changed event per field; notifications are raised by hand below.
        _portText = string.Empty;
        _processIdText = string.Empty;
        _searchText = string.Empty;
        _protocol = ProtocolChoice.Any;
        _addressFamily = AddressFamilyChoice.Any;
        _port = null;
        _processId = null;

        OnPropertyChanged(nameof(PortText));
        OnPropertyChanged(nameof(ProcessIdText));
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(Protocol));
        OnPropertyChanged(nameof(AddressFamily));

        // Errors go through the private setters so that HasPortError and HasProcessIdError also
        // notify.
        PortError = null;
        ProcessIdError = null;

        // OnChanged already refreshes the commands. When nothing was set, no Changed event is
        // raised and only the commands are refreshed.
        if (wasActive)
        {
            OnChanged(FilterChangeKind.Cleared);
        }
        else
        {
            UpdateCommands();
        }
    }

    /// <summary>Clears every criterion except the port — the quick port filter replaces those
    /// and only the modal may keep them. Goes through the normal
    /// <see cref="Clear"/>/<see cref="Changed"/> path so the fields refresh.</summary>
    public void ClearAllButPort()
    {
        // Saved before Clear wipes it. Reassigning then reparses and raises Changed with the Port
        // kind, so with other criteria set a listener sees Cleared followed by Port. When the
        // saved text is empty the setter sees no change and returns early.
        string retained = _portText;
        Clear();
        PortText = retained;
    }

    /// <summary>Strict port parsing shared with the quick filter: empty/whitespace means no
    /// criterion, one leading ':' is stripped, decimal 0–65535 only.</summary>
    internal static (int? Value, string? Error) ParsePort(string text)
    {
        // Trimming handles surrounding spaces, and NumberStyles.None then rejects signs, inner
        // spaces and separators. For example " :443 " becomes 443, while "::443" and "-1" fail.
        string value = text.Trim();
        if (value.Length == 0)
        {
            return (null, null);
        }

        if (value[0] == ':')
        {
            value = value[1..];
        }

        // The upper bound is needed because TryParse accepts values up to int.MaxValue. Digit
        // strings too large for int fail TryParse and get the same message.
        return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int port) && port is >= 0 and <= 65_535
            ? (port, null)
            : (null, "Enter a port number from 0 to 65535.");
    }

    /// <summary>Strict process-ID parsing for its dedicated field: empty/whitespace means no
    /// criterion; otherwise decimal digits only — no port-style ':' prefix, no symbols, no
    /// partial-substring semantics (an exact numeric match is applied by the engine).</summary>
    internal static (int? Value, string? Error) ParseProcessId(string text)
    {
        string value = text.Trim();
        if (value.Length == 0)
        {
            return (null, null);
        }

        // No range beyond int applies, so "0" is accepted and overflowing digit strings fail with
        // the message.
        return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int processId)
            ? (processId, null)
            : (null, "Enter a process ID (digits only).");
    }

    private void OnChanged(FilterChangeKind kind)
    {
        // Derived flags and commands are refreshed before the event, so Changed handlers see
        // consistent state.
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(HasCriteriaBesidesPort));
        UpdateCommands();
        Changed?.Invoke(this, new FilterChangedEventArgs(kind));
    }

    private void UpdateCommands()
    {
        ClearCommand.NotifyCanExecuteChanged();
        ClearSearchCommand.NotifyCanExecuteChanged();
        ClearPortCommand.NotifyCanExecuteChanged();
    }
}

/// <summary>Which kind of user input just changed the filter criteria. Text-field edits count
/// as typing (<see cref="FilterChangedEventArgs.IsTyping"/>); choice changes and clearing do not.</summary>
public enum FilterChangeKind
{
    /// <summary>The quick-filter search text changed.</summary>
    Search,

    /// <summary>The modal's exact port-number field was edited.</summary>
    Port,

    /// <summary>The modal's process-ID field was edited.</summary>
    ProcessId,

    /// <summary>A protocol or address-family choice changed (immediate commit).</summary>
    Choice,

    /// <summary>All criteria were cleared.</summary>
    Cleared
}

/// <summary>Event payload for <see cref="FilterViewModel.Changed"/>: the criteria changed.</summary>
public sealed class FilterChangedEventArgs(FilterChangeKind kind) : EventArgs
{
    /// <summary>
    /// Kind is fixed at construction, and IsTyping derives from it.
    /// </summary>
    public FilterChangeKind Kind { get; } = kind;

    /// <summary>True when the change came from text being typed rather than a committed
    /// action — the change pass still happens, but rate-limited progressively instead of
    /// live.</summary>
    public bool IsTyping => Kind is FilterChangeKind.Port or FilterChangeKind.ProcessId or FilterChangeKind.Search;
}
