/*
 * Lists the DLLs of one folder on the left and shows, on the right, either the exports of the
 * selected DLL or a name search across every DLL in the folder. The shown rows can be copied or
 * saved as tab-separated text or CSV. Listing, export reading and searching each run on a worker
 * with their own CancellationTokenSource. Starting a job cancels the previous one of its kind, and
 * every UI callback checks its token first, so a stale result never overwrites a newer one.
 * _allDlls and _rightRows hold the unfiltered rows, and the filter boxes rebuild the views from
 * them. Settings edits go through GlobalSettings.Save, and _applyingSettings keeps this window's
 * own edits from starting a second folder load.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ExportFinder;

public partial class MainWindow : Window
{
    /// <summary>
    /// Exports shows one DLL's table. Search adds a DLL column, which the right filter and the text
    /// and CSV output then include.
    /// </summary>
    private enum RightMode { Exports, Search }

    /// <summary>
    /// Path is the full file path. Display is the path relative to the listed folder when listing
    /// recursively, otherwise just the file name; sorting and the left filter use Display.
    /// </summary>
    private sealed class DllItem
    {
        public required string Name { get; init; }
        public required string Path { get; init; }
        public required string Display { get; init; }
    }

    // All DLLs in the current folder (shown, filtered, in the left list).
    private List<DllItem> _allDlls = new();

    // The rows currently shown on the right (either one DLL's exports or a cross-folder search).
    private List<ExportRow> _rightRows = new();
    /// <summary>
    /// Read by the filter and by both output builders, so it must be set together with _rightRows.
    /// </summary>
    private RightMode _rightMode = RightMode.Exports;

    /// <summary>
    /// One source per job kind. Each is cancelled and replaced when a new job of that kind starts,
    /// so only the latest job's callbacks touch the UI.
    /// </summary>
    private CancellationTokenSource? _folderCts;
    private CancellationTokenSource? _exportsCts;
    private CancellationTokenSource? _searchCts;

    /// <summary>
    /// The folder last passed to LoadFolder. Search All and Refresh use it rather than PathBox,
    /// whose text the user may have edited without pressing Enter.
    /// </summary>
    private string _folder = "";
    /// <summary>
    /// True only while this window is saving settings, so OnSettingsChanged, raised during Save,
    /// skips navigating.
    /// </summary>
    private bool _applyingSettings;

    public MainWindow()
    {
        InitializeComponent();
        ThemeHelper.EnableDarkTitleBar(this);
        ThemeHelper.FitToWorkArea(this);
        VersionText.Text = "v" + UpdateChecker.CurrentText;
        ApplyFontSize(GlobalSettings.Instance.FontSize);
        RecursiveChk.IsChecked = GlobalSettings.Instance.Recursive;
        PathBox.Text = GlobalSettings.Instance.StartPath;
        GlobalSettings.Changed += OnSettingsChanged;

        // The first listing waits for the Loaded event; until then the left list stays empty.
        Loaded += (_, _) => LoadFolder(GlobalSettings.Instance.StartPath);
    }

    // ------------------------------------------------------------------ folder

    /// <summary>Loads the folder and fills the left list with every DLL found in it.</summary>
    private void LoadFolder(string path)
    {
        // Strips the quotes left by pasting a quoted path; a blank path leaves the current
        // listing untouched.
        path = (path ?? "").Trim().Trim('"');
        if (path.Length == 0) return;
        // Set even when the folder does not exist, so a later Search All reports the same missing
        // folder.
        _folder = path;
        PathBox.Text = path;

        // Read on the UI thread before the worker starts, because the worker must not touch
        // controls.
        bool recursive = RecursiveChk.IsChecked == true;

        // Cancels a listing still running, so its results are dropped at the token checks below.
        _folderCts?.Cancel();
        var cts = _folderCts = new CancellationTokenSource();
        var token = cts.Token;

        // Reset the right pane.
        _rightRows = new List<ExportRow>();
        ExportGrid.ItemsSource = null;
        RightTitle.Text = "Exports";
        ExportCount.Text = "0";
        RightHint.Text = "Select a DLL on the left to list its exports.";
        DllPathCol.Visibility = Visibility.Collapsed;

        DllCount.Text = "…";
        StatusText.Text = "Listing DLLs in " + path + (recursive ? " (recursive)" : "") + "…";

        // A missing folder is reported straight away and clears the left list, with no worker
        // started.
        if (!Directory.Exists(path))
        {
            _allDlls = new List<DllItem>();
            DllList.ItemsSource = null;
            DllCount.Text = "0";
            StatusText.Text = "Folder not found: " + path;
            return;
        }

        // The token passed to Task.Run only stops the task if it is already cancelled before it
        // starts; the checks inside stop it later.
        _ = Task.Run(() =>
        {
            var items = new List<DllItem>();
            foreach (var dll in EnumerateDlls(path, recursive))
            {
                if (token.IsCancellationRequested) return;
                var name = Path.GetFileName(dll);
                // For folder C:\X and file C:\X\sub\a.dll this gives "sub\a.dll", so DLLs with the
                // same name in different sub-folders stay distinct.
                var display = recursive ? Path.GetRelativePath(path, dll) : name;
                items.Add(new DllItem { Name = name, Path = dll, Display = display });
            }
            items.Sort((a, b) => string.Compare(a.Display, b.Display, System.StringComparison.OrdinalIgnoreCase));

            Dispatcher.Invoke(() =>
            {
                // Checked again on the UI thread, because a newer LoadFolder may have run after
                // the worker's last check.
                if (token.IsCancellationRequested) return;
                _allDlls = items;
                // Reapplies whatever text is still in the left search box to the new list.
                ApplyLeftFilter();
                StatusText.Text = $"{items.Count} DLL(s) in {path}{(recursive ? " (recursive)" : "")}.";
            });
        }, token);
    }

    /// <summary>Finds every .dll under the folder, surviving files that can't be enumerated.</summary>
    private static IEnumerable<string> EnumerateDlls(string path, bool recursive)
    {
        // IgnoreInaccessible skips entries that cannot be opened. Skipping reparse points keeps a
        // recursive walk from following junctions or links.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = recursive,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        IEnumerable<string>? files = null;
        // An error thrown while starting the enumeration of the root folder ends the sequence with
        // no items.
        try { files = Directory.EnumerateFiles(path, "*.dll", options); }
        catch { /* permission problem on the folder itself */ }
        if (files == null) yield break;

        foreach (var file in files)
        {
            // Only names whose extension is exactly .dll, in any letter case, are returned.
            if (file.EndsWith(".dll", System.StringComparison.OrdinalIgnoreCase))
                yield return file;
        }
    }

    /// <summary>
    /// Case-insensitive substring match on Display. When filtered, the count reads shown over
    /// total, e.g. "12 / 340"; when nothing is filtered out, it reads just the total.
    /// </summary>
    private void ApplyLeftFilter()
    {
        string f = LeftSearchBox.Text.Trim();
        IEnumerable<DllItem> shown = _allDlls;
        if (f.Length > 0)
            shown = _allDlls.Where(d => d.Display.Contains(f, System.StringComparison.OrdinalIgnoreCase));

        var list = shown.ToList();
        DllList.ItemsSource = list;
        DllCount.Text = list.Count == _allDlls.Count ? list.Count.ToString() : $"{list.Count} / {_allDlls.Count}";
    }

    /// <summary>Selecting a DLL lists its exports on the right.</summary>
    private void OnDllSelected(object sender, SelectionChangedEventArgs e)
    {
        // Also returns when the selection becomes empty, e.g. after the list is refiltered,
        // leaving the right pane as it was.
        if (DllList.SelectedItem is not DllItem item) return;
        LoadExports(item);
    }

    /// <summary>
    /// Reads one DLL's exports on a worker. Any exception from PeExports.Read becomes an empty row
    /// list, and its message is shown in the status line instead of the count. The result replaces
    /// whatever the right pane held, including search results.
    /// </summary>
    private void LoadExports(DllItem item)
    {
        _exportsCts?.Cancel();
        var cts = _exportsCts = new CancellationTokenSource();
        var token = cts.Token;

        StatusText.Text = "Reading exports of " + item.Name + "…";
        RightHint.Text = "";

        _ = Task.Run(() =>
        {
            List<ExportRow> rows;
            string? error = null;
            try { rows = PeExports.Read(item.Path); }
            catch (PeFormatException ex) { rows = new List<ExportRow>(); error = ex.Message; }
            catch (System.Exception ex) { rows = new List<ExportRow>(); error = ex.Message; }

            Dispatcher.Invoke(() =>
            {
                // A newer selection cancels this read, so a slow DLL cannot overwrite a faster
                // later one.
                if (token.IsCancellationRequested) return;
                _rightRows = rows;
                // Set with _rightRows before filtering, so ApplyRightFilter uses the export-mode
                // rules.
                _rightMode = RightMode.Exports;
                DllPathCol.Visibility = Visibility.Collapsed;
                RightTitle.Text = item.Name;
                ApplyRightFilter();

                if (error != null)
                    StatusText.Text = item.Name + ": " + error;
                else
                    StatusText.Text = $"{item.Name}: {rows.Count} export(s)" + (rows.Count == 0 ? " (this DLL exports nothing)." : ".");
                // The hint is shown only when there is something for Copy all or Export to save.
                RightHint.Text = rows.Count > 0 ? "Copy all / Export… saves the rows shown here." : "";
            });
        }, token);
    }

    // ------------------------------------------------------------ search all

    private void OnSearchAll(object sender, RoutedEventArgs e) => RunSearchAll();

    private void OnSearchAllKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) RunSearchAll();
    }

    /// <summary>
    /// Searches every DLL under the listed folder, not the text in PathBox, for exports whose name
    /// contains the term, ignoring case. Each matching row is stamped with its DLL's file name and
    /// full path. When the search finishes, it replaces the right pane, sorted by name and then by
    /// DLL. An empty term or a missing folder stops it before any worker starts.
    /// </summary>
    private void RunSearchAll()
    {
        string term = SearchAllBox.Text.Trim();
        if (term.Length == 0)
        {
            StatusText.Text = "Type an export name to find across the folder.";
            return;
        }
        if (!Directory.Exists(_folder))
        {
            StatusText.Text = "Folder not found: " + _folder;
            return;
        }

        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        var token = cts.Token;

        // Captured on the UI thread so the worker keeps a fixed folder and mode even if _folder
        // changes during the search.
        bool recursive = RecursiveChk.IsChecked == true;
        string folder = _folder;
        StatusText.Text = $"Searching for “{term}” in {folder}{(recursive ? " (recursive)" : "")}…";

        _ = Task.Run(() =>
        {
            var results = new List<ExportRow>();
            int scanned = 0;

            foreach (var dll in EnumerateDlls(folder, recursive))
            {
                // Checked once per DLL, so a cancelled search stops after the current file and
                // posts no final result.
                if (token.IsCancellationRequested) return;
                scanned++;

                foreach (var row in PeExports.TryRead(dll))
                {
                    // Rows with an empty name (ordinal-only exports) never match.
                    if (row.Name.Length > 0 && row.Name.Contains(term, System.StringComparison.OrdinalIgnoreCase))
                    {
                        row.DllName = Path.GetFileName(dll);
                        row.DllPath = dll;
                        results.Add(row);
                    }
                }

                // Update the status line occasionally so a long folder doesn't look frozen.
                if ((scanned & 127) == 0)
                {
                    // Copied into locals so the posted update shows the counts at posting time. It
                    // fires after every 128 DLLs, i.e. at 128, 256, 384…, because scanned & 127 is
                    // zero only on multiples of 128.
                    int done = scanned, found = results.Count;
                    // BeginInvoke posts without waiting, so progress updates do not slow the scan.
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (!token.IsCancellationRequested)
                            StatusText.Text = $"Searching “{term}”… scanned {done} DLL(s), {found} match(es) so far.";
                    });
                }
            }

            // Sort by export name, then by DLL.
            results.Sort((a, b) =>
            {
                // When names are equal, the DLL name decides the order, so one export found in
                // several DLLs appears as adjacent rows in DLL order.
                int by = string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase);
                return by != 0 ? by : string.Compare(a.DllName, b.DllName, System.StringComparison.OrdinalIgnoreCase);
            });

            Dispatcher.Invoke(() =>
            {
                if (token.IsCancellationRequested) return;
                _rightRows = results;
                _rightMode = RightMode.Search;
                // Search mode shows the DLL path column, which LoadExports and LoadFolder collapse
                // again.
                DllPathCol.Visibility = Visibility.Visible;
                RightTitle.Text = "Results for “" + term + "”";
                ApplyRightFilter();
                StatusText.Text = $"“{term}”: {results.Count} match(es) across {scanned} DLL(s) in {folder}.";
                RightHint.Text = results.Count > 0
                    ? "Every DLL that exports a matching name is listed with its full path."
                    : "No DLL in this folder exports a matching name.";
            });
        }, token);
    }

    // ------------------------------------------------------------- right pane

    private void OnRightFilterChanged(object sender, TextChangedEventArgs e) => ApplyRightFilter();

    /// <summary>
    /// Matches the filter text, ignoring case, against the name, the "#n" ordinal text, the
    /// forwarder string and, in search mode only, the DLL name. Typing "12" matches ordinals #12,
    /// #120 and #312. The count uses the same "shown / total" form as the left list.
    /// </summary>
    private void ApplyRightFilter()
    {
        string f = RightSearchBox.Text.Trim();
        IEnumerable<ExportRow> shown = _rightRows;
        if (f.Length > 0)
            shown = _rightRows.Where(r =>
                r.Name.Contains(f, System.StringComparison.OrdinalIgnoreCase)
                || r.OrdinalText.Contains(f, System.StringComparison.OrdinalIgnoreCase)
                || r.Forwarder.Contains(f, System.StringComparison.OrdinalIgnoreCase)
                || (_rightMode == RightMode.Search && r.DllName.Contains(f, System.StringComparison.OrdinalIgnoreCase)));

        var list = shown.ToList();
        ExportGrid.ItemsSource = list;
        ExportCount.Text = list.Count == _rightRows.Count ? list.Count.ToString() : $"{list.Count} / {_rightRows.Count}";
    }

    private void OnLeftFilterChanged(object sender, TextChangedEventArgs e) => ApplyLeftFilter();

    // ---------------------------------------------------------------- actions

    private List<ExportRow> ShownRows()
        => ExportGrid.ItemsSource is IEnumerable<ExportRow> s ? s.ToList() : new List<ExportRow>();

    /// <summary>
    /// Builds tab-separated text with a header line. In search mode it adds a fifth column holding
    /// the full DLL path rather than the file name. Forwarded exports show "forwarder" in the RVA
    /// column, and every line ends with a bare '\n'.
    /// </summary>
    private string BuildText(IReadOnlyList<ExportRow> rows)
    {
        var sb = new StringBuilder();
        bool search = _rightMode == RightMode.Search;
        sb.Append("Ordinal\tRVA\tName\tForwarded to");
        if (search) sb.Append("\tDLL");
        sb.Append('\n');
        foreach (var r in rows)
        {
            sb.Append(r.OrdinalText).Append('\t')
              .Append(r.RvaText).Append('\t')
              .Append(r.IsNamed ? r.Name : "(ordinal only)").Append('\t')
              .Append(r.Forwarder);
            if (search) sb.Append('\t').Append(r.DllPath);
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Copies only the rows the grid currently shows, so the right filter applies. A clipboard
    /// error is reported in the status line instead of reaching the global error handler.
    /// </summary>
    private void OnCopyAll(object sender, RoutedEventArgs e)
    {
        var rows = ShownRows();
        if (rows.Count == 0) { StatusText.Text = "Nothing to copy."; return; }
        try
        {
            Clipboard.SetText(BuildText(rows));
            StatusText.Text = $"Copied {rows.Count} row(s) to the clipboard.";
        }
        catch (System.Exception ex) { StatusText.Text = "Copy failed: " + ex.Message; }
    }

    private void OnExportFile(object sender, RoutedEventArgs e)
    {
        var rows = ShownRows();
        if (rows.Count == 0) { StatusText.Text = "Nothing to export."; return; }

        // In export mode the title is the DLL name, so kernel32.dll suggests
        // "kernel32.dll-exports.txt". Search mode always suggests "export-search.txt".
        string suggested = _rightMode == RightMode.Search ? "export-search.txt" : (RightTitle.Text.Length > 0 ? RightTitle.Text : "exports") + "-exports.txt";
        var dlg = new SaveFileDialog
        {
            Title = "Export the right pane",
            FileName = suggested,
            Filter = "Text file (tab-separated)|*.txt|CSV file|*.csv|All files|*.*",
            DefaultExt = ".txt",
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // FilterIndex counts from 1, so 2 is the CSV entry; the text and All files entries
            // both write tab-separated text.
            string content = dlg.FilterIndex == 2 ? BuildCsv(rows) : BuildText(rows);
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(dlg.FileName, content, new UTF8Encoding(false));
            StatusText.Text = $"Exported {rows.Count} row(s) to {dlg.FileName}.";
        }
        catch (System.Exception ex) { StatusText.Text = "Export failed: " + ex.Message; }
    }

    private string BuildCsv(IReadOnlyList<ExportRow> rows)
    {
        // Every field is quoted and inner quotes are doubled, so a"b is written as "a""b".
        static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        var sb = new StringBuilder();
        bool search = _rightMode == RightMode.Search;
        sb.Append("Ordinal,RVA,Name,ForwardedTo");
        if (search) sb.Append(",DLL");
        sb.Append('\n');
        foreach (var r in rows)
        {
            sb.Append(Q(r.OrdinalText)).Append(',').Append(Q(r.RvaText)).Append(',')
              .Append(Q(r.IsNamed ? r.Name : "(ordinal only)")).Append(',').Append(Q(r.Forwarder));
            if (search) sb.Append(',').Append(Q(r.DllPath));
            sb.Append('\n');
        }
        return sb.ToString();
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Choose a folder to list DLLs from" };
        // Falls back to the dialog's own default folder when _folder is blank or missing.
        try { if (Directory.Exists(_folder)) dlg.InitialDirectory = _folder; } catch { }
        if (dlg.ShowDialog(this) != true) return;

        // The start path is saved first, with _applyingSettings set, so the Changed event does not
        // start a second load for the same folder.
        SetStartPath(dlg.FolderName);
        LoadFolder(dlg.FolderName);
    }

    private void OnPathKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Quotes are trimmed here, before saving, so a pasted quoted path is stored without them.
        string p = PathBox.Text.Trim().Trim('"');
        SetStartPath(p);
        LoadFolder(p);
    }

    /// <summary>Remembers the path as the start folder.</summary>
    private void SetStartPath(string path)
    {
        path = (path ?? "").Trim();
        // A blank path, or one equal to the current start path ignoring case, saves nothing and
        // raises no Changed event.
        if (path.Length == 0 || string.Equals(path, GlobalSettings.Instance.StartPath, System.StringComparison.OrdinalIgnoreCase))
            return;
        var next = GlobalSettings.Instance.Clone();
        next.StartPath = path;
        // Save raises Changed on this thread, so the flag must be set around it. The finally
        // clears it even if Save throws.
        _applyingSettings = true;
        try { next.Save(); } finally { _applyingSettings = false; }
    }

    private void OnRecursiveToggled(object sender, RoutedEventArgs e)
    {
        var next = GlobalSettings.Instance.Clone();
        next.Recursive = RecursiveChk.IsChecked == true;
        _applyingSettings = true;
        try { next.Save(); } finally { _applyingSettings = false; }
        // Reloads the folder so the new recursion setting takes effect at once.
        LoadFolder(_folder.Length > 0 ? _folder : PathBox.Text);
    }

    /// <summary>
    /// Reloads the current folder, or the PathBox text if no folder has been loaded yet.
    /// </summary>
    private void OnRefresh(object sender, RoutedEventArgs e) => LoadFolder(_folder.Length > 0 ? _folder : PathBox.Text);

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        var win = new SettingsWindow { Owner = this };
        win.ShowDialog();
    }

    /// <summary>
    /// Font size and the recursion checkbox always follow the saved settings. Navigation happens
    /// only when another window saved, and only if the start path now differs from the listed
    /// folder.
    /// </summary>
    private void OnSettingsChanged()
    {
        ApplyFontSize(GlobalSettings.Instance.FontSize);
        RecursiveChk.IsChecked = GlobalSettings.Instance.Recursive;
        if (_applyingSettings) return;

        // The start path changed elsewhere (e.g. the Settings window) — navigate there.
        if (!string.Equals(_folder, GlobalSettings.Instance.StartPath, System.StringComparison.OrdinalIgnoreCase))
            LoadFolder(GlobalSettings.Instance.StartPath);
    }

    private void ApplyFontSize(double size)
    {
        DllList.FontSize = size;
        ExportGrid.FontSize = size;
    }

    /// <summary>
    /// The window stays open while the check runs, because the awaited call does not block the
    /// dispatcher.
    /// </summary>
    private async void OnCheckUpdates(object sender, RoutedEventArgs e) => await UpdateChecker.CheckAsync(this, quiet: false);

    private void OnAbout(object sender, RoutedEventArgs e)
    {
        var win = new AboutWindow { Owner = this };
        win.ShowDialog();
    }

    private void OnExit(object sender, RoutedEventArgs e) => Close();
}
