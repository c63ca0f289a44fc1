/*
 * Code-behind for a user control whose constructor only builds the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Passwords.Views
{
    public partial class PasswordView : UserControl
    {
        public PasswordView()
        {
            // Required to initialize variables
            this.InitializeComponent();
        }
    }
}
