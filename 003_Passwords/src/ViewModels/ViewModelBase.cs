using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Passwords.ViewModels
{
  /// <summary>
  /// Provides the base class for all view models.
  /// </summary>
  public class ViewModelBase : INotifyPropertyChanged
  {
    /// <summary>
    /// Registers a command binding for the main window.
    /// </summary>
    /// <param name="command">The command to bind.</param>
    /// <param name="executed">Handler for its executed event.</param>
    protected void BindCommand(ICommand command, ExecutedRoutedEventHandler executed, CanExecuteRoutedEventHandler canExecute = null)
    {
      // The three-argument constructor is used only when a canExecute handler is given.
      CommandBinding binding = canExecute != null ? new CommandBinding(command, executed, canExecute) : new CommandBinding(command, executed);
      Window window = Application.Current.MainWindow;
      window.CommandBindings.Add(binding);
      // Every binding is recorded so that UnbindCommands can remove it later. MainWindow must
      // exist when this is called.
      bindings.Add(binding);
    }

    /// <summary>
    /// Registers the specified command binding for the main window.
    /// </summary>
    /// <param name="binding">The binding to register.</param>
    protected void BindCommand(CommandBinding binding)
    {
      Window window = Application.Current.MainWindow;
      window.CommandBindings.Add(binding);
      bindings.Add(binding);
    }

    /// <summary>
    /// Unregisters all command bindings registered so far for the main window.
    /// </summary> 
    protected void UnbindCommands()
    {
      // The null-conditional operator lets this run during shutdown, when no application or main
      // window may remain.
      Window window = Application.Current?.MainWindow;
      if (window != null)
      {
        // The recorded list is not cleared, so unbinding twice tries the same removals again.
        foreach (CommandBinding binding in bindings)
        {
          window.CommandBindings.Remove(binding);
        }
      }
    }

    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises this object's 'PropertyChanged' event.
    /// </summary>
    /// <param name="propertyName">The property that has a new value.</param>
    protected virtual void OnPropertyChanged(string propertyName)
    {
      this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// The command bindings.
    /// </summary>
    private List<CommandBinding> bindings = new List<CommandBinding>();
  }
}
