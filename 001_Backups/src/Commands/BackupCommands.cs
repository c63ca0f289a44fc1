/*
 * Declares the routed UI commands for deleting, exporting and importing backups, closing the about
 * panel, and saving or restoring settings. The view models bind handlers to them through class
 * command bindings on Window.
 */
using System.Windows.Input;

namespace Backups.Commands
{
    public static class BackupCommands
    {
        /// <summary>
        /// The first argument is the command's display text and the second its name. The owner type
        /// is this class.
        /// </summary>
        public static readonly RoutedUICommand DeleteBackups =
            new RoutedUICommand("DeleteBackups", "DeleteBackups", typeof(BackupCommands));

        public static readonly RoutedUICommand SaveBackup =
            new RoutedUICommand("SaveBackup", "SaveBackup", typeof(BackupCommands));

        public static readonly RoutedUICommand ImportBackup =
            new RoutedUICommand("ImportBackup", "ImportBackup", typeof(BackupCommands));

        public static readonly RoutedUICommand CloseAbout =
            new RoutedUICommand("Close", "CloseAbout", typeof(BackupCommands));

        public static readonly RoutedUICommand SaveSettings =
            new RoutedUICommand("SaveSettings", "SaveSettings", typeof(BackupCommands));

        public static readonly RoutedUICommand RestoreSettings =
            new RoutedUICommand("RestoreSettings", "RestoreSettings", typeof(BackupCommands));

    }
}
