/*
 * Keeps an editable copy of the stored application settings. The constructor loads the copy from
 * Settings.Default through Undo. Every property change notification marks the copy modified, and
 * the SaveSettings and RestoreSettings commands are enabled only while it is. Save writes the copy
 * back, clears the flag and raises Changed, which the backups view model handles by reloading its
 * context and stopping the service. Undo reloads the stored values and clears the flag.
 */
using System;
using System.Collections.ObjectModel;
using PasswordsService.Models;
using Backups.Utils;
using System.ComponentModel;
using Backups.Properties;
using System.Windows.Input;

namespace Backups.ViewModels
{
    using Backups.Commands;

    public class AppSettings: INotifyPropertyChanged
    {
        /// <summary>
        /// The persisted store. The fields below hold the working copy that the properties edit.
        /// </summary>
        private Settings settings;
        /// <summary>
        /// Set by every OnPropertyChanged call and cleared only at the end of Save and Undo.
        /// </summary>
        private bool isModified;

        private int portNumber;
        private bool autoStart;
        private string backupPath;
        private string serviceAddress;

        public AppSettings()
        {
            this.settings = Settings.Default;
            // Undo goes through the setters, which mark the copy modified. Its last step clears
            // the flag, so a new instance starts unmodified.
            Undo();
            // The bindings are registered on the Window class, so the settings commands reach
            // these handlers from any window.
            BindCommands();
        }

        public bool AutoStart
        {
            get
            {
                return autoStart;
            }
            set
            {
                if (autoStart != value)
                {
                    autoStart = value;
                    this.OnPropertyChanged("AutoStart");
                }
            }
        }

        public ObservableCollection<NamedDevice> NamedDevices
        {
            get
            {
                // Reads the named devices from the shared view model's backup context instead of
                // keeping a list of its own.
                return App.ViewModel.Context.NamedDevices;
            }
        }

        public int PortNumber
        {
            get
            {
                return portNumber;
            }
            set
            {
                if (portNumber != value)
                {
                    portNumber = value;
                    this.OnPropertyChanged("PortNumber");
                }
            }
        }

        public string NetSHUrl
        {
            get
            {
                return NetshUtil.GetNetShUrl(this.ServiceAddress);
            }
        }

        public string BackupPath
        {
            get
            {
                string path = this.backupPath;
                if (string.IsNullOrEmpty(path))
                {
                    // With no stored path, falls back to a PasswordBackups folder under the common
                    // application data folder. It assigns that through the setter, which raises a
                    // change and marks the settings modified.
                    path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PasswordBackups");
                    BackupPath = path;
                }

                return path;
            }
            set
            {
                if (backupPath != value)
                {
                    backupPath = value;
                    this.OnPropertyChanged("BackupPath");
                }
            }
        }

        public string ServiceAddress
        {
            get
            {
                return serviceAddress;
            }
            set
            {
                if (serviceAddress != value)
                {
                    serviceAddress = value;
                    this.OnPropertyChanged("ServiceAddress");
                    // NetSHUrl is computed from this address, so bindings to it are told to
                    // refresh as well.
                    this.OnPropertyChanged("NetSHUrl");
                }
            }
        }

        public void Save()
        {
            // Writes the fields, not the properties, so an empty backup path is stored as it is
            // and is not replaced by the default folder.
            settings.ServiceName = this.serviceAddress;
            settings.Port = this.portNumber;
            settings.BackupPath = this.backupPath;
            settings.AutoStart = this.autoStart;
            settings.Save();
            this.isModified = false;
            // Changed is raised only here, after the values are persisted, so its listeners react
            // to saved settings and not to each edit.
            this.OnChanged();
        }

        public void Undo()
        {
            this.PortNumber = settings.Port;
            this.BackupPath = settings.BackupPath;
            this.ServiceAddress = settings.ServiceName;
            this.AutoStart = settings.AutoStart;
            // Cleared last because each setter above marks the copy modified whenever its value
            // differs.
            isModified = false;
        }

        private void BindCommands()
        {
            CommandManager.RegisterClassCommandBinding(typeof(System.Windows.Window), new CommandBinding(BackupCommands.SaveSettings, OnSaveSettings, CanSaveOrUndoSettings));
            CommandManager.RegisterClassCommandBinding(typeof(System.Windows.Window), new CommandBinding(BackupCommands.RestoreSettings, OnRestoreSettings, CanSaveOrUndoSettings));
        }

        private void CanSaveOrUndoSettings(object sender, CanExecuteRoutedEventArgs e)
        {
            // Marked handled so the routed query stops here. Both settings commands share this
            // rule.
            e.Handled = true;
            e.CanExecute = this.isModified;
        }

        private void OnSaveSettings(object sender, ExecutedRoutedEventArgs e)
        {
            Save();
        }

        private void OnRestoreSettings(object sender, ExecutedRoutedEventArgs e)
        {
            Undo();
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propName)
        {
            this.isModified = true;

            var target = this.PropertyChanged;
            if (target != null)
            {
                target(this, new PropertyChangedEventArgs(propName));
            }
        }

        /// <summary>
        /// Raised only by Save, while PropertyChanged fires on every edit.
        /// </summary>
        public event EventHandler Changed;

        protected void OnChanged()
        {
            var target = this.Changed;
            if (target != null)
            {
                target(this, EventArgs.Empty);
            }
        }

        #endregion
    }
}
