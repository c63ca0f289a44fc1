/*
 * Code-behind for a WPF user control; the constructor only loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace Passwords.Views
{
    public partial class EditPasswordView : UserControl
    {
        public EditPasswordView()
        {
            InitializeComponent();
        }
    }
}
