/*
 * The change-notification base every view model derives from: SetProperty stores a new value and
 * raises PropertyChanged only when the value actually differs, and OnPropertyChanged lets derived
 * members that have no backing field announce themselves by name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PortWho.Presentation.Mvvm;

/// <summary>A minimal <see cref="INotifyPropertyChanged"/> implementation for the view models.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores <paramref name="value"/> and raises <see cref="PropertyChanged"/> for
    /// <paramref name="propertyName"/>. Returns false, and raises nothing, when the value equals the
    /// stored one, so callers can chain dependent notifications on a real change only.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // The default comparer compares records by value, so an equal replacement is no change.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>Announces that <paramref name="propertyName"/> may read differently now.</summary>
    protected void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
