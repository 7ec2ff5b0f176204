namespace TreeSize.Models;

/// <summary>Art eines Eintrags in der Liste.</summary>
public enum EntryKind
{
	/// <summary>
	/// Drives count as directories too (see IsDirectory).
	/// </summary>
	Drive,
	Folder,
	File
}
