using System.Collections;
using System.ComponentModel;
using System.Globalization;
using TreeSize.Models;

namespace TreeSize.Services;

/// <summary>Sortiert die Dateiliste nach einer Spalte; Gleichstände nach Namen aufsteigend.</summary>
public class EntryComparer : IComparer
{
	private readonly string _column;
	private readonly ListSortDirection _direction;

	/// <param name="column">"Name", "Modified", "Type" oder "Size".</param>
	public EntryComparer(string column, ListSortDirection direction)
	{
		_column = column;
		_direction = direction;
	}

	public int Compare(object? x, object? y)
	{
		// Anything that is not a FileSystemEntry compares as equal.
		if (x is not FileSystemEntry a || y is not FileSystemEntry b) return 0;

		// null (nicht gemessen, kein Datum) liegt unter jedem Wert
		int result = _column switch
		{
			"Modified" => Nullable.Compare(a.Modified, b.Modified),
			"Type" => CompareNames(a.Details, b.Details),
			"Size" => Nullable.Compare(a.Size, b.Size),
			_ => CompareNames(a.Name, b.Name)
		};
		// Only the column result is reversed, so ties are always ordered by name ascending in both
		// directions.
		if (_direction == ListSortDirection.Descending) result = -result;
		// The name tie-break keeps the order fixed for entries with equal values, since List.Sort
		// is not stable.
		return result != 0 ? result : CompareNames(a.Name, b.Name);
	}

	/// <summary>Wie im Explorer: Gross-/Kleinschreibung egal, Zahlen nach ihrem Wert.</summary>
	private static int CompareNames(string a, string b) =>
		string.Compare(a, b, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);
}
