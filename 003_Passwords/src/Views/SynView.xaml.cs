/*
 * Code-behind for SynView that only loads its XAML content.
 */
using System.Windows.Controls;
using Passwords.ViewModels;
using System.Windows;

namespace Passwords.Views
{
	public partial class SynView : UserControl
	{
		public SynView()
		{
			InitializeComponent();
		}

	}
}
