/*
 * Drives the window's top-level state: which screen is shown, login and logout, password change,
 * settings, backups and the optional sync service. Routed commands bound for every Window call
 * private handlers that mostly switch AppDisplayMode. Its setter records the previous mode and
 * runs OnAppDisplayModeChanged, which manages the backup view model, logs out on entering Login
 * and sets the minimum width. Login and password change run through delegate BeginInvoke, toggle
 * IsBusy, and marshal their results back through the dispatcher. The open DataContext and the
 * DataViewModel built on it are released together by Logout.
 */
using System;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Passwords.Controls;
using Passwords.DAL;
using Passwords.Models;
using Passwords.Services;
using Passwords.Utils;
using Passwords.Views;

namespace Passwords.ViewModels
{
    public class AppViewModel : ViewModelBase
    {
        /// <summary>
        /// 350 matches the width that GetMinWidthFromAppDisplayMode gives the login, password list
        /// and single-password screens.
        /// </summary>
        private double minWidth = 350;
        private string loginErrorText;
        private DataViewModel data;
        private AppDisplayMode appDisplayMode;
        /// <summary>
        /// The store for the logged-in session. While it is non-null, a new login is refused until
        /// Logout or a failed login clears it.
        /// </summary>
        private DataContext context;
        private SyncService syncService;
        private bool isServiceEnabled;
        private bool loginError;
        private BackupViewModel backupModel;
        private bool isServiceFaulted;
        private string serviceError;
        private Backup backup;
        private bool isBusy;
        /// <summary>
        /// The screen shown, and its parent, at the moment About was opened; BackCommand restores
        /// both.
        /// </summary>
        private AppDisplayMode aboutMode;
        private AppDisplayMode parentAboutMode;

        /// <summary>
        /// Commands are bound before IsServiceEnabled is loaded from saved settings. If that
        /// setting is true, the setter opens the sync service right away.
        /// </summary>
        public AppViewModel()
        {
            BindCommands();
            IsServiceEnabled = Properties.Settings.Default.IsServiceEnabled;
        }

        public double MinWidth
        {
            get { return minWidth; }
            private set
            {
                if (minWidth != value)
                {
                    minWidth = value;
                    OnPropertyChanged("MinWidth");
                }
            }
        }

        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                if (isBusy != value)
                {
                    isBusy = value;
                    OnPropertyChanged("IsBusy");
                }
            }
        }

        public string BackupName
        {
            get
            {
                // No caption while there is no backup or while it is being restored, so only an
                // opened backup is named.
                if (backup == null || backup.Restore) return null;
                return string.Format("Backup: {0} from {1}", backup.Name, backup.DateCreated);
            }
        }

        public Backup Backup {
            get { return backup; }
            set
            {
                if (backup == value) return;
                backup = value;
                OnPropertyChanged("Backup");
                OnPropertyChanged("BackupName");
            }
        }

        public string ServiceError
        {
            get { return serviceError; }
            private set
            {
                if (serviceError != value)
                {
                    serviceError = value;
                    OnPropertyChanged("ServiceError");
                }
            }
        }

        public bool IsServiceFaulted
        {
            get { return isServiceFaulted; }
            private set
            {
                if (isServiceFaulted != value)
                {
                    isServiceFaulted = value;
                    OnPropertyChanged("IsServiceFaulted");
                    // Raising the fault flag copies the service's current error, and clearing it
                    // blanks the text. This runs only when the flag actually changes.
                    ServiceError = value ? syncService.ServiceError : string.Empty;
                }
            }
        }

        public BackupViewModel BackupModel
        {
            get { return backupModel; }
            set
            {
                if (backupModel != value)
                {
                    backupModel = value;
                    OnPropertyChanged("BackupModel");
                }
            }
        }

        public bool IsServiceEnabled
        {
            get { return isServiceEnabled; }
            set
            {
                if (isServiceEnabled != value)
                {
                    // Any fault is cleared before the new value is stored, so toggling starts
                    // without a stale error. The service is then opened or closed.
                    IsServiceFaulted = false;
                    isServiceEnabled = value;
                    OnPropertyChanged("IsServiceEnabled");
                    OnServiceEnabledChanged();
                }
            }
        }

        public bool LoginError
        {
            get { return loginError; }
            set
            {
                if (loginError != value)
                {
                    loginError = value;
                    OnPropertyChanged("LoginError");
                }
            }
        }
        public string LoginErrorText
        {
            get { return loginErrorText; }
            set
            {
                if (loginErrorText != value)
                {
                    loginErrorText = value;
                    // The flag follows the text: a non-empty message sets LoginError, and an empty
                    // or null one clears it.
                    LoginError = !string.IsNullOrEmpty(value);
                    OnPropertyChanged("LoginErrorText");
                }
            }
        }

        public SyncService SyncService
        {
            get
            {
                // Created lazily on first use, bound to the current Data, and subscribed to
                // Faulted only once. After that, the Data setter keeps its DataContext in step.
                if (syncService == null)
                {
                    syncService = new SyncService { DataContext = Data };
                    syncService.Faulted += OnServiceFaulted;
                }
                return syncService;
            }
        }

        /// <summary>
        /// The mode shown before the current one. Cancelling or saving settings returns to it.
        /// </summary>
        protected AppDisplayMode ParentAppDisplayMode { get; private set; }
        public AppDisplayMode AppDisplayMode
        {
            get { return appDisplayMode; }
            set
            {
                if (appDisplayMode != value)
                {
                    // The old mode becomes the parent before the new one is stored.
                    // OnAppDisplayModeChanged then reacts before bindings are told of the change.
                    var oldValue = appDisplayMode;
                    ParentAppDisplayMode = oldValue;
                    appDisplayMode = value;
                    OnAppDisplayModeChanged(oldValue);
                    OnPropertyChanged("AppDisplayMode");
                }
            }
        }

        public AppSettings Settings { get { return App.Settings; } }

        public DataViewModel Data
        {
            get { return data; }
            set
            {
                if (data != value)
                {
                    // Moves the AppDisplayModeChanged subscription from the old DataViewModel to
                    // the new one, so only the current data can switch screens. An existing sync
                    // service is pointed at the new data as well.
                    if (data != null)
                    {
                        data.AppDisplayModeChanged -= OnAppDisplayModeChanged;
                    }
                    if (value != null)
                    {
                        value.AppDisplayModeChanged += OnAppDisplayModeChanged;
                    }
                    if (syncService != null)
                    {
                        syncService.DataContext = value;
                    }
                    data = value;
                    OnPropertyChanged("Data");
                }
            }
        }

        /// <summary>
        /// Class-level bindings let these commands reach the handlers from any Window, whatever
        /// element raised them.
        /// </summary>
        private void BindCommands()
        {
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(Commands.LogoutCommand, LogoutCommand));
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(Commands.BackCommand, BackCommand));
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(Commands.LoginCommand, LoginCommand));
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(Commands.ShowChangePasswordCommand, ShowChangePasswordCommand));
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(Commands.ChangePasswordCommand, ChangePasswordCommand, CanChangePassword));
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(Commands.ShowLoginCommand, ShowLoginCommand));
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(ConfigCommands.Undo, SettingsCancelCommand));
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(ConfigCommands.Save, SettingsSaveCommand));
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(Commands.ShowSettingsCommand, ShowSettingsCommand));
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(Commands.ShowBackupsCommand, ShowBackupsCommand));
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(Commands.RegisterFirewall, RegisterFirewallCommand));
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(Commands.UnregisterFirewall, UnregisterFirewallCommand));
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(Commands.AboutCommand, AboutCommand));
        }

        private void CanChangePassword(object sender, CanExecuteRoutedEventArgs e)
        {
            // Change password is always allowed; ChangePasswordCommand itself checks the boxes.
            e.Handled = true;
            e.CanExecute = true;
        }

        private void AboutCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // Saves the current screen and its parent, because switching to About overwrites
            // ParentAppDisplayMode. BackCommand needs both to return to exactly where About was
            // opened.
            parentAboutMode = ParentAppDisplayMode;
            aboutMode = AppDisplayMode;
            AppDisplayMode = AppDisplayMode.About;
        }

        private void ChangePasswordCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // The parameter must be a PasswordBinder with all three boxes set; anything else
            // changes no password.
            var validator = e.Parameter as PasswordBinder;
            if (validator != null && validator.IsValid)
            {
                var confirmPassword = validator.ConfirmPasswordBox.SecurePassword;
                var newPassword = validator.NewPasswordBox.SecurePassword;
                var oldPassword = validator.LoginBox.SecurePassword;
                // The new and confirmation passwords are compared before any work starts. A
                // mismatch shows the no-match error without touching the store.
                if (DALUtil.IsEqual(newPassword, confirmPassword))
                {
                    IsBusy = true;
                    // Uses its own DataContext, disposed when the call returns, apart from any
                    // logged-in session.
                    Func<PasswordError> func = () => { using (var dataContext = new DataContext()) {return dataContext.ChangePassword(oldPassword, newPassword); } };
                    AsyncCallback callback = result =>
                    {
                        // The callback runs off the UI thread, so state bound to the view is
                        // changed through the dispatcher. EndInvoke there collects the result and
                        // rethrows anything the delegate threw.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            IsBusy = false;
                            var error = func.EndInvoke(result);
                            if (error == PasswordError.Success)
                            {
                                // Success returns to the login screen, and switching to Login also
                                // logs out any open session.
                                AppDisplayMode = AppDisplayMode.Login;
                            }
                            else
                            {
                                LoginErrorText = error.AsString();
                            }
                        }));
                    };
                    func.BeginInvoke(callback, null);
                }
                else
                {
                    LoginErrorText = PasswordError.NoMatch.AsString();
                }
            }
            GC.Collect();
        }

        private void SettingsCancelCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            Settings.Undo();
            AppDisplayMode = ParentAppDisplayMode;
        }

        private void SettingsSaveCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            Settings.SaveSettings(Settings.Window);
            AppDisplayMode = ParentAppDisplayMode;
        }

        private void ShowLoginCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            LoginErrorText = string.Empty;
            LoginError = false;
            AppDisplayMode = AppDisplayMode.Login;
        }
        private void ShowSettingsCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            AppDisplayMode = AppDisplayMode.Settings;
        }

        private void ShowBackupsCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            AppDisplayMode = AppDisplayMode.BackupAndRestore;
        }

        private void UnregisterFirewallCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            ServiceUtil.UnregisterFirewall();
        }

        private void RegisterFirewallCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            ServiceUtil.RegisterFirewall();
        }

        private void ShowChangePasswordCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            LoginErrorText = string.Empty;
            LoginError = false;
            AppDisplayMode = AppDisplayMode.ChangePassword;
        }

        private void LoginCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            var passwordBox = e.Parameter as PasswordBox;
            var password = passwordBox.SecurePassword;
            // Ignores the command while a login is pending or a context is already open, so a
            // second click starts no second login.
            if (context == null && !IsBusy && password != null)
            {
                IsBusy = true;
                // Login runs asynchronously and assigns context on the worker thread. The
                // dispatcher callback then either wraps that context in a DataViewModel or
                // disposes it.
                Func<SecureString, bool> action = p => Login(p);
                AsyncCallback callback = result =>
                {
                    // A backup that can't be restored throws out of Login; it fails the login and
                    // its message is shown.
                    var success = false;
                    string error = null;
                    try
                    {
                        success = action.EndInvoke(result);
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                    }
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        IsBusy = false;
                        if (success)
                        {
                            // Its setter hooks the new DataViewModel's mode changes before the
                            // Passwords screen is shown.
                            Data = new DataViewModel(context);
                            AppDisplayMode = AppDisplayMode.Passwords;
                        }
                        else
                        {
                            // The partly opened context is disposed and cleared, so a retry can
                            // pass the guard above.
                            LoginError = true;
                            context.Dispose();
                            context = null;
                            if (error != null)
                            {
                                MessageBox.Show(error);
                            }
                        }
                    }));
                };
                action.BeginInvoke(password, callback, null);
            }
            // The box is cleared whether or not a login started, so the typed password does not
            // stay in it.
            if (passwordBox != null)
            {
                passwordBox.Clear();
            }
        }

        /// <summary>
        /// Returns whether the password opened the store, and leaves context assigned either way
        /// for the caller to keep or dispose. Without a backup, the normal store is initialized and
        /// logged into. With a backup, its hash is written first, and after a successful login its
        /// contents are restored into the context.
        /// </summary>
        private bool Login(SecureString password)
        {
            context = backup == null || backup.Restore ? 
                                    new DataContext() : 
                                    new DataContext("open");
            if (backup != null)
            {
                // A restore writes into the current store, so a password that doesn't match the
                // backup fails before the store's hash is replaced.
                if (backup.Restore && !DALUtil.IsEqual(DALUtil.ComputeHash(password), backup.PasswordHash))
                {
                    return false;
                }
                context.WritePasswordHash(backup.PasswordHash);
            }
            else
            {
                DbInitializerUtil.InitializeDb();
            }
            var success = context.Login(password);
            if (success && backup != null)
            {
                context.RestoreBackup(backup);
            }
            return success;
        }

        private void BackCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // The mode is set first, because its setter makes About the parent.
            AppDisplayMode = aboutMode;
            ParentAppDisplayMode = parentAboutMode;
        }

        private void LogoutCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // If the mode was already Login the setter does nothing, so Logout is called here too;
            // after a real switch it finds nothing left to release. Clearing Backup makes the next
            // login use the normal store.
            AppDisplayMode = AppDisplayMode.Login;
            Logout();
            Backup = null;
        }

        private void Logout()
        {
            // Data is disposed before the context it was built on. Setting Data to null also
            // unhooks its mode event, and both fields end null, so repeated calls do nothing.
            if (Data != null)
            {
                Data.Dispose();
                Data = null;
            }
            if (context != null)
            {
                context.Dispose();
                context = null;
            }
        }
        private void OnAppDisplayModeChanged(object sender, EventArgs e)
        {
            // The DataViewModel switched screens itself. Copying its mode back runs the same
            // setter, and OnAppDisplayModeChanged then assigns data the value it already holds.
            AppDisplayMode = data.AppDisplayMode;
        }

        protected void OnAppDisplayModeChanged(AppDisplayMode oldValue)
        {
            if (data != null)
            {
                data.AppDisplayMode = appDisplayMode;
            }
            // Leaving the backup screen disposes its view model, and entering it builds a fresh
            // one, so backup state does not carry over between visits.
            if (oldValue == AppDisplayMode.BackupAndRestore)
            {
                if (BackupModel != null)
                {
                    BackupModel.Dispose();
                }
                BackupModel = null;
            }
            switch (appDisplayMode)
            {
                case AppDisplayMode.BackupAndRestore:
                    BackupModel = new BackupViewModel(this);
                    break;
                // Entering Login clears errors and logs out, so any switch to the login screen
                // closes the session.
                case AppDisplayMode.Login:
                    LoginError = false;
                    LoginErrorText = String.Empty;
                    Logout();
                    break;
                case AppDisplayMode.ChangePassword:
                    LoginError = false;
                    LoginErrorText = string.Empty;
                    break;
            }
            MinWidth = GetMinWidthFromAppDisplayMode(appDisplayMode);
        }
        /// <summary>
        /// For example, Categories needs 650; Login, Passwords and Password need 350; every other
        /// mode, such as Settings or About, gets 520.
        /// </summary>
        private static double GetMinWidthFromAppDisplayMode(AppDisplayMode appDisplayMode)
        {
            switch (appDisplayMode)
            {
                case AppDisplayMode.Login:
                    return 350;
                case AppDisplayMode.Passwords:
                    return 350;
                case AppDisplayMode.Password:
                    return 350;
                case AppDisplayMode.Categories:
                    return 650;
                default:
                    return 520;
            }
        }

        /// <summary>
        /// Enabling creates the service on demand through the SyncService getter. Disabling only
        /// closes a service that already exists.
        /// </summary>
        private void OnServiceEnabledChanged()
        {
            if (isServiceEnabled)
            {
                SyncService.Open();
            }
            else if (syncService != null) {
                syncService.Close();
            }
        }
        private void OnServiceFaulted(object sender, EventArgs e)
        {
            // The error is read on the raising thread, and the updates are queued to the
            // dispatcher without waiting. IsServiceEnabled follows whether the service is still
            // open. Setting it may clear the fault flag, so the flag and the error text are set
            // after it.
            var error = syncService.ServiceError;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                IsServiceEnabled = SyncService.IsOpened;
                IsServiceFaulted = true;
                ServiceError = error;
            }));
        }
    }
}
