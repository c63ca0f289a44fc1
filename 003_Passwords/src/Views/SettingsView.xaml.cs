using System.Windows.Controls;

namespace Passwords.Views
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; the view's behaviour lives in its bindings.
        /// </summary>
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
