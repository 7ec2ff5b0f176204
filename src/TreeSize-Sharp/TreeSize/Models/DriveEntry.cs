using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using TreeSize.Services;

namespace TreeSize.Models;

/// <summary>Ein Laufwerk in der Seitenleiste; wird alle paar Sekunden an Ort und Stelle aufgefrischt.</summary>
public class DriveEntry : INotifyPropertyChanged
{
	private string _label = string.Empty;
	private string _format = string.Empty;
	private DriveType _type;

	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>Wurzel des Laufwerks, z. B. "C:\".</summary>
	public string Root { get; private set; } = string.Empty;
	public bool IsReady { get; private set; }
	public long Total { get; private set; }
	public long Free { get; private set; }
	/// <summary>
	/// Both values are 0 for a drive that is not ready, so Used is 0 too.
	/// </summary>
	public long Used => Total - Free;
	/// <summary>
	/// The guard avoids dividing by zero for drives that are not ready.
	/// </summary>
	public double UsedPercent => Total > 0 ? 100.0 * Used / Total : 0;
	public bool ShowBar => IsReady;
	public ImageSource? Icon { get; private set; }

	/// <summary>"Label (C:)", ohne Label mit der Art des Laufwerks.</summary>
	public string Display => $"{(_label.Length > 0 ? _label : TypeName)} ({Root.TrimEnd(Path.DirectorySeparatorChar)})";
	public string Subtitle => _format.Length > 0 ? $"{TypeName} · {_format}" : TypeName;
	public string SizeText => IsReady ? $"{SizeFormatter.Format(Used)} von {SizeFormatter.Format(Total)} belegt" : "Kein Datenträger";
	public string FreeText => $"{SizeFormatter.Format(Free)} frei";

	private string TypeName => _type switch
	{
		DriveType.Fixed => "Lokaler Datenträger",
		DriveType.Removable => "Wechseldatenträger",
		DriveType.Network => "Netzlaufwerk",
		DriveType.CDRom => "CD-Laufwerk",
		_ => "Laufwerk"
	};

	public static DriveEntry Create(DriveInfo drive)
	{
		var entry = new DriveEntry();
		entry.Refresh(drive);
		return entry;
	}

	/// <summary>Liest den Zustand des Laufwerks neu; ohne Datenträger oder Zugriff gilt es als nicht bereit.</summary>
	public void Refresh(DriveInfo drive)
	{
		bool wasReady = IsReady;
		Root = drive.Name;
		_type = drive.DriveType;
		try
		{
			// Reading IsReady or the sizes can throw (no disk, access denied). The catch then
			// resets every field to the not-ready state.
			IsReady = drive.IsReady;
			Total = IsReady ? drive.TotalSize : 0;
			Free = IsReady ? drive.TotalFreeSpace : 0;
			_label = IsReady ? drive.VolumeLabel : string.Empty;
			_format = IsReady ? drive.DriveFormat : string.Empty;
		}
		catch
		{
			IsReady = false;
			Total = Free = 0;
			_label = _format = string.Empty;
		}

		// Ein eingelegter Datenträger bringt sein eigenes Symbol mit
		if (Icon == null || wasReady != IsReady) Icon = ShellInfo.ForPath(Root).Icon;
		// An empty property name tells bindings that every property may have changed, including
		// the computed ones.
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
	}
}
