/*
 * Holds ICommand helpers, a navigation service and page model records. Both commands raise
 * CanExecuteChanged through CommandManager.RequerySuggested, so WPF re-queries them. Every page
 * record carries the shared ShellViewModel.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Lynx.Launcher.Services;
using Lynx.Shared;

namespace Lynx.Launcher.ViewModels;

public sealed class Command(Action<object?> action,Func<bool>? enabled=null):ICommand
{
 /// <summary>
 /// A null predicate leaves the command always enabled.
 /// </summary>
 public bool CanExecute(object? parameter)=>enabled?.Invoke()??true;
 public void Execute(object? parameter)=>action(parameter);
 public event EventHandler? CanExecuteChanged { add => CommandManager.RequerySuggested+=value; remove => CommandManager.RequerySuggested-=value; }
}

public sealed class AsyncCommand(Func<object?,Task> action,Action<Exception> error,Func<bool>? enabled=null):ICommand
{
 bool running;
 public bool CanExecute(object? parameter)=>!running&&(enabled?.Invoke()??true);
 /// <summary>
 /// While the task is pending, the running flag makes CanExecute false and blocks re-entry.
 /// Exceptions go to the error callback instead of escaping this async void. The finally block
 /// clears the flag and asks WPF to re-query.
 /// </summary>
 public async void Execute(object? parameter)
 {
  if(!CanExecute(parameter))return;
  running=true;
  CommandManager.InvalidateRequerySuggested();
  try{await action(parameter);}catch(Exception ex){error(ex);}finally{running=false;CommandManager.InvalidateRequerySuggested();}
 }
 public event EventHandler? CanExecuteChanged { add => CommandManager.RequerySuggested+=value; remove => CommandManager.RequerySuggested-=value; }
}

public sealed class NavigationService:INavigationService
{
 public event Action<PageId>? Changed;
 /// <summary>
 /// With no subscribers, nothing happens.
 /// </summary>
 public void Navigate(PageId page)=>Changed?.Invoke(page);
}

public abstract record PageViewModel(ShellViewModel Shell);
public sealed record TerminalViewModel(ShellViewModel Shell):PageViewModel(Shell);
public sealed record AccountViewModel(ShellViewModel Shell):PageViewModel(Shell);
public sealed record CommunityViewModel(ShellViewModel Shell):PageViewModel(Shell);
