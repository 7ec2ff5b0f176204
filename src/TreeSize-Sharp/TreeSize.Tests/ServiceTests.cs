/*
 * Builds real temporary folder trees to check the scanner's sums, cancellation, links and missing
 * folders, then checks the comparer's columns, directions and name tie-break.
 */
using System.ComponentModel;
using TreeSize.Models;
using TreeSize.Services;

namespace TreeSize.Tests;

public class ServiceTests
{
	[Fact]
	public void Scan_SummiertAlleEbenen()
	{
		var root = Directory.CreateTempSubdirectory("treesize-").FullName;
		try
		{
			File.WriteAllBytes(Path.Combine(root, "oben.bin"), new byte[100]);
			File.WriteAllBytes(Path.Combine(root, ".versteckt"), new byte[20]);
			var deep = Directory.CreateDirectory(Path.Combine(root, "a", "b")).FullName;
			File.WriteAllBytes(Path.Combine(root, "a", "mitte.bin"), new byte[300]);
			File.WriteAllBytes(Path.Combine(deep, "unten.bin"), new byte[5000]);

			// 100 + 20 + 300 + 5000 = 5420, summed across three levels including the dot-named
			// file.
			Assert.Equal(5420, FolderSizeScanner.Scan(root, CancellationToken.None, null).Bytes);
			// An already cancelled token makes the scan throw instead of returning a partial sum.
			Assert.Throws<OperationCanceledException>(() => FolderSizeScanner.Scan(root, new CancellationToken(true), null));
		}
		finally
		{
			Directory.Delete(root, true);
		}
	}

	[Fact]
	public void Scan_UeberspringtVerknuepfungenUndFehlendeOrdner()
	{
		var root = Directory.CreateTempSubdirectory("treesize-").FullName;
		try
		{
			File.WriteAllBytes(Path.Combine(root, "datei.bin"), new byte[64]);
			// A link back to the root would loop if followed; as a reparse point it is neither
			// entered nor counted, so only 64 bytes remain.
			Directory.CreateSymbolicLink(Path.Combine(root, "schleife"), root);

			Assert.Equal(64, FolderSizeScanner.Scan(root, CancellationToken.None, null).Bytes);
			// A missing path throws DirectoryNotFoundException, an IOException, which the scanner
			// catches, so it yields 0.
			Assert.Equal(0, FolderSizeScanner.Scan(Path.Combine(root, "fehlt"), CancellationToken.None, null).Bytes);
		}
		finally
		{
			Directory.Delete(root, true);
		}
	}

	/// <summary>
	/// Runs the non-generic comparer through List.Sort and returns the names in the resulting
	/// order.
	/// </summary>
	private static List<string> Sorted(string column, ListSortDirection direction, params FileSystemEntry[] entries)
	{
		var list = entries.ToList();
		var comparer = new EntryComparer(column, direction);
		list.Sort((a, b) => comparer.Compare(a, b));
		return list.Select(e => e.Name).ToList();
	}

	[Fact]
	public void EntryComparer_SpaltenUndRichtungen()
	{
		var entries = new[]
		{
			new FileSystemEntry { Kind = EntryKind.File, Name = "b.txt", Size = 10, Modified = new DateTime(2024, 1, 1) },
			new FileSystemEntry { Kind = EntryKind.Folder, Name = "Ordner", Size = null, Modified = new DateTime(2025, 1, 1) },
			new FileSystemEntry { Kind = EntryKind.File, Name = "a.zip", Size = 500, Modified = new DateTime(2023, 1, 1) },
			new FileSystemEntry { Kind = EntryKind.File, Name = "c.txt", Size = 10, Modified = null }
		};

		// Unmeasured size (null) sorts lowest; b.txt and c.txt tie at 10 and fall back to
		// ascending name.
		Assert.Equal(new[] { "Ordner", "b.txt", "c.txt", "a.zip" }, Sorted("Size", ListSortDirection.Ascending, entries));
		// Descending flips the column result but not the name tie-break, so b.txt still precedes
		// c.txt.
		Assert.Equal(new[] { "a.zip", "b.txt", "c.txt", "Ordner" }, Sorted("Size", ListSortDirection.Descending, entries));
		Assert.Equal(new[] { "Ordner", "b.txt", "a.zip", "c.txt" }, Sorted("Modified", ListSortDirection.Descending, entries));
		// Type compares the derived texts ZIP-Datei, TXT-Datei and Dateiordner.
		Assert.Equal(new[] { "a.zip", "b.txt", "c.txt", "Ordner" }, Sorted("Type", ListSortDirection.Descending, entries));
		Assert.Equal(new[] { "Ordner", "c.txt", "b.txt", "a.zip" }, Sorted("Name", ListSortDirection.Descending, entries));
	}

	[Fact]
	public void EntryComparer_NamenWieImExplorer()
	{
		var entries = new[]
		{
			new FileSystemEntry { Name = "Datei 10" },
			new FileSystemEntry { Name = "datei 2" },
			new FileSystemEntry { Name = "Datei 1" },
			new FileSystemEntry { Name = "Anhang" }
		};

		// Case is ignored and digits compare by value, so 2 comes before 10.
		Assert.Equal(new[] { "Anhang", "Datei 1", "datei 2", "Datei 10" }, Sorted("Name", ListSortDirection.Ascending, entries));
	}
}
