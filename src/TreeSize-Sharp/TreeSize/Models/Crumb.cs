namespace TreeSize.Models;

/// <summary>Eine Ebene der Pfadleiste.</summary>
public class Crumb
{
	/// <summary>
	/// This is the label shown for the level in the path bar.
	/// </summary>
	public string Name { get; set; } = string.Empty;

	/// <summary>Pfad dieser Ebene; "" ist "Dieser PC".</summary>
	public string Path { get; set; } = string.Empty;
}
