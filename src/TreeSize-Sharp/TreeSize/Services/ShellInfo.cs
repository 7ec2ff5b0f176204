/*
 * Fetches shell icons via SHGetFileInfo as frozen WPF images and exposes the shell's logical name
 * comparison. Load serves both factories: when no icon comes back it returns an instance with a
 * null Icon, otherwise it converts the icon and then frees the native handle.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TreeSize.Services;

/// <summary>Symbole und Sortierung der Windows-Shell.</summary>
public sealed class ShellInfo
{
	private const uint SHGFI_ICON = 0x100;
	/// <summary>
	/// Tells the shell to use the given attributes instead of touching the path, so ForFolder works
	/// for a name that does not exist.
	/// </summary>
	private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
	private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;

	/// <summary>
	/// Fixed 260- and 80-character buffers make the marshaled size match the native structure.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct SHFILEINFO
	{
		public IntPtr hIcon;
		public int iIcon;
		public uint dwAttributes;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
	}

	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

	[DllImport("user32.dll")]
	private static extern bool DestroyIcon(IntPtr hIcon);

	/// <summary>Vergleicht Namen wie der Explorer ("Datei 2" vor "Datei 10").</summary>
	[DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
	public static extern int StrCmpLogicalW(string psz1, string psz2);

	/// <summary>Symbol der Shell; null, wenn sie keines liefert.</summary>
	public ImageSource? Icon { get; private init; }

	/// <summary>Symbol eines Laufwerks, Ordners oder einer Datei.</summary>
	public static ShellInfo ForPath(string path) => Load(path, 0, SHGFI_ICON);

	/// <summary>Allgemeines Ordnersymbol, ohne dass ein Ordner existieren muss.</summary>
	public static ShellInfo ForFolder() => Load("Ordner", FILE_ATTRIBUTE_DIRECTORY, SHGFI_ICON | SHGFI_USEFILEATTRIBUTES);

	private static ShellInfo Load(string path, uint attributes, uint flags)
	{
		var info = new SHFILEINFO();
		if (SHGetFileInfo(path, attributes, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), flags) == IntPtr.Zero || info.hIcon == IntPtr.Zero)
			return new ShellInfo();
		try
		{
			var icon = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
			// Once frozen, the image can be used from threads other than the one that created it.
			icon.Freeze();
			return new ShellInfo { Icon = icon };
		}
		finally
		{
			// The caller owns the returned icon handle; freeing it in finally covers a failed
			// conversion too.
			DestroyIcon(info.hIcon);
		}
	}
}
