using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SequenceByRalleLix.Common;

/// <summary>Base for the models and rows the views bind to: raises PropertyChanged when a value really changes.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Assigns and notifies; returns false, raising nothing, when the value is unchanged.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
