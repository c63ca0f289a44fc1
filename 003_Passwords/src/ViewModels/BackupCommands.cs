/*
 * Static routed commands for backup actions, each named and owned by this class. A RoutedCommand
 * carries no handler of its own; the work is done by whichever CommandBinding handles it in the
 * element tree, and both sides must refer to these shared instances.
 */
using System.Windows.Input;

namespace Passwords.ViewModels
{
	public static class BackupCommands
	{
		public static readonly RoutedCommand Backup = new RoutedCommand("Backup", typeof(BackupCommands));

		public static readonly RoutedCommand Delete = new RoutedCommand("Delete", typeof(BackupCommands));

		public static readonly RoutedCommand Restore = new RoutedCommand("Restore", typeof(BackupCommands));

		public static readonly RoutedCommand Export = new RoutedCommand("Export", typeof(BackupCommands));

		public static readonly RoutedCommand Open = new RoutedCommand("Open", typeof(BackupCommands));

		public static readonly RoutedCommand Import = new RoutedCommand("Import", typeof(BackupCommands));
	}
}
