namespace Passwords
{
    using Passwords.ViewModels;
    using System.Windows;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static AppSettings settings;
        private static AppViewModel viewModel;

        public static AppSettings Settings
        {
            get
            {
                // Created on first use and shared by the whole app.
                return settings ?? (settings = new AppSettings());
            }
        }

        public static AppViewModel ViewModel
        {
            get
            {
                return viewModel ?? (viewModel = new AppViewModel());
            }
        }
    }
}
