/*
 * Wraps an action and an optional predicate as a WPF ICommand, so a view can bind to a delegate
 * without a dedicated command class.
 */
using System;
using System.Windows.Input;

namespace Twitch_Switch.Commands
{
  /// <summary>
  /// A reusable ICommand implementation that delegates execution
  /// and can-execute logic to user-defined delegates.
  /// </summary>
  public class RelayCommand : ICommand
  {
    private readonly Action<object> _execute;
    private readonly Predicate<object> _canExecute;

    public RelayCommand(Action<object> execute, Predicate<object> canExecute)
    {
      _execute = execute ?? throw new ArgumentNullException(nameof(execute));
      // A null predicate makes CanExecute always true.
      _canExecute = canExecute;
    }

    public RelayCommand(Action<object> execute)
      : this(execute, null) { }

    /// <summary>
    /// Subscribers are forwarded to CommandManager.RequerySuggested, so WPF re-queries CanExecute
    /// on its own triggers; this class has no way to raise the event itself.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
      add => CommandManager.RequerySuggested += value;
      remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object parameter) =>
      _canExecute == null || _canExecute(parameter);

    public void Execute(object parameter) =>
      _execute(parameter);
  }
}
