namespace TreeSize.Services;

/// <summary>Schreibt Byte-Angaben lesbar, wie Statuszeile und Laufwerke sie zeigen.</summary>
public static class SizeFormatter
{
	private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

	/// <summary>Bytes in Schritten von 1024, mit höchstens einer Nachkommastelle ("1,5 KB").</summary>
	public static string Format(long bytes)
	{
		double value = bytes;
		int unit = 0;
		// The rounded value is compared so that 1023.96 KB prints as "1 MB", not as "1024 KB".
		while (Math.Round(value, 1) >= 1024 && unit < Units.Length - 1) // 1023,96 KB zeigt sich als 1 MB
		{
			value /= 1024;
			unit++;
		}
		// The "0.#" format drops a zero decimal ("1 KB") and uses the current culture's separator.
		return $"{value:0.#} {Units[unit]}";
	}
}
