/*
 * Base for view models. Set stores a new value and raises PropertyChanged, named after the calling
 * property, only when the value actually differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Lynx.Shared;

public abstract class Observable:INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected bool Set<T>(ref T field,T value,[CallerMemberName] string? name=null)
    {
        if(EqualityComparer<T>.Default.Equals(field,value))return false;
        field=value;Raise(name);return true;
    }
    public void Raise([CallerMemberName] string? name=null)=>PropertyChanged?.Invoke(this,new(name));
}
