/*
 * User control whose SaveSettings stores the current widths of two columns into the app's
 * settings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Security;

using Passwords.Models;
using Passwords.Utils;
using Passwords.ViewModels;

namespace Passwords.Views
{
    public partial class PasswordsView : UserControl, IConfigSetter
    {
        public PasswordsView()
        {
            // Required to initialize variables
            this.InitializeComponent();
        }

        public void SaveSettings()
        {
            var settings = App.ViewModel.Settings;

            // GetTemplateChild searches the control's applied template; a missing element, or one
            // that is not a ColumnDefinition, leaves that stored width unchanged.
            var leftCol =  this.GetTemplateChild("PasswordsLeft") as ColumnDefinition;
            if (leftCol != null) settings.PasswordsLeft = leftCol.ActualWidth;
            var rightCol = this.GetTemplateChild("PasswordsRight") as ColumnDefinition;
            if (rightCol != null) settings.PasswordsRight = rightCol.ActualWidth;
        }
    }
}
