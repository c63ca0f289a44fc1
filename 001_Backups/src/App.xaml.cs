/*
 * Creates the application's single settings object and view model lazily on first access. The view
 * model's constructor reads the backup path from App.Settings, so asking for ViewModel first also
 * builds the settings.
 */
namespace Backups
{
    using Backups.ViewModels;
    using System.Windows;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static AppSettings settings;
        private static BackupsViewModel viewModel;

        public static AppSettings Settings
        {
            get
            {
                return settings ?? (settings = new AppSettings());
            }
        }

        public static BackupsViewModel ViewModel
        {
            get
            {
                return viewModel ?? (viewModel = new BackupsViewModel(App.Settings.BackupPath));
            }
        }
    }
}
