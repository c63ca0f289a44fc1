/*
 * Presents the backups and named devices of a backup context loaded from a folder, tracks the list
 * selection, and hosts the sync service. Setting IsActive opens a ServiceHost at the stored
 * service address, or closes or aborts it. The host's events write a status text and turn IsActive
 * off when the host closes or faults. Class command bindings on Window route the delete, export,
 * import and close-about commands here. Saved settings reload the context and stop the service.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using PasswordsService.Models;

namespace Backups.ViewModels
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using global::Backups.Commands;
    using Microsoft.Win32;
    using PasswordsService;

    public class BackupsViewModel : INotifyPropertyChanged
    {
        private bool isAboutVisible;
        /// <summary>
        /// The list passed in by SetSelectedBackups. It is null until the first selection change,
        /// which the export and delete handlers check for.
        /// </summary>
        private IList selectedBackups;
        private BackupContext context;
        private bool isSingleSelected;
        private bool isMultiSelected;
        private bool isSelected;

        /// <summary>
        /// Backing field for IsActive. Changes made through the property start or stop the host in
        /// OnActiveChanged.
        /// </summary>
        private bool isActive;
        /// <summary>
        /// Replaced by a new host on each activation.
        /// </summary>
        private ServiceHost backupService;
        /// <summary>
        /// Holds either a status word from the host events or an exception message from a failed
        /// start.
        /// </summary>
        private string serviceFault;
        private ObservableCollection<NamedDevice> namedDevices;

        public BackupsViewModel(string folderPath)
        {
            this.context = BackupContext.FromBackupFolder(folderPath);
            this.namedDevices = this.context.NamedDevices;

            // Subscribing here makes every settings save reload this context's folder and stop a
            // running service.
            App.Settings.Changed += this.OnSettingsChanged;

            BindCommands();
        }

        public bool IsAboutVisible
        {
            get
            {
                return this.isAboutVisible;
            }

            set
            {
                if (this.isAboutVisible != value)
                {
                    this.isAboutVisible = value;
                    this.OnPropertyChanged("IsAboutVisible");
                }
            }
        }

        public AppSettings Settings
        {
            get
            {
                return App.Settings;
            }
        }

        public ObservableCollection<NamedDevice> NamedDevices
        {
            get
            {
                return this.namedDevices;
            }
        }

        public string ServiceFaultMessage
        {
            get
            {
                return this.serviceFault;
            }

            set
            {
                if (this.serviceFault != value)
                {
                    this.serviceFault = value;
                    this.OnPropertyChanged("ServiceFaultMessage");
                }
            }
        }

        public bool IsActive
        {
            get
            {
                return this.isActive;
            }

            set
            {
                if (this.isActive != value)
                {
                    this.isActive = value;
                    this.OnPropertyChanged("IsActive");
                    // Runs after the change is announced. A failure inside it sets IsActive back
                    // to false through this same setter while the outer call is still running.
                    this.OnActiveChanged();
                }
            }
        }

        public bool IsSingleSelected
        {
            get
            {
                return this.isSingleSelected;
            }

            private set
            {
                if (this.isSingleSelected != value)
                {
                    this.isSingleSelected = value;
                    this.OnPropertyChanged("IsSingleSelected");
                }
            }
        }

        public bool IsMultiSelected
        {
            get
            {
                return this.isMultiSelected;
            }

            private set
            {
                if (this.isMultiSelected != value)
                {
                    this.isMultiSelected = value;
                    this.OnPropertyChanged("IsMultiSelected");
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }

            private set
            {
                if (this.isSelected != value)
                {
                    this.isSelected = value;
                    this.OnPropertyChanged("IsSelected");
                }
            }
        }

        public ObservableCollection<Backup> Backups
        {
            get
            {
                return this.context.Backups;
            }
        }

        public BackupContext Context
        {
            get
            {
                return this.context;
            }
        }

        public void SetSelectedBackups(IList selectedBackups)
        {
            this.selectedBackups = selectedBackups;
            UpdateSelectionState(selectedBackups.Count);
        }

        private void UpdateSelectionState(int selectedItems)
        {
            // Example: two selected items make IsMultiSelected and IsSelected true and
            // IsSingleSelected false. An empty list clears all three.
            this.IsSingleSelected = selectedItems == 1;
            this.IsMultiSelected = selectedItems > 1;
            this.IsSelected = selectedItems != 0;
        }

        protected void OnActiveChanged()
        {
            if (this.isActive)
            {
                // Cleared first so no text from an earlier run stays.
                this.ServiceFaultMessage = "";
                // Reads the stored address, so unsaved edits to the address are not used.
                string serviceAddress = global::Backups.Properties.Settings.Default.ServiceName;
                try
                {
                    // The address comes from the saved settings. An address that is not a valid
                    // URI makes the Uri constructor throw, which lands in the catch below.
                    this.backupService = new ServiceHost(typeof(PasswordsService.SyncService), new Uri(serviceAddress));
                    // The handlers are attached before Open, so the Opening and Opened texts are
                    // written during that call.
                    backupService.Faulted += this.backupService_Faulted;
                    backupService.Closed += this.backupService_Closed;
                    backupService.Opening += this.backupService_Opening;
                    backupService.Opened += this.backupService_Opened;
                    this.backupService.Open();
                }
                catch (Exception x)
                {
                    // If the Faulted handler has already turned IsActive off, the next line
                    // changes nothing. Otherwise it runs the stop branch below.
                    this.ServiceFaultMessage = x.Message;
                    this.IsActive = false;
                }
            }
            else
            {
                // An opened host is closed and a faulted one aborted; one still opening is left
                // alone.
                if (this.backupService != null && this.backupService.State == CommunicationState.Opened)
                {
                    this.backupService.Close();
                }
                else if (this.backupService != null && this.backupService.State == CommunicationState.Faulted)
                {
                    this.backupService.Abort();
                }
            }
        }


        private void backupService_Opening(object sender, EventArgs e)
        {
            this.ServiceFaultMessage = "Opening";
        }

        private void backupService_Opened(object sender, EventArgs e)
        {
            this.ServiceFaultMessage = "Opened";
        }

        private void backupService_Closed(object sender, EventArgs e)
        {
            // Re-enters OnActiveChanged's stop branch, which acts only on an Opened or Faulted
            // host. The status word is written after it, so Closed is what remains shown.
            this.IsActive = false;
            this.ServiceFaultMessage = "Closed";
        }

        private void backupService_Faulted(object sender, EventArgs e)
        {
            // Turning IsActive off here also runs OnActiveChanged's stop branch.
            this.IsActive = false;
            // Replaces the Opening or Opened text; when Open throws, its catch writes the exception
            // message after this.
            this.ServiceFaultMessage = "Faulted";
        }

        private void BindCommands()
        {
            // All four are registered on the Window class. ImportBackup and CloseAbout have no
            // can-execute handler, so they are always enabled.
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(BackupCommands.DeleteBackups, OnDeleteBackups, CanDeleteExecute));
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(BackupCommands.SaveBackup, OnSaveBackup, this.CanSaveBackup));
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(BackupCommands.ImportBackup, OnImportBackup));
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(BackupCommands.CloseAbout, OnCloseAbout));
        }

        private void OnCloseAbout(object sender, ExecutedRoutedEventArgs e)
        {
            this.IsAboutVisible = false;
        }

        private void CanSaveBackup(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            // Export is enabled only when exactly one backup is selected, as tracked by
            // UpdateSelectionState.
            e.CanExecute = this.isSingleSelected;
        }

        private void OnImportBackup(object sender, ExecutedRoutedEventArgs e)
        {
            var fileDialog = new OpenFileDialog()
            {
                Title = "Import Backup",
                DefaultExt = ".xml",
                Filter = "xml|*.xml|Text|*.txt|All Files|*.*"
            };

            bool? dialogResult = fileDialog.ShowDialog();
            // ShowDialog gives null or false when the dialog is cancelled, and only an explicit
            // true goes on.
            if (dialogResult.HasValue && dialogResult.Value)
            {
                string filePath = fileDialog.FileName;
                var serializer = new DataContractSerializer(typeof(Backup));
                // Opened inside the try block, so a missing or locked file is reported like a bad
                // one.
                try
                {
                    using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        // A file holding another type gives null here; the next line then throws
                        // and the catch reports it.
                        var backup = serializer.ReadObject(fileStream) as Backup;

                        // Change the id so that it doesn't collide with an existing backup
                        // and will be sync that others have.
                        backup.Id = Guid.NewGuid();

                        // "Import of" also starts with "Import ", so re-importing an exported
                        // import does not prefix the name twice. Example: a backup named Home with
                        // 12 passwords gets Info reading Home from its short creation date, 12
                        // passwords., and the name Import of Home.
                        if (!backup.Name.StartsWith("Import "))
                        {
                            backup.Info = backup.Name + " from " + backup.DateCreated.ToShortDateString() + ", " + backup.PasswordCount + " passwords.";
                            backup.Name = "Import of " + backup.Name;
                        }
                        backup.IsImported = true;
                        // Overwritten only after Info has used the original creation date.
                        backup.DateCreated = DateTime.Now;

                        // Saved to the context first, then inserted at the top of the list. If
                        // saving throws, the list is left unchanged and the catch shows the error.
                        Context.SaveBackup(backup);
                        Backups.Insert(0, backup);
                    }
                }
                catch (Exception x)
                {
                    Trace.WriteLine(x.Message);
                    MessageBox.Show(x.Message, fileDialog.Title);
                }
            }
        }

        private void OnSaveBackup(object sender, ExecutedRoutedEventArgs e)
        {
            // Only single selections are allowed for the time being.
            var backup = this.selectedBackups != null ? this.selectedBackups.Cast<Backup>().FirstOrDefault() : null;
            // Null when nothing has been selected yet or the selection is empty, in which case no
            // dialog opens.
            if (backup != null)
            {
                var fileDialog = new SaveFileDialog()
                    {
                        Title = "Export Backup",
                        DefaultExt = ".xml",
                        Filter = "xml|*.xml|Text|*.txt|All Files|*.*"
                    };

                bool? dialogResult = fileDialog.ShowDialog();
                if (dialogResult.HasValue && dialogResult.Value)
                {
                    string filePath = fileDialog.FileName;
                    var serializer = new DataContractSerializer(typeof(Backup));
                    try
                    {
                        // FileMode.Create replaces the contents of an existing file at the chosen
                        // path.
                        using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                        {
                            serializer.WriteObject(fileStream, backup);
                        }
                    }
                    catch (Exception x)
                    {
                        MessageBox.Show(x.Message, fileDialog.Title);
                    }
                }
            }
        }

        private void CanDeleteExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            // Enabled when one or more backups are selected.
            e.CanExecute = this.IsSelected;
        }

        private void OnDeleteBackups(object sender, ExecutedRoutedEventArgs e)
        {
            // Delete the current selected backup.
            if (this.selectedBackups != null)
            {
                // Use this syntax to make a separate collection so as to not
                // change the collection being enumerated.
                foreach (var backup in this.selectedBackups.Cast<Backup>().ToArray())
                {
                    this.DeleteBackup(backup);
                }
            }
        }

        public void DeleteBackup(Backup backup)
        {
            this.context.DeleteBackup(backup);
        }

        private void OnSettingsChanged(object sender, EventArgs e)
        {
            // Reloads from the settings copy's BackupPath, which substitutes the default folder
            // when the path is empty.
            this.context.Update(this.Settings.BackupPath);
            if (this.isActive)
            {
                // The service is stopped and not restarted here. The next activation reads the
                // newly saved address.
                this.IsActive = false;
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propName)
        {
            var target = this.PropertyChanged;
            if (target != null)
            {
                target(this, new PropertyChangedEventArgs(propName));
            }
        }

        #endregion

    }
}
