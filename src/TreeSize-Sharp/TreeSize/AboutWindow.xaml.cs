/*
 * Shows the running assembly's version in the dialog and closes it on OK.
 */
using System.Reflection;
using System.Windows;

namespace TreeSize;

/// <summary>Dialog "Über TreeSize" mit Programmname und Version.</summary>
public partial class AboutWindow : Window
{
	public AboutWindow()
	{
		InitializeComponent();
		// ToString(3) keeps three version parts.
		VersionText.Text = $"Version {Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)}";
	}

	private void Ok_Click(object sender, RoutedEventArgs e) => Close();
}
