/*
 * Checks byte formatting in 1024 steps, and that an entry's type text follows its kind and
 * extension unless it is set explicitly.
 */
using System.Globalization;
using TreeSize.Models;
using TreeSize.Services;

namespace TreeSize.Tests;

public class ModelTests
{
	[Fact]
	public void SizeFormatter_ZeigtStufenZu1024()
	{
		// Pins the culture so the decimal separator in the expected strings is fixed.
		CultureInfo.CurrentCulture = new CultureInfo("de-CH");
		Assert.Equal("512 B", SizeFormatter.Format(512));
		Assert.Equal("1023 B", SizeFormatter.Format(1023));
		Assert.Equal("1 KB", SizeFormatter.Format(1024));
		Assert.Equal("1.5 KB", SizeFormatter.Format(1536));
		// 1048575 bytes is 1023.999 KB, which rounds to 1024.0, so the loop moves on and the value
		// prints as 1 MB.
		Assert.Equal("1 MB", SizeFormatter.Format(1024 * 1024 - 1));
		Assert.Equal("2.3 GB", SizeFormatter.Format(2469606195));
		Assert.Equal("3 TB", SizeFormatter.Format(3L << 40));
		// TB is the last unit, so 2^51 bytes stay at 2048 TB.
		Assert.Equal("2048 TB", SizeFormatter.Format(2L << 50));
	}

	[Fact]
	public void FileSystemEntry_TypOhneDetailsAusDerArt()
	{
		Assert.Equal("Dateiordner", new FileSystemEntry { Kind = EntryKind.Folder, Name = "Bilder.2024" }.Details);
		Assert.Equal("TXT-Datei", new FileSystemEntry { Kind = EntryKind.File, Name = "notiz.txt" }.Details);
		Assert.Equal("Datei", new FileSystemEntry { Kind = EntryKind.File, Name = "Makefile" }.Details);
		Assert.Equal("Kein Datenträger", new FileSystemEntry { Kind = EntryKind.Drive, Details = "Kein Datenträger" }.Details);
	}
}
