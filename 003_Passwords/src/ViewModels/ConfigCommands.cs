/*
 * Routed commands to save or to undo settings edits, handled through command bindings in the
 * element tree.
 */
using System.Windows.Input;

namespace Passwords.ViewModels
{
	public static class ConfigCommands
	{
		public static readonly RoutedCommand Save = new RoutedCommand("Save", typeof(ConfigCommands));

		public static readonly RoutedCommand Undo = new RoutedCommand("Undo", typeof(ConfigCommands));
	}
}
