using System.ComponentModel;
using System.IO;

namespace TreeSize.Models;

/// <summary>Ein Laufwerk, Ordner oder eine Datei in der Liste.</summary>
public class FileSystemEntry : INotifyPropertyChanged
{
	private long? _size;
	private double _sharePercent;
	private bool _isCalculating;
	private string? _details;

	public event PropertyChangedEventHandler? PropertyChanged;

	public EntryKind Kind { get; set; }
	public string Name { get; set; } = string.Empty;
	public string FullPath { get; set; } = string.Empty;

	/// <summary>Änderungsdatum; Laufwerke haben keines.</summary>
	public DateTime? Modified { get; set; }

	/// <summary>Grösse in Bytes; null, solange ein Ordner nicht gemessen ist.</summary>
	public long? Size
	{
		get => _size;
		// Only Size, SharePercent and IsCalculating raise change notifications. Other properties
		// are meant to be set before binding.
		set { _size = value; OnPropertyChanged(nameof(Size)); }
	}

	/// <summary>Text der Spalte "Typ"; ohne gesetzten Wert der Typ des Eintrags.</summary>
	public string Details
	{
		// Any non-file kind without explicit details, including a drive, falls back to
		// "Dateiordner".
		get => _details ?? (Kind == EntryKind.File ? FileType(Name) : "Dateiordner");
		set => _details = value;
	}

	/// <summary>Anteil am grössten Eintrag, 0–100.</summary>
	public double SharePercent
	{
		get => _sharePercent;
		set { _sharePercent = value; OnPropertyChanged(nameof(SharePercent)); }
	}

	public bool IsCalculating
	{
		get => _isCalculating;
		set { _isCalculating = value; OnPropertyChanged(nameof(IsCalculating)); }
	}

	/// <summary>Laufwerke und Ordner lassen sich öffnen wie ein Ordner.</summary>
	public bool IsDirectory => Kind != EntryKind.File;

	private static string FileType(string name)
	{
		var extension = Path.GetExtension(name);
		// ".txt" gives "TXT-Datei". No extension, or a bare ".", gives "Datei".
		return extension.Length > 1 ? $"{extension[1..].ToUpperInvariant()}-Datei" : "Datei";
	}

	private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
