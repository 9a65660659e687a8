using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrandInstaller.ViewModels;

/// <summary>
///     Base class for wizard ViewModels providing INotifyPropertyChanged support.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    ///     Sets the backing field and raises <see cref="PropertyChanged"/> when the value changed.
    /// </summary>
    /// <returns>True if the value changed, otherwise false.</returns>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values raise no PropertyChanged, so bindings only refresh on a real change.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    ///     Raises the <see cref="PropertyChanged"/> event.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // propertyName is filled by the compiler from the calling member when omitted.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
