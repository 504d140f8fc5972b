/*
 * Base for view models: Set stores a property's new value and raises PropertyChanged under the
 * calling property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalraDex.Utils;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns whether the value changed; PropertyChanged is raised only then.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return early, so bindings get no event for an assignment that changes
        // nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        Raise(propertyName);
        return true;
    }

    protected void Raise(string? propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
