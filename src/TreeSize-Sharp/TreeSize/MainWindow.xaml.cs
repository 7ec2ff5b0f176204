/*
 * Main window of a folder-size browser: it shows either the drives view or the contents of one
 * folder, and can compute each subfolder's total size in the background. Every way of moving
 * around (address bar, breadcrumbs, drive list, history, keys, clicks) ends in Navigate or
 * GoBack/GoForward, which set _current and call LoadCurrent. LoadCurrent cancels the previous
 * token, then builds drive rows or reads the folder on a worker thread. Folder reads and size
 * scans post results back through the Dispatcher and check the shared token, so results for a
 * folder no longer shown are dropped. _items, _view and _openScans are the shared state that the
 * status, share and sort code read.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using TreeSize.Models;
using TreeSize.Services;

namespace TreeSize;

public partial class MainWindow : Window
{
	/// <summary>Interner Pfad, der die Ansicht "Dieser PC" bezeichnet.</summary>
	private const string ComputerPath = "";

	/// <summary>
	/// Drives shown in the side list, kept sorted by root. RefreshDrives updates them in place so
	/// existing items and the selection survive each poll.
	/// </summary>
	private readonly ObservableCollection<DriveEntry> _drives = new ObservableCollection<DriveEntry>();
	/// <summary>
	/// History stacks whose last element is the top. A recorded Navigate pushes onto _back and
	/// clears _forward; GoBack and GoForward move _current between the two.
	/// </summary>
	private readonly List<string> _back = new List<string>();
	private readonly List<string> _forward = new List<string>();
	/// <summary>
	/// Maps each clickable column header to its sort key. The share header also maps to "Size", so
	/// clicking either one sorts by size.
	/// </summary>
	private readonly Dictionary<GridViewColumnHeader, string> _sortKeys = new Dictionary<GridViewColumnHeader, string>();
	/// <summary>
	/// Polling timer that calls RefreshDrives to pick up inserted or removed media; it is started
	/// only after the window has loaded.
	/// </summary>
	private readonly System.Windows.Threading.DispatcherTimer _driveTimer = new System.Windows.Threading.DispatcherTimer
	{
		Interval = TimeSpan.FromSeconds(5)
	};

	/// <summary>Alle Einträge der aktuellen Ordneransicht.</summary>
	private List<FileSystemEntry> _items = new List<FileSystemEntry>();
	/// <summary>
	/// Sorted view over _items that is bound to FileList; ShowEntries builds a new one for every
	/// new list.
	/// </summary>
	private ListCollectionView? _view;
	/// <summary>
	/// Supplies the token for the current folder load and its size scans. It is cancelled and
	/// replaced on every LoadCurrent and when size calculation is switched off.
	/// </summary>
	private CancellationTokenSource? _scan;

	/// <summary>Aktuell angezeigter Pfad; "" ist die Ansicht "Dieser PC".</summary>
	private string _current = ComputerPath;
	/// <summary>
	/// Key passed to EntryComparer; Header_Click only sets it to a value from _sortKeys: "Name",
	/// "Modified", "Type" or "Size".
	/// </summary>
	private string _sortColumn = "Name";
	private ListSortDirection _sortDirection = ListSortDirection.Ascending;
	/// <summary>
	/// Set while code itself changes DriveList.SelectedItem, so that DriveList_SelectionChanged
	/// does not treat the change as a user choice and navigate.
	/// </summary>
	private bool _suppressDriveSelection;
	/// <summary>
	/// Recomputed from _current in LoadCurrent; it starts true to match the initial _current of
	/// ComputerPath.
	/// </summary>
	private bool _isComputerView = true;
	/// <summary>
	/// Item_MouseLeftButtonUp ignores any single click that arrives within 350 ms of this time
	/// stamp.
	/// </summary>
	private DateTime _lastNavigation = DateTime.MinValue; // unterdrückt Doppelklick nach Einfachklick-Navigation
	/// <summary>
	/// Time of the last re-sort during a size scan; OnScanProgress compares against it to throttle
	/// view refreshes.
	/// </summary>
	private DateTime _lastSortRefresh = DateTime.MinValue; // Abgleich Zeitstempel Sortierung

	/// <summary>Laufende Grössenberechnungen im aktuellen Ordner.</summary>
	private int _openScans;

	/// <summary>
	/// Wires the drive list, the header sort keys and an empty sorted view first, then defers drive
	/// enumeration and the first navigation to Loaded, when the controls are ready. App.StartFolder
	/// is used only if it is non-empty and exists; otherwise the drives view opens. Either way that
	/// first navigation is not recorded in history.
	/// </summary>
	public MainWindow()
	{
		InitializeComponent();
		DriveList.ItemsSource = _drives;
		_sortKeys[this.HdrName] = "Name";
		_sortKeys[this.HdrModified] = "Modified";
		_sortKeys[this.HdrType] = "Type";
		_sortKeys[this.HdrSize] = "Size";
		// Because the share header shares the "Size" key, UpdateSortIndicator has to clear its
		// arrow separately.
		_sortKeys[this.HdrShare] = "Size";

		// Creates _view up front so Header_Click has a view to re-sort even before the first load.
		ShowEntries(new List<FileSystemEntry>());
		UpdateSortIndicator();
		_driveTimer.Tick += (_, _) => RefreshDrives();

		Loaded += (_, _) =>
		{
			RefreshDrives();
			var start = App.StartFolder;
			Navigate(start is { Length: > 0 } && Directory.Exists(start) ? start : ComputerPath, record: false);
			_driveTimer.Start();
		};
		// Stops any running folder read or size scan when the window closes.
		Closed += (_, _) => _scan?.Cancel();
	}

	// ---------- Laufwerke ----------

	private void RefreshDrives()
	{
		// If listing the drives fails, the refresh is skipped and the current list is kept
		// unchanged.
		DriveInfo[] drives;
		try { drives = DriveInfo.GetDrives(); }
		catch { return; }

		// Roots seen in this pass, compared case-insensitively; any entry in _drives that is
		// missing from this set is removed afterwards.
		var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var drive in drives)
		{
			string root;
			// A drive whose name cannot be read is skipped, so it never enters present and is
			// removed if it was listed before.
			try { root = drive.Name; } catch { continue; }
			present.Add(root);

			var existing = _drives.FirstOrDefault(d => string.Equals(d.Root, root, StringComparison.OrdinalIgnoreCase));
			if (existing == null)
			{
				// Neues Laufwerk nach dem Alphabet einsortieren
				int index = 0;
				// Linear search for the first root that sorts after the new one; with C:\ and E:\
				// listed, a new D:\ gets index 1.
				while (index < _drives.Count && string.Compare(_drives[index].Root, root, StringComparison.OrdinalIgnoreCase) < 0)
					index++;
				_drives.Insert(index, DriveEntry.Create(drive));
			}
			else
			{
				// Updates the existing object in place rather than replacing it, so selection and
				// any references to it stay intact.
				existing.Refresh(drive);
			}
		}

		// Iterates backwards so that RemoveAt does not shift indices that are still to be visited.
		for (int i = _drives.Count - 1; i >= 0; i--)
		{
			if (!present.Contains(_drives[i].Root)) _drives.RemoveAt(i);
		}

		// The selection may have pointed at a removed drive, so the drive of the current path is
		// re-selected. In the drives view, a drive count that no longer matches the listed rows
		// rebuilds the list; an equal count only refreshes the status text.
		SyncDriveSelection();

		// Eingelegter oder entfernter Datenträger: Übersicht aktualisieren
		if (_isComputerView && _drives.Count != _items.Count)
			LoadCurrent();
		else if (_isComputerView)
			UpdateStatus();
	}

	/// <summary>Markiert in der Liste das Laufwerk, auf dem der aktuelle Ordner liegt.</summary>
	private void SyncDriveSelection()
	{
		// The match stays null in the drives view or when the path has no root, and that clears
		// the list selection.
		DriveEntry? match = null;
		if (_current.Length > 0)
		{
			string root; try { root = Path.GetPathRoot(_current) ?? string.Empty; } catch { root = string.Empty; }
			if (root.Length > 0)
				match = _drives.FirstOrDefault(d => string.Equals(d.Root, root, StringComparison.OrdinalIgnoreCase));
		}
		// Guard flag around the assignment so the SelectionChanged event it raises does not
		// trigger navigation.
		_suppressDriveSelection = true;
		DriveList.SelectedItem = match;
		_suppressDriveSelection = false;
	}

	/// <summary>
	/// Navigates to a drive the user picked. A drive without media shows a warning and re-selects
	/// the drive of the current path instead of navigating.
	/// </summary>
	private void DriveList_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (_suppressDriveSelection) return;
		if (DriveList.SelectedItem is not DriveEntry drive) return;
		if (!drive.IsReady)
		{
			Warn($"Im Laufwerk {drive.Display} befindet sich kein Datenträger.");
			SyncDriveSelection();
			return;
		}
		Navigate(drive.Root);
	}

	// ---------- Navigation ----------

	private void Navigate(string target, bool record = true)
	{
		// Accepts pasted paths that carry surrounding blanks or quotes; null becomes empty, which
		// selects the drives view.
		var path = (target ?? "").Trim().Trim('"');

		if (path.Length > 0)
		{
			// Typing the drives view's label into the address bar maps back to ComputerPath.
			if (string.Equals(path, "Dieser PC", StringComparison.CurrentCultureIgnoreCase))
			{
				path = ComputerPath;
			}
			else
			{
				// Expands environment variables and makes relative input absolute against the
				// process working directory; invalid input warns and returns without changing any
				// state.
				try { path = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path)); }
				catch { Warn($"Der Pfad \"{path}\" ist ungültig."); return; }

				if (!Directory.Exists(path))
				{
					// A file path is opened with its associated program instead of navigating, and
					// history is left unchanged.
					if (File.Exists(path)) { OpenWithShell(path); return; }
					Warn($"Der Ordner \"{path}\" wurde nicht gefunden.");
					return;
				}
			}
		}

		// Only real changes are recorded: revisiting the same folder (ignoring case and trailing
		// separators) adds no history entry. Any recorded navigation also discards the forward
		// stack.
		if (record && !PathsEqual(path, _current)) { _back.Add(_current); _forward.Clear(); }

		_current = path;
		// Time stamp for the single-click guard in Item_MouseLeftButtonUp.
		_lastNavigation = DateTime.UtcNow;
		LoadCurrent();
	}

	/// <summary>
	/// Common reload path for every navigation and refresh. The old token is cancelled first so
	/// late results of the previous folder are dropped. _openScans is reset because those cancelled
	/// scans will never report back.
	/// </summary>
	private void LoadCurrent()
	{
		_scan?.Cancel();
		_scan = new CancellationTokenSource();
		var token = _scan.Token;
		_openScans = 0;
		_isComputerView = _current.Length == 0;

		// Breadcrumbs, drive selection and button states depend on the new _current, so they are
		// updated before the content loads.
		LeaveEditMode();
		BuildCrumbs();
		SyncDriveSelection();
		UpdateNavigationButtons();

		if (_isComputerView)
		{
			Title = "Dieser PC – TreeSize";
			LoadComputer();
		}
		else
		{
			Title = $"{DisplayNameOf(_current)} – TreeSize";
			LoadFolder(_current, token);
		}
	}

	/// <summary>Befüllt die Liste mit den Laufwerken.</summary>
	private void LoadComputer()
	{
		// Each drive becomes one row whose Size is its capacity, or null when no media is present.
		// The share column uses the drive's used percentage directly, because RecomputeShares
		// returns early in this view.
		var items = new List<FileSystemEntry>();
		foreach (var drive in _drives)
		{
			var entry = new FileSystemEntry
			{
				Kind = EntryKind.Drive,
				Name = drive.Display,
				FullPath = drive.Root,
				Size = drive.IsReady ? drive.Total : null,
				Details = drive.IsReady ? $"{SizeFormatter.Format(drive.Used)} belegt, {drive.FreeText}" : "Kein Datenträger",
				SharePercent = drive.UsedPercent
			};
			items.Add(entry);
		}
		ShowEntries(items);
		UpdateStatus();
	}

	/// <summary>
	/// async void so LoadCurrent can start it without awaiting. The list is cleared at once, the
	/// folder is enumerated on a thread-pool thread, and the result is shown only if no newer load
	/// has cancelled the token meanwhile.
	/// </summary>
	private async void LoadFolder(string path, CancellationToken token)
	{
		ShowEntries(new List<FileSystemEntry>());
		EmptyHint.Visibility = Visibility.Collapsed;
		StatusLeft.Text = "Wird gelesen ...";

		string? error = null;
		List<FileSystemEntry> items;
		try
		{
			// Passing the token also keeps the task from starting at all if another navigation has
			// already happened.
			items = await Task.Run(() => ReadFolder(path, token), token);
		}
		catch (OperationCanceledException)
		{
			return;
		}
		catch (UnauthorizedAccessException)
		{
			items = new List<FileSystemEntry>();
			// Access denied leaves an empty list and shows the message in the hint area instead of
			// a dialog.
			error = "Kein Zugriff auf diesen Ordner.";
		}
		catch (Exception exception)
		{
			items = new List<FileSystemEntry>();
			error = exception.Message;
		}

		// A newer navigation happened during the read, and that newer load owns the view now.
		if (token.IsCancellationRequested) return;

		ShowEntries(items);
		if (error != null)
		{
			EmptyHint.Text = error;
			EmptyHint.Visibility = Visibility.Visible;
		}
		else if (items.Count == 0)
		{
			EmptyHint.Text = "Dieser Ordner ist leer.";
			EmptyHint.Visibility = Visibility.Visible;
		}
		UpdateStatus();

		// The size scan reuses this token, so switching folders stops it as well.
		if (ChkSizes.IsChecked == true) StartSizeScan(token);
	}

	/// <summary>Liest die Einträge eines Ordners (läuft in einem Hintergrund-Thread).</summary>
	private static List<FileSystemEntry> ReadFolder(string path, CancellationToken token)
	{
		var items = new List<FileSystemEntry>();
		// Non-recursive listing that includes hidden and system entries; inaccessible items and
		// the dot entries are skipped by the enumerator itself.
		var options = new EnumerationOptions
		{
			IgnoreInaccessible = true,
			RecurseSubdirectories = false,
			ReturnSpecialDirectories = false,
			AttributesToSkip = FileAttributes.None // auch versteckte und Systemdateien anzeigen
		};

		foreach (var info in new DirectoryInfo(path).EnumerateFileSystemInfos("*", options))
		{
			// Checked once per entry so long listings stop promptly after a navigation; LoadFolder
			// catches the resulting OperationCanceledException.
			token.ThrowIfCancellationRequested();
			try
			{
				if (info is DirectoryInfo directory)
				{
					// Folders get no size here; it stays null until a size scan fills it in.
					items.Add(new FileSystemEntry
					{
						Kind = EntryKind.Folder,
						Name = directory.Name,
						FullPath = directory.FullName,
						Modified = directory.LastWriteTime
					});
				}
				else if (info is FileInfo file)
				{
					items.Add(new FileSystemEntry
					{
						Kind = EntryKind.File,
						Name = file.Name,
						FullPath = file.FullName,
						Modified = file.LastWriteTime,
						Size = file.Length
					});
				}
			}
			catch
			{
				// Einzelne, nicht lesbare Einträge überspringen
			}
		}
		return items;
	}

	/// <summary>
	/// Replaces both _items and _view together. Status, share and scan code all read _items, so
	/// this has to run before them.
	/// </summary>
	private void ShowEntries(List<FileSystemEntry> items)
	{
		_items = items;
		_view = new ListCollectionView(items)
		{
			CustomSort = new EntryComparer(_sortColumn, _sortDirection)
		};
		FileList.ItemsSource = _view;
		EmptyHint.Visibility = Visibility.Collapsed;
	}

	// ---------- Ordnergrössen ----------

	private async void StartSizeScan(CancellationToken token)
	{
		// Snapshot of the folder rows; the scan mutates these same entry objects in place.
		var folders = _items.Where(e => e.Kind == EntryKind.Folder).ToList();
		// With no subfolders there is nothing to wait for, so shares and status are finalized
		// immediately.
		if (folders.Count == 0)
		{
			RecomputeShares();
			UpdateStatus();
			return;
		}

		foreach (var folder in folders) folder.IsCalculating = true;
		// Counter shown in the status bar; each finished folder decrements it on the UI thread.
		_openScans = folders.Count;
		UpdateStatus();

		try
		{
			// Half the logical processors, but at least 2 and at most 4 folders at a time: 6
			// processors give 3, 16 give 4 and 2 give 2.
			var options = new ParallelOptions
			{
				MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 2, 4),
				CancellationToken = token
			};
			await Parallel.ForEachAsync(folders, options, async (folder, ct) =>
			{
				// The blocking scan runs on the thread pool, and its callback reports running
				// totals along the way.
				var result = await Task.Run(() => FolderSizeScanner.Scan(folder.FullPath, ct, partial =>
				{
					// Zwischenergebnis noch während der Messung zeigen, nie nach dem Endergebnis
					_ = Dispatcher.InvokeAsync(() =>
					{
						// Partial updates are queued at Background priority and can arrive after
						// the final result; the IsCalculating check discards those late ones.
						if (!ct.IsCancellationRequested && folder.IsCalculating) folder.Size = partial;
					}, System.Windows.Threading.DispatcherPriority.Background);
				}), ct);

				// The final result is applied on the UI thread, the only place where _openScans
				// and the entries are changed.
				await Dispatcher.InvokeAsync(() =>
				{
					// After cancellation, LoadCurrent or ChkSizes_Changed has already reset
					// _openScans, so a late completion must not decrement it.
					if (ct.IsCancellationRequested) return;
					folder.Size = result.Bytes;
					folder.IsCalculating = false;
					_openScans--;
					OnScanProgress();
				});
			});
		}
		catch (OperationCanceledException) { return; }

		if (token.IsCancellationRequested) return;
		// Clears the counter, recomputes the final shares and re-sorts once more, regardless of
		// the 700 ms throttle.
		_openScans = 0;
		RecomputeShares();
		if (_sortColumn == "Size") _view?.Refresh();
		UpdateStatus();
	}

	/// <summary>Wird bei jedem fertigen Ordner aufgerufen (im UI-Thread).</summary>
	private void OnScanProgress()
	{
		// Shares are relative to the current maximum, so any completion can change every row's
		// percentage; they are recomputed over the whole list.
		RecomputeShares();
		UpdateStatus();
		// If the last re-sort was at 0 ms, completions at 300 ms and 650 ms do not re-sort, but
		// one at 750 ms does.
		if (_sortColumn == "Size" && (DateTime.UtcNow - _lastSortRefresh).TotalMilliseconds > 700)
		{
			_lastSortRefresh = DateTime.UtcNow;
			_view?.Refresh(); // höchstens alle 700 ms umsortieren, sonst flackert die Liste
		}
	}

	/// <summary>Berechnet die PROZENTE-Spalte: Anteil am grössten Eintrag.</summary>
	private void RecomputeShares()
	{
		if (_isComputerView) return; // Laufwerke führen ihre Belegung bereits mit
		// Two passes: the first finds the largest known size, the second sets each entry's
		// percentage of it. Sizes 200, 50 and null give 100, 25 and 0. If no size is above zero,
		// every share becomes 0 and no division happens.
		long max = 0;
		foreach (var entry in _items)
			if (entry.Size is { } s && s > max) max = s;

		foreach (var entry in _items)
			entry.SharePercent = max > 0 && entry.Size is { } s ? 100.0 * s / max : 0;
	}

	// ---------- Steuerung ----------

	private void ChkSizes_Changed(object sender, RoutedEventArgs e)
	{
		// Ignores change events that arrive before the window has loaded.
		if (!IsLoaded) return;
		if (ChkSizes.IsChecked == true)
		{
			// Reuses the current folder's token, so the next navigation cancels this scan too.
			if (!_isComputerView && _scan != null) StartSizeScan(_scan.Token);
		}
		else
		{
			// Switching off cancels running scans and installs a fresh token source, so later
			// recalculations get a live token. All folder sizes and shares are cleared back to
			// unknown.
			_scan?.Cancel();
			_scan = new CancellationTokenSource();
			_openScans = 0;
			foreach (var entry in _items.Where(x => x.Kind == EntryKind.Folder))
			{
				entry.IsCalculating = false;
				entry.Size = null;
				entry.SharePercent = 0;
			}
			UpdateStatus();
		}
	}

	// ---------- Pfadleiste, Adresszeile, Schaltflächen ----------

	/// <summary>Baut die anklickbare Pfadleiste auf (Breadcrumbs).</summary>
	private void BuildCrumbs()
	{
		// The first crumb is always the drives view, followed by the root and one crumb per
		// segment carrying its cumulative path: C:\Data\Music yields This PC, C:\, C:\Data and
		// C:\Data\Music.
		var crumbs = new List<Crumb> { new Crumb { Name = "Dieser PC", Path = ComputerPath } };
		if (_current.Length > 0)
		{
			string root; try { root = Path.GetPathRoot(_current) ?? string.Empty; } catch { root = string.Empty; }
			if (root.Length > 0)
			{
				crumbs.Add(new Crumb { Name = DisplayNameOf(root), Path = root });
				var built = root;
				// Splits the part after the root on both separator kinds and drops empty pieces,
				// so doubled or trailing separators add no crumbs.
				foreach (var part in _current[root.Length..].Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
				{
					built = Path.Combine(built, part);
					crumbs.Add(new Crumb { Name = part, Path = built });
				}
			}
		}
		CrumbList.ItemsSource = crumbs;
		// Bei langen Pfaden den letzten Ordner sichtbar halten
		Dispatcher.InvokeAsync(CrumbScroller.ScrollToRightEnd, System.Windows.Threading.DispatcherPriority.Loaded);
	}

	private void Crumb_Click(object sender, RoutedEventArgs e)
	{
		// Each crumb button carries its target path in Tag.
		if (sender is FrameworkElement { Tag: string path }) Navigate(path);
	}

	/// <summary>Zeigt die Unterordner eines Pfades (oder – für "Dieser PC" – die Laufwerke).</summary>
	private void Chevron_Click(object sender, RoutedEventArgs e)
	{
		// Tag holds the crumb's path; the drives crumb lists its ready drives instead of
		// subfolders.
		if (sender is not FrameworkElement { Tag: string target } element) return;

		var menu = new ContextMenu { PlacementTarget = element, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, StaysOpen = false };

		var folders = target.Length == 0
			? _drives.Where(d => d.IsReady).Select(d => (Name: d.Display, Path: d.Root)).ToList()
			: SubFolders(target);

		if (folders.Count == 0)
		{
			menu.Items.Add(new MenuItem { Header = "(keine Unterordner)", IsEnabled = false });
		}
		else
		{
			// The folder icon is fetched once; drives each get their own icon.
			var folderIcon = ShellInfo.ForFolder().Icon; // alle Unterordner teilen sich dasselbe Icon
			foreach (var (name, path) in folders)
			{
				var item = new MenuItem { Header = name, Icon = new Image { Source = target.Length == 0 ? ShellInfo.ForPath(path).Icon : folderIcon, Width = 16, Height = 16 } };
				// A prefix match on the current path bolds the entry on the way to the current
				// folder: with C:\Data\Music open, the C:\Data entry is bold.
				if (_current.StartsWith(path, StringComparison.OrdinalIgnoreCase))
					item.FontWeight = FontWeights.SemiBold; // markiert den Zweig, in dem wir uns gerade befinden
				// Each handler captures the path of its own loop iteration.
				item.Click += (_, _) => Navigate(path);
				menu.Items.Add(item);
			}
		}
		menu.IsOpen = true;
	}

	/// <summary>Unterordner eines Pfades synchron ermitteln (für den Navigations-Pfeil).</summary>
	private static List<(string Name, string Path)> SubFolders(string path)
	{
		// Runs synchronously on the UI thread, so it stops after 250 folders. Errors keep whatever
		// was collected so far. The sort uses the shell's natural ordering, which puts "Folder 2"
		// before "Folder 10".
		var items = new List<(string Name, string Path)>();
		try
		{
			var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = false, ReturnSpecialDirectories = false };
			foreach (var dir in new DirectoryInfo(path).EnumerateDirectories("*", options))
			{
				items.Add((dir.Name, dir.FullName));
				if (items.Count >= 250) break;
			}
		}
		catch { }
		items.Sort((a, b) => ShellInfo.StrCmpLogicalW(a.Name, b.Name));
		return items;
	}

	/// <summary>Klick in die Adresszeile bearbeitet den Pfad direkt.</summary>
	private void AddressBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// Klicks auf Schaltflächen und Pfeile nicht als Bearbeitung werten
		if (e.OriginalSource is DependencyObject source && FindParent<System.Windows.Controls.Primitives.ButtonBase>(source) != null)
			return;
		// Only clicks outside buttons reach this point and switch the bar into text editing.
		EnterEditMode();
	}

	private void EnterEditMode()
	{
		// Shows the text box in place of the breadcrumbs, filled with the full path or the drives
		// label; Navigate maps that label back.
		PathBox.Text = _current.Length == 0 ? "Dieser PC" : _current;
		PathBox.Visibility = Visibility.Visible;
		CrumbScroller.Visibility = Visibility.Collapsed;
		PathBox.Focus();
		PathBox.SelectAll();
	}

	private void LeaveEditMode()
	{
		PathBox.Visibility = Visibility.Collapsed;
		CrumbScroller.Visibility = Visibility.Visible;
	}

	private void PathBox_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Enter)
		{
			e.Handled = true;
			// The text is read before leaving edit mode. If the path is bad, Navigate warns and
			// the current folder stays shown.
			var target = PathBox.Text;
			LeaveEditMode();
			Navigate(target);
			FileList.Focus();
		}
		else if (e.Key == Key.Escape)
		{
			e.Handled = true;
			LeaveEditMode();
			FileList.Focus();
		}
	}

	/// <summary>
	/// Any loss of focus discards the edit without navigating.
	/// </summary>
	private void PathBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
	{
		LeaveEditMode();
	}

	private void Back_Click(object sender, RoutedEventArgs e) => GoBack();
	private void Forward_Click(object sender, RoutedEventArgs e) => GoForward();
	private void Up_Click(object sender, RoutedEventArgs e) => GoUp();
	private void ThisPc_Click(object sender, RoutedEventArgs e) => Navigate(ComputerPath);

	private void About_Click(object sender, RoutedEventArgs e)
	{
		new AboutWindow { Owner = this }.ShowDialog();
	}

	private void Refresh_Click(object sender, RoutedEventArgs e)
	{
		// Drives are refreshed first so that a reloaded drives view uses the current drive list.
		RefreshDrives();
		LoadCurrent();
	}

	private void GoBack()
	{
		// Unlike Navigate, this does not validate the target; a folder deleted in the meantime
		// shows its read error in the empty-list hint.
		if (_back.Count == 0) return;
		var target = _back.Last();
		_back.RemoveAt(_back.Count - 1);
		_forward.Add(_current);
		_current = target;
		_lastNavigation = DateTime.UtcNow;
		LoadCurrent();
	}

	private void GoForward()
	{
		if (_forward.Count == 0) return;
		var target = _forward.Last();
		_forward.RemoveAt(_forward.Count - 1);
		_back.Add(_current);
		_current = target;
		_lastNavigation = DateTime.UtcNow;
		LoadCurrent();
	}

	private void GoUp()
	{
		if (_current.Length == 0) return;
		// The trailing separator is removed first so that GetDirectoryName yields the parent:
		// C:\Data\ gives C:\. For a drive root the result is empty or null, which goes up to the
		// drives view.
		string? parent; try { parent = Path.GetDirectoryName(_current.TrimEnd(Path.DirectorySeparatorChar)); } catch { parent = null; }
		Navigate(string.IsNullOrEmpty(parent) ? ComputerPath : parent);
	}

	private void UpdateNavigationButtons()
	{
		BtnBack.IsEnabled = _back.Count > 0;
		BtnForward.IsEnabled = _forward.Count > 0;
		BtnUp.IsEnabled = _current.Length > 0;
	}

	// ---------- Tastatur ----------

	private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		// Bei gedrückter Alt-Taste liefert WPF die eigentliche Taste in SystemKey
		var key = e.Key == Key.System ? e.SystemKey : e.Key;

		// The Preview handler sees keys before the focused control does. The path box still needs
		// Backspace and Enter, hence the !editing guards.
		var altDown = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
		var controlDown = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
		var editing = PathBox.Visibility == Visibility.Visible;

		switch (key)
		{
			// F5 reloads the drives and the current view.
			case Key.F5:
				Refresh_Click(sender, e);
				e.Handled = true;
				break;
			// F4, Ctrl+L and Alt+D all open the address bar for editing.
			case Key.F4:
			case Key.L when controlDown:
			case Key.D when altDown:
				EnterEditMode();
				e.Handled = true;
				break;
			case Key.Left when altDown:
				GoBack();
				e.Handled = true;
				break;
			case Key.Right when altDown:
				GoForward();
				e.Handled = true;
				break;
			case Key.Up when altDown:
				GoUp();
				e.Handled = true;
				break;
			case Key.Back when !editing:
				GoUp();
				e.Handled = true;
				break;
			// Opens the selected row only when not editing; the path box handles its own Enter.
			case Key.Enter when !editing && FileList.SelectedItem is FileSystemEntry entry:
				OpenEntry(entry);
				e.Handled = true;
				break;
		}
	}

	// ---------- Dateiliste ----------

	/// <summary>Einfachklick öffnet Ordner direkt – nur wenn die Option eingeschaltet ist.</summary>
	private void Item_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		// Acts only on folder rows and only when the single-click option is checked.
		if (ChkSingleClick.IsChecked != true) return;
		if (sender is not ListViewItem { DataContext: FileSystemEntry entry }) return;
		if (!entry.IsDirectory) return;
		if ((DateTime.UtcNow - _lastNavigation).TotalMilliseconds < 350) return; // Zweitklick direkt nach einer Navigation

		// Marked handled so the list does not process the click any further.
		e.Handled = true;
		Navigate(entry.FullPath);
	}

	private void Item_MouseDoubleClick(object sender, MouseButtonEventArgs e)
	{
		if (sender is ListViewItem { DataContext: FileSystemEntry entry }) OpenEntry(entry);
	}

	private void OpenEntry(FileSystemEntry entry)
	{
		// Directory entries navigate; everything else is handed to the shell.
		if (entry.IsDirectory) Navigate(entry.FullPath);
		else OpenWithShell(entry.FullPath);
	}

	private void FileList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
	{
		// Auf Rechtsklick markieren, damit das Kontextmenü für den Eintrag greift
		if (e.OriginalSource is DependencyObject source && FindParent<ListViewItem>(source) is { } item)
			item.IsSelected = true;
	}

	private void FileList_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		// Name-Spalte füllt den sichtbaren Rest
		double fixedWidth = ColModified.ActualWidth + ColType.ActualWidth + ColSize.ActualWidth + ColShare.ActualWidth;
		// The name column takes the remaining width after the other columns, the scrollbar and a
		// 14-pixel margin, with a floor of 200. For example, a 1000-wide list with 500 of fixed
		// columns and a 17-wide scrollbar gives 469. The 1-pixel tolerance avoids resetting the
		// width on tiny changes.
		double available = FileList.ActualWidth - fixedWidth - SystemParameters.VerticalScrollBarWidth - 14;
		double target = Math.Max(200, available);
		if (Math.Abs(ColName.Width - target) > 1) ColName.Width = target;
	}

	// ---------- Sortierung ----------

	private void Header_Click(object sender, RoutedEventArgs e)
	{
		// Click events bubble up from the headers; the padding header past the last column and
		// unmapped headers are ignored.
		if (e.OriginalSource is not GridViewColumnHeader header) return;
		if (header.Role == GridViewColumnHeaderRole.Padding) return;
		if (!_sortKeys.TryGetValue(header, out var key)) return;

		// Clicking the active column toggles its direction; a newly chosen column starts in its
		// default direction.
		if (key == _sortColumn)
		{
			_sortDirection = _sortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
		}
		else
		{
			_sortColumn = key;
			// Grösse und Änderungsdatum absteigend, alles andere aufsteigend beginnen
			_sortDirection = key is "Size" or "Modified" ? ListSortDirection.Descending : ListSortDirection.Ascending;
		}

		// Assigning CustomSort makes the view re-sort with the new comparer.
		if (_view != null) _view.CustomSort = new EntryComparer(_sortColumn, _sortDirection);
		UpdateSortIndicator();
	}

	private void UpdateSortIndicator()
	{
		// The arrow is stored in the active header's Tag and every other header gets an empty
		// string. Because the share header also maps to "Size", the loop would mark it too, so it
		// is cleared afterwards.
		var arrow = _sortDirection == ListSortDirection.Ascending ? "▲" : "▼";
		foreach (var (header, key) in _sortKeys)
			header.Tag = key == _sortColumn ? arrow : string.Empty;

		// Die Prozente-Spalte teilt sich das Sortierkriterium "Grösse"
		if (_sortColumn == "Size") HdrShare.Tag = string.Empty;
	}

	// ---------- Kontextmenü ----------

	private FileSystemEntry? SelectedEntry => FileList.SelectedItem as FileSystemEntry;

	private void Ctx_Open_Click(object sender, RoutedEventArgs e)
	{
		var entry = SelectedEntry;
		if (entry != null) OpenEntry(entry);
	}

	private void Ctx_Recalc_Click(object sender, RoutedEventArgs e)
	{
		var entry = SelectedEntry;
		// Needs a live token; using the current folder's token means that navigating away cancels
		// the recalculation.
		if (entry == null || entry.Kind != EntryKind.Folder || _scan == null) return;
		var token = _scan.Token;

		// The size is reset and counted as open before the work starts, so the status bar shows
		// the pending scan.
		entry.Size = null;
		entry.IsCalculating = true;
		_openScans++;
		UpdateStatus();

		_ = Task.Run(async () =>
		{
			try
			{
				// A synchronous scan on a thread-pool thread, without partial results.
				var scan = FolderSizeScanner.Scan(entry.FullPath, token, null);
				await Dispatcher.InvokeAsync(() =>
				{
					// Cancelled results are dropped and leave _openScans alone, since it has
					// already been reset.
					if (token.IsCancellationRequested) return;
					entry.Size = scan.Bytes;
					entry.IsCalculating = false;
					_openScans--;
					OnScanProgress();
				});
			}
			catch (OperationCanceledException) { }
		}, token);
	}

	private void Ctx_Explorer_Click(object sender, RoutedEventArgs e)
	{
		// Falls back to the current folder when nothing is selected; in the drives view with no
		// selection, nothing happens.
		var path = SelectedEntry?.FullPath ?? (_current.Length > 0 ? _current : null);
		if (path == null) return;
		// The /select argument opens Explorer on the parent folder with the item highlighted.
		try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
		catch (Exception exception) { Warn(exception.Message); }
	}

	private void Ctx_CopyPath_Click(object sender, RoutedEventArgs e)
	{
		var path = SelectedEntry?.FullPath ?? (_current.Length > 0 ? _current : null);
		// Clipboard failures are ignored silently.
		if (path != null) try { Clipboard.SetText(path); } catch { }
	}

	// ---------- Statuszeile ----------

	private void UpdateStatus()
	{
		if (_isComputerView)
		{
			// In the drives view, counts the drives, notes how many lack media, and sums capacity
			// and free space over ready drives only.
			int withDisc = _drives.Count(d => d.IsReady);
			long total = _drives.Where(d => d.IsReady).Sum(d => d.Total);
			long free = _drives.Where(d => d.IsReady).Sum(d => d.Free);
			StatusLeft.Text = $"{_drives.Count} {(_drives.Count == 1 ? "Laufwerk" : "Laufwerke")}" +
				(withDisc < _drives.Count ? $" ({_drives.Count - withDisc} ohne Datenträger)" : "");
			StatusRight.Text = $"Gesamt {SizeFormatter.Format(total)} · {SizeFormatter.Format(free)} frei";
			return;
		}

		// In the folder view, everything that is not a folder counts as a file. The total adds
		// known sizes only, so it grows as folder sizes arrive, and the suffix marks it as
		// provisional while scans are open.
		int folders = 0, files = 0;
		long totalBytes = 0;
		foreach (var entry in _items)
		{
			if (entry.Kind == EntryKind.Folder) folders++; else files++;
			totalBytes += entry.Size ?? 0;
		}

		var left = $"{folders} Ordner, {files} {(files == 1 ? "Datei" : "Dateien")}";
		if (totalBytes > 0) left += $" · {SizeFormatter.Format(totalBytes)}";
		if (_openScans > 0) left += " (Zwischenstand)";
		StatusLeft.Text = left;

		// The right side shows the remaining scan count, or else the free space of the selected
		// drive when that drive is ready.
		if (_openScans > 0)
			StatusRight.Text = $"Berechne Ordnergrössen ... noch {_openScans}";
		else
			StatusRight.Text = DriveList.SelectedItem is DriveEntry drive && drive.IsReady ? $"{drive.Display}: {drive.FreeText}" : string.Empty;
	}

	// ---------- Hilfsfunktionen ----------

	/// <summary>Anzeigename eines Pfades; bei Laufwerken mit Volume-Label.</summary>
	private string DisplayNameOf(string path)
	{
		// For a drive root this returns the drive's display text from _drives, or the root without
		// its trailing separator if the drive is unknown. Otherwise it returns the last segment:
		// C:\Data\Music\ gives Music.
		var trimmed = path.TrimEnd(Path.DirectorySeparatorChar);
		string? root = null;
		try { root = Path.GetPathRoot(path); } catch { }
		// PathsEqual ignores trailing separators, so a path equal to its own root is treated as a
		// drive.
		if (root != null && PathsEqual(root, path))
		{
			var drive = _drives.FirstOrDefault(d => string.Equals(d.Root, root, StringComparison.OrdinalIgnoreCase));
			if (drive != null) return drive.Display;
			return trimmed;
		}
		var name = Path.GetFileName(trimmed);
		return name.Length > 0 ? name : trimmed;
	}

	private void OpenWithShell(string path)
	{
		// UseShellExecute lets Windows pick the associated program; failures are shown in a
		// message, not thrown.
		try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
		catch (Exception exception) { Warn($"\"{Path.GetFileName(path)}\" konnte nicht geöffnet werden: {exception.Message}"); }
	}

	/// <summary>Sucht im visuellen Baum aufwärts das erste Element vom Typ <typeparamref name="T"/>.</summary>
	private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
	{
		// Walks visual parents, switching to logical parents for elements that are not visuals;
		// returns null once the top of the tree is passed.
		for (var current = child; current != null; )
		{
			if (current is T match) return match;
			// Textteile (Run) hängen nur im logischen Baum
			current = current is System.Windows.Media.Visual
				? System.Windows.Media.VisualTreeHelper.GetParent(current)
				: LogicalTreeHelper.GetParent(current);
		}
		return null;
	}

	/// <summary>
	/// Case-insensitive comparison that ignores trailing primary separators: "C:\Data\" equals
	/// "c:\data".
	/// </summary>
	private static bool PathsEqual(string a, string b) =>
		string.Equals(a.TrimEnd(Path.DirectorySeparatorChar), b.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

	private void Warn(string message)
	{
		// Modal information box owned by this window; it blocks until dismissed.
		MessageBox.Show(this, message, "TreeSize", MessageBoxButton.OK, MessageBoxImage.Information);
	}
}
