/*
 * Base for view models: SetProperty assigns and raises PropertyChanged only when the value differs
 * under EqualityComparer<T>.Default. It returns whether it changed, so callers can notify
 * dependent properties, as VodItemViewModel does.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IptvWpf.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // CallerMemberName fills the name, so a call from a property setter needs no argument.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
