/*
 * Code-behind for a user control; its constructor does nothing beyond calling InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Passwords.Views
{
    public partial class PasswordGenView : UserControl
    {
        public PasswordGenView()
        {
            // Required to initialize variables
            this.InitializeComponent();
        }
    }
}
