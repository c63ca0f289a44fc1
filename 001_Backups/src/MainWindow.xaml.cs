/*
 * Code-behind for the main window. It uses the application-wide view model as its data context and
 * starts the backup service after loading when auto-start is on. It also forwards list selection
 * to the view model, clears the selection of the list on the other tab, and shows the service
 * status text when the status bar is clicked.
 */
namespace Backups
{
    using System.ServiceModel;

    using Backups.ViewModels;
    using System.Windows;
    using System.Windows.Controls;
    using System.Threading;
    using PasswordsService;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private BackupsViewModel viewModel;

        public MainWindow()
        {
            this.InitializeComponent();

            this.viewModel = App.ViewModel;
            this.DataContext = this.viewModel;

            this.Loaded += this.MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.Settings.AutoStart)
            {
                // Queued on the dispatcher instead of set directly, so the service host opens only
                // after this Loaded handler has returned.
                this.Dispatcher.BeginInvoke(new ThreadStart(() => { this.viewModel.IsActive = true; }));
            }
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Passes the list's selected items, and the view model updates its single, multi and
            // any-selection flags from their count.
            this.viewModel.SetSelectedBackups(this.backupsView.SelectedItems);
        }

        private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tabControl = sender as TabControl;
            // Index 0 goes with backupsView and 1 with devicesView, judging by which list each
            // check clears. Any other index clears both lists.
            int i = tabControl.SelectedIndex;

            // Deselect from the non-selected tab
            if (i != 0)
            {
                this.backupsView.SelectedItem = null;
            }
            if (i != 1)
            {
                this.devicesView.SelectedItem = null;
            }
        }

        private void OnStatusBarClick(object sender, MouseButtonEventArgs e)
        {
            string message = this.viewModel.ServiceFaultMessage;
            // ServiceFaultMessage holds the last status word or error message; nothing is shown
            // when it is null or empty.
            if (!string.IsNullOrEmpty(message))
            {
                MessageBox.Show(message);
            }
        }
    }
}
