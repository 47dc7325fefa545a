/*
 * The main window; App swaps its Screen content between the loading, error and tab views.
 */
using System.Windows;

namespace ElneTor
{
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();
		}
	}
}
