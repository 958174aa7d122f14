using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MelleVo.Core.ViewModels;

/// <summary>
/// Base of the view models: property change notification. Each change also asks bound
/// <see cref="RelayCommand"/>s to check CanExecute again.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        RelayCommand.Requery();
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
