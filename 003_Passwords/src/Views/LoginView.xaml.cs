/*
 * Code-behind for a user control whose constructor only loads its XAML via InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Passwords.Views
{
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            // Required to initialize variables
            this.InitializeComponent();
        }
    }
}
