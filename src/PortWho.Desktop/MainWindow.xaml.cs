/*
 * The main window's code-behind: the few things bindings can't do. It fills the choice lists,
 * starts the view model once the window is loaded, tells it when the window is minimised or
 * restored, turns a column header click into SortCommand and shows the view model's sort on the
 * headers, hands the theme choice to the ThemeService, and reports the details pane's width for
 * App to save.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PortWho.Desktop.Settings;
using PortWho.Presentation.ViewModels;

namespace PortWho.Desktop;

/// <summary>The app's one window, bound to a <see cref="MainViewModel"/>.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly ThemeService _theme;
    private readonly StartupOptions _startup;

    public MainWindow(MainViewModel viewModel, ThemeService theme, StartupOptions startup, double detailsPaneWidth)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(startup);
        _viewModel = viewModel;
        _theme = theme;
        _startup = startup;

        InitializeComponent();
        DetailsColumn.Width = new GridLength(detailsPaneWidth);

        // The lists are filled before the DataContext is set, so the bound selections find their
        // items when the bindings first read them.
        ProtocolBox.ItemsSource = Enum.GetValues<ProtocolChoice>();
        FamilyBox.ItemsSource = Enum.GetValues<AddressFamilyChoice>();
        ThemeBox.ItemsSource = Enum.GetValues<ThemePreference>();
        ThemeBox.SelectedItem = theme.Preference;
        DataContext = viewModel;

        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Loaded += OnLoaded;
        StateChanged += (_, _) => _viewModel.SetViewVisible(WindowState != WindowState.Minimized);
        ShowSortOnHeaders();
    }

    /// <summary>The details pane's current width, which App saves when the window closes.</summary>
    public double DetailsPaneWidth => DetailsColumn.ActualWidth;

    /// <summary>
    /// Async void, so a failure reaches the dispatcher and App's error handler; the scan's own
    /// failures are the view model's to show.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoaded;
        await _viewModel.InitializeAsync(_startup);
    }

    private void OnThemeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ThemeBox.SelectedItem is ThemePreference preference)
        {
            _theme.SetPreference(preference);
        }
    }

    /// <summary>
    /// The grid's own sort is cancelled: each column's SortMemberPath names its EndpointColumn,
    /// and the view model sorts, so the order is the same one the exports use.
    /// </summary>
    private void OnSorting(object sender, DataGridSortingEventArgs e)
    {
        e.Handled = true;
        if (Enum.TryParse(e.Column.SortMemberPath, out EndpointColumn column))
        {
            _viewModel.SortCommand.Execute(column);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new Rows list makes the grid clear every column's sort direction as its binding
        // updates, so the arrows are put back afterwards, once the bindings have run.
        if (e.PropertyName is nameof(MainViewModel.Rows) or nameof(MainViewModel.SortColumn)
            or nameof(MainViewModel.SortDescending))
        {
            Dispatcher.InvokeAsync(ShowSortOnHeaders, DispatcherPriority.Loaded);
        }
    }

    private void ShowSortOnHeaders()
    {
        string sorted = _viewModel.SortColumn.ToString();
        foreach (var column in EndpointGrid.Columns)
        {
            column.SortDirection = column.SortMemberPath != sorted ? null
                : _viewModel.SortDescending ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
        }
    }
}
