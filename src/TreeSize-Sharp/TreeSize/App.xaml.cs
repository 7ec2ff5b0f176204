using System.Windows;

namespace TreeSize;

public partial class App : Application
{
	/// <summary>Erstes Befehlszeilenargument: der Ordner, der beim Start geöffnet wird.</summary>
	public static string? StartFolder { get; private set; }

	protected override void OnStartup(StartupEventArgs e)
	{
		// This is null when the program starts without arguments.
		StartFolder = e.Args.FirstOrDefault();
		base.OnStartup(e);
	}
}
