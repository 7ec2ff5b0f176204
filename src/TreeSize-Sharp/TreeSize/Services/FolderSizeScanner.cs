using System.Diagnostics;
using System.IO;
using System.IO.Enumeration;

namespace TreeSize.Services;

/// <summary>Misst die Grösse eines Ordners samt allen Unterordnern.</summary>
public static class FolderSizeScanner
{
	/// <summary>Abstand der Zwischenstände: jeder Aufruf geht an den UI-Thread.</summary>
	private const long ProgressIntervalMs = 250;

	/// <summary>Ergebnis einer Messung.</summary>
	public sealed class Result
	{
		/// <summary>Summe der Dateigrössen in Bytes.</summary>
		public long Bytes { get; init; }
	}

	/// <summary>
	/// Summiert alle Dateien unter <paramref name="path"/>, auch versteckte und Systemdateien.
	/// Nicht lesbare Ordner werden übersprungen, Verknüpfungen und Junctions nicht verfolgt.
	/// </summary>
	public static Result Scan(string path, CancellationToken token, Action<long>? progress)
	{
		// AttributesToSkip None includes hidden and system files, which the default options would
		// skip.
		var options = new EnumerationOptions
		{
			IgnoreInaccessible = true,
			RecurseSubdirectories = true,
			ReturnSpecialDirectories = false,
			AttributesToSkip = FileAttributes.None
		};

		long bytes = 0;
		var clock = Stopwatch.StartNew();
		try
		{
			var files = new FileSystemEnumerable<long>(path, (ref FileSystemEntry entry) => entry.Length, options)
			{
				ShouldIncludePredicate = (ref FileSystemEntry entry) => !entry.IsDirectory,
				ShouldRecursePredicate = (ref FileSystemEntry entry) => (entry.Attributes & FileAttributes.ReparsePoint) == 0
			};
			foreach (var length in files)
			{
				// Checking on every file lets cancellation stop a large folder quickly.
				token.ThrowIfCancellationRequested();
				bytes += length;
				// The callback fires at most once every 250 ms. The final sum comes only through
				// the result.
				if (progress != null && clock.ElapsedMilliseconds >= ProgressIntervalMs)
				{
					progress(bytes);
					clock.Restart();
				}
			}
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// Ordner verschwunden oder nicht lesbar: zählt mit dem bisher Gefundenen
		}
		// This catches cancellation that comes in when the folder is empty or when an exception
		// ended the loop early.
		token.ThrowIfCancellationRequested();
		return new Result { Bytes = bytes };
	}
}
