/*
 * View model for the backup list. It exposes the backups and named devices of the current
 * SyncContext, tracks the selection, and binds the routed BackupCommands to handlers. A
 * multi-selection arrives through SelectedBackups, which also sets SelectedBackup to its first
 * item; delete acts on the whole selection, while open, restore and export need exactly one
 * selected backup. Open and restore hand the backup to the app view model and switch it to login,
 * and export and import write and read a Backup as XML with DataContractSerializer. Dispose must
 * be called to unbind the commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using System.IO;
using System.Runtime.Serialization;

using Passwords.Services;
using Passwords.Models;

namespace Passwords.ViewModels
{
    public class BackupViewModel : ViewModelBase, IDisposable
    {
        protected AppViewModel appViewModel;
        private IList selectedBackups;
        private Backup selectedBackup;

        public BackupViewModel(AppViewModel appViewModel)
        {
            this.appViewModel = appViewModel;
            // SyncContext is captured once here, so Backups and Devices keep reading from this
            // context.
            this.SyncContext = Services.SyncContext.Current;
            this.BindCommands(); // Bind events
        }

        public void Dispose()
        {
            this.UnbindCommands(); // Unbind events
        }

        public IList SelectedBackups
        {
            get { return this.selectedBackups; }
            set
            {
                if (!Object.ReferenceEquals(this.selectedBackups, value))
                {
                    this.selectedBackups = value;
                    this.OnPropertyChanged("SelectedBackups");

                    // The first item becomes SelectedBackup, or null when the list is empty or its
                    // first item is not a Backup. With two backups selected, the first one becomes
                    // SelectedBackup while IsSingleSelectedCommand still disables open, restore
                    // and export.
                    this.SelectedBackup = value != null && value.Count > 0 ? value[0] as Backup : null;
                }
            }
        }

        public Backup SelectedBackup
        {
            get { return this.selectedBackup; }
            set
            {
                if (!Object.ReferenceEquals(this.selectedBackup, value))
                {
                    this.selectedBackup = value;
                    this.OnPropertyChanged("SelectedBackup");
                }
            }
        }

        public ObservableCollection<Backup> Backups
        {
            get { return this.SyncContext.Backups; }
        }

        public ObservableCollection<NamedDevice> Devices
        {
            get { return this.SyncContext.NamedDevices; }
        }

        public SyncContext SyncContext { get; private set; }

        private void BindCommands()
        {
            this.BindCommand(BackupCommands.Delete, this.DeleteCommand, this.CanDeleteCommand);
            this.BindCommand(BackupCommands.Restore, this.RestoreCommand, this.IsSingleSelectedCommand);
            this.BindCommand(BackupCommands.Export, this.ExportCommand, this.IsSingleSelectedCommand);
            this.BindCommand(BackupCommands.Open, this.OpenCommand, this.IsSingleSelectedCommand);
            this.BindCommand(BackupCommands.Import, this.ImportCommand);
        }

        private void OpenCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            var backup = this.SelectedBackup;
            if (backup != null)
            {
                // The backup is handed over before the display mode changes, so it is already set
                // when login mode becomes active.
                this.appViewModel.Backup = backup;
                this.appViewModel.AppDisplayMode = Models.AppDisplayMode.Login;
            }
        }

        private void BackupCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
        }

        private void DeleteCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            // Create a back-up of the selected elements because eventually the selection will be disturbed while delete
            if (this.selectedBackups == null)
            {
                return;
            }

            // Nothing is deleted unless the user confirms with OK; Cancel or closing the box
            // leaves every backup.
            if (MessageBox.Show("Delete all selected backups?", "DELETE", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                foreach (var entity in this.selectedBackups.Cast<Backup>().ToArray())
                {
                    this.SyncContext.DeleteBackup(entity);
                }
            }
        }

        private void CanDeleteCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            // Enabled when SelectedBackup is set, which SelectedBackups does whenever its first
            // item is a Backup, so multiple selections count.
            e.CanExecute = this.selectedBackup != null;
        }

        private void IsSingleSelectedCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = this.selectedBackups != null && this.selectedBackups.Count == 1;
        }

        private void ExportCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // Save document
            e.Handled = true;

            if (this.SelectedBackup != null)
            {
                this.Export(this.SelectedBackup);
            }
        }

        private void Export(Backup backup)
        {
            if (backup != null)
            {
                var dlg = new SaveFileDialog();
                dlg.Title = "Export Backup";
                dlg.DefaultExt = ".xml";
                dlg.Filter = "xml|*.xml|Text|*.txt|All Files|*.*";

                var result = dlg.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    string filename = dlg.FileName;

                    var serializer = new DataContractSerializer(typeof(Backup));
                    try
                    {
                        // FileMode.Create overwrites an existing file. Any exception from opening
                        // or writing is shown in a message box with the dialog title instead of
                        // propagating.
                        using (var stream = new FileStream(filename, FileMode.Create, FileAccess.Write))
                        {
                            serializer.WriteObject(stream, backup);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, dlg.Title);
                    }
                }
            }
        }

        private void ImportCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            
            var dlg = new OpenFileDialog();
            dlg.Title = "Import Backup";
            dlg.DefaultExt = ".xml";
            dlg.Filter = "xml|*.xml|Text|*.txt|All Files|*.*";

            var result = dlg.ShowDialog();
            if (result.HasValue && result.Value)
            {
                string filename = dlg.FileName;

                var serializer = new DataContractSerializer(typeof(Backup));
                try
                {
                    using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                    {
                        // If the file does not hold a Backup, the cast yields null and the next
                        // line throws NullReferenceException, which the catch shows as a message.
                        var backup = serializer.ReadObject(stream) as Backup;
                        backup.Id = Guid.NewGuid(); // Generate a new id
                        // Info is built from the original name and date before either is
                        // overwritten. "Work" with 12 passwords gets Info "Work from (its creation
                        // date), 12 passwords." and the Name "Import of Work". Names already
                        // starting with "Import " are kept, so re-importing does not stack
                        // prefixes.
                        if (!backup.Name.StartsWith("Import ")) 
                        { 
                            backup.Info = backup.Name + " from " + backup.DateCreated.ToShortDateString() + ", " + backup.PasswordCount.ToString() + " passwords.";
                            backup.Name = "Import of " + backup.Name; 
                        }
                        backup.IsImported = true;
                        backup.DateCreated = DateTime.Now;

                        // The backup is saved with state Uploaded and then inserted at the top of
                        // the shown list.
                        this.SyncContext.SaveBackup(backup, BackupState.Uploaded);
                        this.Backups.Insert(0, backup);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, dlg.Title);
                }
            }
        }
        
        private void RestoreCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // Proceeds only after OK. It then sets Restore = true on the backup before passing it
            // on, so it differs from OpenCommand only by that flag.
            if (MessageBox.Show("Restore your passwords with the selected backup and loose all changes made on your current paswords?", "RESTORE", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                var backup = this.SelectedBackup;
                if (backup != null)
                {
                    backup.Restore = true;
                    this.appViewModel.Backup = backup;
                    this.appViewModel.AppDisplayMode = Models.AppDisplayMode.Login;
                }
            }
        }
    }
}
