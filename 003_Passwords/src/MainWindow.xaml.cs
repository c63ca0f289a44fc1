/*
 * Main window that registers itself as MainWindow.Window and applies the theme. It loads saved
 * window settings after building its content and saves them again on closing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Passwords.Views;
using Passwords.ViewModels;

namespace Passwords
{
    public partial class MainWindow : Window
    {
        public static MainWindow Window
        {
            get;
            private set;
        }

        // http://msdn.microsoft.com/en-us/library/dd984144.aspx

        public MainWindow()
        {
            // Assigned first, so MainWindow.Window is already set while the theme, settings and
            // XAML are loaded.
            MainWindow.Window = this;
            App.Settings.SetTheme();
            var vm = App.ViewModel;
            vm.Settings.Window = this;
            this.InitializeComponent();
            vm.Settings.LoadSettings(this);
            this.DataContext = vm;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            var vm = App.ViewModel;
            // Settings are saved before base.OnClosing raises Closing, so they are stored even if
            // a handler then cancels the close.
            vm.Settings.SaveSettings(this);
            base.OnClosing(e);
        }

        /// <summary>
        /// Selects the list box item that received keyboard focus, so focusing a field inside a row
        /// also selects that row.
        /// </summary>
        private void EditField_GotKeyboardFocus(object sender, RoutedEventArgs e)
        {
            ((ListBoxItem)sender).IsSelected = true;
        }

        private void ThumbButtonInfo_Click(object sender, EventArgs e)
        {
            App.ViewModel.AppDisplayMode = Models.AppDisplayMode.Login;
        }
    }
}
