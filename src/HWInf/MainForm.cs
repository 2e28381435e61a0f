/*
 * Builds and runs the main window of a read-only hardware inventory: a toolbar with a search box,
 * a category list beside a table, a row of summary tiles, an activity log and a footer. A scan
 * starts from F5, from the Refresh button or when the window is first shown. It runs on a worker
 * thread and hands its snapshot to Apply, which refills the categories, tiles, machine line and
 * status and logs the outcome. The snapshot in _snap is the state every later view reads:
 * ShowSelected picks either the chosen category or a search built across all categories, and
 * ShowSection fills the table and fits its columns. The save and copy commands turn the same
 * snapshot, or the rows on screen, into HTML, plain text or clipboard text, and log their results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dark = HWInf.Palette;

namespace HWInf
{
    /// <summary>
    /// Read-only inventory of the machine, shown by category with a search box, summary tiles and a
    /// visible activity log. The scan runs on a background thread, so the window stays responsive.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>The footer strip and the HTML report show this string.</summary>
        public const string Copyright = "(C) Example Software";

        /// <summary>
        /// The program version, built from the assembly - the HTML report is stamped with the same
        /// string, so every report says which build produced it.
        /// </summary>
        internal static string VersionText
        {
            get
            {
                Version v = typeof(MainForm).Assembly.GetName().Version;
                return v == null ? "v.1.0.0" : string.Format("v.{0}.{1}.{2}", v.Major, v.Minor, v.Build);
            }
        }

        /// <summary>
        /// Buttons disables all four toolbar buttons together while a scan runs, and Apply enables
        /// them again.
        /// </summary>
        private readonly Button _btnRefresh = new Button { Text = "Refresh (F5)" };
        private readonly Button _btnReport = new Button { Text = "Save report..." };
        private readonly Button _btnText = new Button { Text = "Save text..." };
        private readonly Button _btnCopy = new Button { Text = "Copy" };
        /// <summary>
        /// Any change in this box reruns ShowSelected, so a non-blank query replaces the selected
        /// category with search results.
        /// </summary>
        private readonly CueTextBox _find = new CueTextBox { Cue = "Find in every category..." };
        private readonly Label _lblStatus = new Label { Text = "Reading the machine..." };
        private readonly Label _lblMachine = new Label { Text = "" };
        /// <summary>
        /// Holds the InfoSection objects themselves, and its selection decides what the table
        /// shows.
        /// </summary>
        private readonly DarkCategoryList _cats = new DarkCategoryList { Dock = DockStyle.Fill };
        private readonly DarkListView _list = new DarkListView { Dock = DockStyle.Fill };
        /// <summary>
        /// Labels go in the top row and values in the bottom one; FillTiles resets the columns to
        /// one per tile on each scan.
        /// </summary>
        private readonly TableLayoutPanel _tiles = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        private readonly ListBox _log = new ListBox
        {
            Dock = DockStyle.Fill,
            BackColor = Dark.Dark,
            ForeColor = Color.FromArgb(210, 216, 226),
            BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 9f),
            IntegralHeight = false
        };
        /// <summary>
        /// Shared by the toolbar controls and each tile value label.
        /// </summary>
        private readonly ToolTip _tips = new ToolTip();
        private readonly Font _tileSmall = new Font("Segoe UI", 8f);
        private readonly Font _tileBig = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        /// <summary>
        /// _rowMenu serves the table and _logMenu the log; BuildMenus fills both once.
        /// </summary>
        private readonly DarkMenu _rowMenu = new DarkMenu();
        private readonly DarkMenu _logMenu = new DarkMenu();
        /// <summary>
        /// Kept so ShowRowMenu can retitle and enable it for the cell under the cursor.
        /// </summary>
        private ToolStripMenuItem _miCopyCell;

        /// <summary>
        /// Null until the first scan finishes; the commands that read it return early while it is
        /// null.
        /// </summary>
        private HardwareSnapshot _snap;
        /// <summary>
        /// The section now in the table, kept so that a resize can refit its columns.
        /// </summary>
        private InfoSection _shown;
        /// <summary>
        /// Guards StartScan against starting a second scan while one is still running.
        /// </summary>
        private bool _scanning;
        private string _cellUnderCursor = "";    // the right-click target

        public MainForm()
        {
            Text = "HWInf - hardware information";
            Icon = AppIcon();
            Font = new Font("Segoe UI", 9f);
            MinimumSize = new Size(1020, 680);
            Size = new Size(1240, 860);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Dark.Plane;
            // Lets the form's KeyDown handler see F5, Ctrl+F and Esc before the focused control
            // does.
            KeyPreview = true;

            // Every row has a fixed height except the middle one, which takes all the height the
            // others leave when the window is resized.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70f));      // toolbar + machine line
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));      // category list + table
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62f));      // summary tiles
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104f));     // activity log
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));      // credit strip, full width
            root.Controls.Add(BuildToolbar(), 0, 0);
            root.Controls.Add(BuildContent(), 0, 1);
            root.Controls.Add(BuildTiles(), 0, 2);
            root.Controls.Add(BuildLog(), 0, 3);
            root.Controls.Add(BuildFooter(), 0, 4);
            Controls.Add(root);

            _btnRefresh.Click += (_, __) => StartScan();
            _btnReport.Click += (_, __) => SaveReport();
            _btnText.Click += (_, __) => SaveText();
            _btnCopy.Click += (_, __) => CopyView();
            _cats.SelectedIndexChanged += (_, __) => ShowSelected();
            // Refits only after a section has been shown, because SizeColumns needs one for its
            // width caps.
            _list.Resize += (_, __) => { if (_shown != null) SizeColumns(_shown); };
            _find.TextChanged += (_, __) => ShowSelected();
            _list.KeyDown += (s, e) =>
            {
                // Ctrl+C in the table copies the selected rows, or the whole view when none are
                // selected, and is marked handled.
                if (e.Control && e.KeyCode == Keys.C) { CopySelectedRows(); e.Handled = true; }
            };
            BuildMenus();
            _list.MouseDown += (s, e) => { if (e.Button == MouseButtons.Right) ShowRowMenu(e.Location); };
            _log.MouseDown += (s, e) => { if (e.Button == MouseButtons.Right) ShowLogMenu(e.Location); };
            // Esc clears the search only when it holds text, which returns the table to the
            // selected category.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.F5) StartScan();
                if (e.KeyCode == Keys.F && e.Control) _find.Focus();
                if (e.KeyCode == Keys.Escape && _find.Text.Length > 0) _find.Clear(); };
            // The first scan waits for Shown, so the window is on screen before the reading
            // starts.
            Shown += (_, __) => StartScan();

            AddLog("HWInf " + VersionText + " started.");
        }

        private Control BuildToolbar()
        {
            Panel bar = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            // The buttons sit at fixed pixel positions; only the status and machine labels are
            // anchored to stretch with the window.
            _btnRefresh.SetBounds(8, 8, 110, 28);
            _btnReport.SetBounds(124, 8, 120, 28);
            _btnText.SetBounds(250, 8, 110, 28);
            _btnCopy.SetBounds(366, 8, 80, 28);
            bar.Controls.AddRange(new Control[] { _btnRefresh, _btnReport, _btnText, _btnCopy });

            _find.SetBounds(468, 10, 250, 24);
            bar.Controls.Add(_find);

            _lblStatus.SetBounds(734, 14, 440, 20);
            _lblStatus.ForeColor = Dark.Muted;
            _lblStatus.AutoEllipsis = true;
            _lblStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            bar.Controls.Add(_lblStatus);

            _lblMachine.SetBounds(10, 42, 1180, 18);
            _lblMachine.ForeColor = Dark.Ink;
            _lblMachine.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _lblMachine.AutoEllipsis = true;
            _lblMachine.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            bar.Controls.Add(_lblMachine);

            _tips.SetToolTip(_btnReport, "Write a self-contained HTML report for the customer");
            _tips.SetToolTip(_btnText, "Write every category as plain text");
            _tips.SetToolTip(_btnCopy, "Copy what the table shows right now");
            _tips.SetToolTip(_find, "Type to search every category at once (Ctrl+F, Esc clears)");
            return bar;
        }

        private Control BuildContent()
        {
            // The category list gets a fixed 210-pixel column, and the table gets all the width
            // that remains.
            TableLayoutPanel tl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(8, 0, 8, 4),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 210f),
                    new ColumnStyle(SizeType.Percent, 100f)
                }
            };

            Panel treeWrap = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Dark.Dark,
                Padding = new Padding(0, 6, 0, 6)
            };
            treeWrap.Controls.Add(_cats);
            Panel listWrap = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Dark.Dark,
                Margin = new Padding(8, 3, 0, 3)
            };
            listWrap.Controls.Add(_list);

            tl.Controls.Add(treeWrap, 0, 0);
            tl.Controls.Add(listWrap, 1, 0);
            return tl;
        }

        private Control BuildTiles()
        {
            Panel wrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 2, 8, 4) };
            // FillTiles places each tile's label at row index 0 and its value at row index 1.
            _tiles.RowStyles.Add(new RowStyle(SizeType.Absolute, 16f));   // the labels
            _tiles.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));   // the values
            wrap.Controls.Add(_tiles);
            return wrap;
        }

        private Control BuildLog()
        {
            Panel wrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 2) };
            wrap.Controls.Add(_log);
            return wrap;
        }

        private Control BuildFooter()
        {
            Font small = new Font("Segoe UI", 8f);
            Color quiet = Color.FromArgb(130, 136, 146);
            Panel strip = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 8) };
            strip.Controls.Add(new Label
            {
                Text = Copyright,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = quiet,
                Font = small
            });
            strip.Controls.Add(new Label
            {
                Text = VersionText,
                Dock = DockStyle.Left,
                Width = 120,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = quiet,
                Font = small
            });
            return strip;
        }

        // ---- scanning ---------------------------------------------------------------

        private async void StartScan()
        {
            // F5 and the Refresh button both land here; a request made during a scan is dropped,
            // not queued.
            if (_scanning) return;
            _scanning = true;
            Buttons(false);
            _lblStatus.Text = "Reading the machine...";

            // The read runs on a thread-pool thread, and any exception becomes a fresh snapshot
            // plus the message, so the awaited task yields a snapshot either way.
            var result = await Task.Run(delegate
            {
                try { return (Snap: HardwareReader.Read(), Error: (string)null); }
                catch (Exception ex) { return (Snap: new HardwareSnapshot(), Error: ex.Message); }
            });

            // The await resumes on the UI thread; if the window was closed during the scan,
            // nothing is touched.
            if (IsDisposed) return;
            Apply(result.Snap, result.Error);
        }

        private void Apply(HardwareSnapshot snap, string error)
        {
            // _snap is set before the list is refilled, because setting SelectedIndex below can
            // raise SelectedIndexChanged, and the ShowSelected it runs must read the new snapshot.
            _snap = snap;
            _scanning = false;
            Buttons(true);

            // The selected category is kept across a rescan by its name, falling back to Summary
            // when nothing is selected yet.
            string keep = (_cats.SelectedItem as InfoSection)?.Name ?? "Summary";
            _cats.BeginUpdate();
            _cats.Items.Clear();
            foreach (InfoSection s in snap.Sections) _cats.Items.Add(s);
            _cats.EndUpdate();
            // FindIndex gives -1 when the old name is missing, and Math.Max turns that into the
            // first category: a selected category that is absent from the new snapshot leaves
            // index 0 selected. With no sections at all, nothing is selected.
            int pick = snap.Sections.FindIndex(s => s.Name == keep);
            _cats.SelectedIndex = snap.Sections.Count == 0 ? -1 : Math.Max(0, pick);

            FillTiles(snap);

            // Empty parts are dropped before the join, so a machine with no serial shows only
            // title, chassis and OS; each part is read by Length, so each is expected to be
            // non-null.
            string[] bits = new string[] { snap.MachineTitle, snap.Chassis,
                snap.Serial.Length > 0 ? "S/N " + snap.Serial : "", snap.OsName };
            _lblMachine.Text = string.Join("  ·  ", bits.Where(s => s.Length > 0));

            // The value count adds each section's Count to its Extra's Count when an Extra exists.
            int total = snap.Sections.Sum(s => s.Count + (s.Extra != null ? s.Extra.Count : 0));
            _lblStatus.Text = string.Format(CultureInfo.CurrentCulture,
                "{0} categories, {1} values, read in {2:0.0} s",
                snap.Sections.Count, total, snap.Duration.TotalSeconds);

            // A failed scan still updates the view from the snapshot built in StartScan's catch,
            // and only the log shows the error.
            if (error != null) AddLog("Scan failed: " + error);
            else AddLog("Scan finished: " + snap.Sections.Count + " categories, " + total
                + " values in " + snap.Duration.TotalSeconds.ToString("0.0", CultureInfo.CurrentCulture) + " s.");
            // Each problem in the snapshot gets its own log line.
            foreach (string problem in snap.Problems) AddLog("Not available - " + problem);
            if (!snap.Elevated)
                AddLog("Running as a standard user - SMART counters and some serial numbers stay"
                    + " hidden. Run as administrator for the full picture.");

            // Called directly as well, since setting SelectedIndex to an index it already holds
            // may not raise the change event.
            ShowSelected();
        }

        private void Buttons(bool on)
        {
            _btnRefresh.Enabled = on;
            _btnReport.Enabled = on;
            _btnText.Enabled = on;
            _btnCopy.Enabled = on;
        }

        // ---- the table --------------------------------------------------------------

        private void ShowSelected()
        {
            if (_snap == null) return;
            // A non-blank query wins over the category selection, and the table then shows the
            // hits from every category.
            string q = _find.Text.Trim();
            InfoSection section = q.Length > 0 ? BuildSearch(q) : _cats.SelectedItem as InfoSection;
            // Null when no category is selected, for instance when the snapshot has no sections;
            // the table then keeps its old content.
            if (section == null) return;
            ShowSection(section);
        }

        private void ShowSection(InfoSection section)
        {
            // The columns are rebuilt each time because categories and search results have
            // different column sets.
            _list.BeginUpdate();
            _list.Items.Clear();
            _list.Columns.Clear();
            foreach (string c in section.Columns) _list.Columns.Add(c);

            // An empty section still gets one row showing its Empty text; its Tag is a key-value
            // row, so the copy commands treat it like any other row.
            if (section.Rows.Count == 0)
            {
                ListViewItem empty = new ListViewItem(section.Empty);
                empty.Tag = InfoRow.Kv(section.Empty, "");
                _list.Items.Add(empty);
            }
            // AddRow asks each row for one cell per section column, by index.
            foreach (InfoRow row in section.Rows) AddRow(row, section.Columns.Length);

            // Extra rows follow the main rows under a group row that carries the Extra's title,
            // and they use the main section's columns.
            if (section.Extra != null && section.Extra.Rows != null && section.Extra.Rows.Count > 0)
            {
                AddRow(InfoRow.Group(section.Extra.Title), section.Columns.Length);
                foreach (InfoRow row in section.Extra.Rows) AddRow(row, section.Columns.Length);
            }

            // Remembered so that later resizes refit with the same section.
            _shown = section;
            SizeColumns(section);
            _list.EndUpdate();
        }

        private void AddRow(InfoRow row, int columns)
        {
            ListViewItem item = new ListViewItem(row.Cell(0));
            // The Tag keeps the source row, so SizeColumns can read its kind and the copy commands
            // can read its flat text.
            item.Tag = row;
            for (int c = 1; c < columns; c++) item.SubItems.Add(row.Cell(c));
            _list.Items.Add(item);
        }

        /// <summary>
        /// Fits the columns to their own contents and lets the last one take whatever is left.
        /// </summary>
        private void SizeColumns(InfoSection section)
        {
            int n = _list.Columns.Count;
            if (n == 0) return;
            int[] want = new int[n];
            for (int c = 0; c < n; c++)
                want[c] = TextRenderer.MeasureText(_list.Columns[c].Text, Font).Width + 24;

            foreach (ListViewItem item in _list.Items)
            {
                InfoRow row = item.Tag as InfoRow;
                // Rows of kind Header are left out of the measuring.
                if (row != null && row.Kind == RowKind.Header) continue;
                for (int c = 0; c < n && c < item.SubItems.Count; c++)
                {
                    int w = TextRenderer.MeasureText(item.SubItems[c].Text, Font).Width + 24;
                    if (w > want[c]) want[c] = w;
                }
            }

            // Each column is clamped to at least 70 pixels and at most 300 (key-value) or 340
            // (tabular); the last column's cap is 900, and any width left in the table then goes
            // to it. Tabular wants of 120, 400 and 1000 become 120, 340 and 900; in a 1500-pixel
            // table the spare 140 widens the last column to 1040.
            int cap = section.KeyValue ? 300 : 340;
            int used = 0;
            for (int c = 0; c < n; c++)
            {
                want[c] = Math.Min(Math.Max(want[c], 70), c == n - 1 ? 900 : cap);
                used += want[c];
            }
            // When the columns already overflow, spare is negative and no width is added.
            int spare = _list.ClientSize.Width - used;
            if (spare > 0) want[n - 1] += spare;
            for (int c = 0; c < n; c++) _list.Columns[c].Width = want[c];
        }

        /// <summary>
        /// One flat list of every value that matches, always in the same three columns.
        /// </summary>
        private InfoSection BuildSearch(string query)
        {
            // A throwaway section, rebuilt on each change of the search text and not added to the
            // snapshot.
            InfoSection found = new InfoSection();
            found.Name = "Search";
            found.Title = "Search results for \"" + query + "\"";
            found.KeyValue = false;
            found.Columns = new string[] { "Category", "Item", "Value" };
            found.Empty = "Nothing in this machine matches \"" + query + "\".";
            if (_snap == null) return found;

            foreach (InfoSection section in _snap.Sections)
                foreach (InfoSection part in new[] { section, section.Extra })
                {
                    if (part == null) continue;
                    foreach (InfoRow row in part.Rows)
                    {
                        if (row.Kind == RowKind.Header) continue;
                        // A row matches when any of its values contains the query, ignoring case
                        // under the current culture.
                        if (!row.Values.Any(v => v.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0))
                            continue;
                        // The first cell becomes Item and the remaining values are joined into
                        // Value: values Model, A and B give Model and "A  ·  B". Kind is copied
                        // from the original row.
                        InfoRow copy = InfoRow.Cells(section.Name, row.Cell(0), string.Join("  ·  ", row.Values.Skip(1)));
                        copy.Kind = row.Kind;
                        found.Rows.Add(copy);
                    }
                }
            return found;
        }

        private void FillTiles(HardwareSnapshot snap)
        {
            _tiles.SuspendLayout();
            // The old labels are disposed here, since clearing the collection only detaches them.
            foreach (Control old in _tiles.Controls.Cast<Control>().ToArray()) old.Dispose();
            _tiles.Controls.Clear();
            _tiles.ColumnStyles.Clear();
            // At least one column, so a snapshot with no tiles still leaves a valid layout.
            _tiles.ColumnCount = Math.Max(1, snap.Tiles.Count);
            for (int i = 0; i < snap.Tiles.Count; i++)
            {
                // Equal percentage widths, so four tiles get 25 percent each.
                _tiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / snap.Tiles.Count));
                _tiles.Controls.Add(new Label
                {
                    Text = snap.Tiles[i].Label, Font = _tileSmall, ForeColor = Dark.Muted,
                    Dock = DockStyle.Fill, Margin = new Padding(0)
                }, i, 0);
                Label v = new Label
                {
                    Text = snap.Tiles[i].Value, Font = _tileBig, ForeColor = Dark.Ink,
                    Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 0), AutoEllipsis = true
                };
                // The full value goes in a tooltip, since AutoEllipsis may cut it short in a
                // narrow tile.
                _tips.SetToolTip(v, snap.Tiles[i].Value);
                _tiles.Controls.Add(v, i, 1);
            }
            _tiles.ResumeLayout();
        }

        // ---- report -----------------------------------------------------------------

        private void SaveReport()
        {
            if (_snap == null) return;
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "Save the hardware report";
                dlg.Filter = "HTML report (*.html)|*.html|All files (*.*)|*.*";
                // The time is formatted with the invariant culture as yyyyMMdd_HHmm, so the
                // default name does not depend on the locale and sorts by time.
                dlg.FileName = "hwinf_" + _snap.FileStem + "_"
                    + _snap.Taken.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture) + ".html";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    ReportBuilder.AppVersion = VersionText;
                    ReportBuilder.AppCopyright = Copyright;
                    // Written as UTF-8 without a byte order mark; the text export uses one.
                    File.WriteAllText(dlg.FileName, ReportBuilder.Build(_snap), new System.Text.UTF8Encoding(false));
                    AddLog("Report written: " + dlg.FileName);
                    // Opens the written file through the shell with its default program; an error
                    // here lands in the same catch as a write error.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    AddLog("Report failed: " + ex.Message);
                    MessageBox.Show(this, "The report could not be written.\n\n" + ex.Message,
                        "HWInf", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>Every category as one plain-text report, for tickets and e-mails.</summary>
        internal static string TextDump(HardwareSnapshot snap)
        {
            // Static, so it works from a snapshot alone; the builder starts with room for 64K
            // characters.
            System.Text.StringBuilder text = new System.Text.StringBuilder(65536);
            text.AppendLine("HWInf " + VersionText + " - hardware report");
            text.AppendLine(snap.MachineTitle + (snap.Serial.Length > 0 ? "  S/N " + snap.Serial : ""));
            // The computer name comes from the running machine, not from the snapshot.
            text.AppendLine("Computer: " + Environment.MachineName + "    Generated: " + snap.Taken.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture));
            text.AppendLine();
            foreach (InfoSection section in snap.Sections)
                foreach (InfoSection part in new[] { section, section.Extra })
                {
                    // Each section is followed by its Extra, when present, as a separate block
                    // with its own title.
                    if (part == null) continue;
                    text.AppendLine("=== " + part.Title + " ===");
                    // An empty part prints its Empty text, and a tabular part still gets its
                    // column header line even when it has no rows.
                    if (part.Rows.Count == 0) text.AppendLine(part.Empty);
                    if (!part.KeyValue) text.AppendLine(string.Join("  |  ", part.Columns));
                    foreach (InfoRow row in part.Rows) text.AppendLine(row.Flat());
                    text.AppendLine();
                }
            // Problems are listed at the end only when there are any.
            if (snap.Problems.Count > 0)
            {
                text.AppendLine("=== Not available on this machine ===");
                foreach (string p in snap.Problems) text.AppendLine(p);
            }
            return text.ToString();
        }

        // ---- small helpers ----------------------------------------------------------

        private static Icon AppIcon()
        {
            // Returns null when the embedded icon resource is missing.
            using (Stream s = typeof(MainForm).Assembly.GetManifestResourceStream("HWInf.app.ico"))
                return s == null ? null : new Icon(s);
        }

        // ---- right-click menus --------------------------------------------------------

        private void BuildMenus()
        {
            // ShowRowMenu retitles Items[1] as the row-copy entry, so this order of Add calls must
            // stay.
            _miCopyCell = _rowMenu.Add("Copy cell", "", () => CopyToClipboard(_cellUnderCursor, "Cell copied."));
            _rowMenu.Add("Copy row", "Ctrl+C", CopySelectedRows);
            _rowMenu.AddSeparator();
            _rowMenu.Add("Copy whole category", "", CopyView);
            _logMenu.Add("Copy line", "", CopyLogLine);
            _logMenu.Add("Copy whole log", "", CopyLog);
        }

        private void ShowRowMenu(Point where)
        {
            ListViewHitTestInfo hit = _list.HitTest(where);
            // A right-click on empty table space opens no menu.
            if (hit.Item == null) return;
            // Right-clicking an unselected row makes it the only selection; right-clicking inside
            // a multi-selection keeps it, so the row copy acts on all of them.
            if (!hit.Item.Selected) { _list.SelectedItems.Clear(); hit.Item.Selected = true; }
            hit.Item.Focused = true;

            // Falls back to the first cell when the point is not over a sub-item.
            _cellUnderCursor = (hit.SubItem ?? hit.Item.SubItems[0]).Text;
            _miCopyCell.Text = _cellUnderCursor.Length == 0 ? "Copy cell" : "Copy cell " + Quoted(_cellUnderCursor);
            _miCopyCell.Enabled = _cellUnderCursor.Length > 0;
            int picked = _list.SelectedItems.Count;
            // Item 1 is the row-copy entry; with 3 rows selected it reads Copy 3 rows.
            _rowMenu.Items[1].Text = picked > 1 ? "Copy " + picked + " rows" : "Copy row";
            _rowMenu.Show(_list, where);
        }

        private void ShowLogMenu(Point where)
        {
            int hit = _log.IndexFromPoint(where);
            // IndexFromPoint gives a negative index when no line is under the point, and then no
            // menu opens.
            if (hit < 0) return;
            _log.SelectedIndex = hit;
            _logMenu.Show(_log, where);
        }

        /// <summary>
        /// Values of up to 40 characters are shown whole; longer ones keep their first 39
        /// characters, trimmed at the end, plus an ellipsis.
        /// </summary>
        private static string Quoted(string value) =>
            "“" + (value.Length <= 40 ? value : value.Substring(0, 39).TrimEnd() + "…") + "”";

        private void CopyLogLine()
        {
            if (_log.SelectedItem == null) return;
            CopyToClipboard(_log.SelectedItem.ToString() ?? "", "Log line copied.");
        }

        private void CopyLog()
        {
            System.Text.StringBuilder all = new System.Text.StringBuilder();
            // Lines are copied in display order, timestamps included.
            foreach (object line in _log.Items) all.AppendLine(Convert.ToString(line));
            CopyToClipboard(all.ToString(), Counted(_log.Items.Count, "log line") + " copied.");
        }

        private void CopyView()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            foreach (ListViewItem item in _list.Items)
                text.AppendLine(item.Tag is InfoRow r ? r.Flat() : item.Text);
            CopyToClipboard(text.ToString(), Counted(_list.Items.Count, "row") + " copied.");
        }

        private void CopySelectedRows()
        {
            // With nothing selected, Ctrl+C and Copy row copy the whole table instead.
            if (_list.SelectedItems.Count == 0) { CopyView(); return; }
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            foreach (ListViewItem item in _list.SelectedItems)
                text.AppendLine(item.Tag is InfoRow r ? r.Flat() : item.Text);
            CopyToClipboard(text.ToString(), Counted(_list.SelectedItems.Count, "row") + " copied.");
        }

        /// <summary>
        /// Counted(1, "row") gives "1 row"; any other count, 0 included, adds an s.
        /// </summary>
        private static string Counted(int n, string noun) => n + " " + noun + (n == 1 ? "" : "s");

        private void CopyToClipboard(string text, string note)
        {
            // Empty text is skipped without a log line; Clipboard.SetText rejects an empty string.
            if (text.Length == 0) return;
            // The clipboard can be held by another program, so a failure is logged instead of
            // thrown.
            try { Clipboard.SetText(text); AddLog(note); }
            catch (Exception ex) { AddLog("Clipboard refused the text: " + ex.Message); }
        }

        private void AddLog(string message)
        {
            _log.BeginUpdate();
            // The log keeps the newest 300 lines and removes older ones from the top.
            _log.Items.Add(DateTime.Now.ToString("HH:mm:ss", CultureInfo.CurrentCulture) + "  " + message);
            while (_log.Items.Count > 300) _log.Items.RemoveAt(0);
            // Scrolls so that the newest line is in view.
            _log.TopIndex = _log.Items.Count - 1;
            _log.EndUpdate();
        }

        private void SaveText()
        {
            if (_snap == null) return;
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "Save every category as text";
                dlg.Filter = "Text file (*.txt)|*.txt|All files (*.*)|*.*";
                dlg.FileName = "hwinf_" + _snap.FileStem + "_"
                    + _snap.Taken.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture) + ".txt";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Written with a UTF-8 byte order mark, unlike the HTML report.
                    File.WriteAllText(dlg.FileName, TextDump(_snap), new System.Text.UTF8Encoding(true));
                    AddLog("Text written: " + dlg.FileName);
                }
                catch (Exception ex)
                {
                    AddLog("Text export failed: " + ex.Message);
                    MessageBox.Show(this, "The file could not be written.\n\n" + ex.Message,
                        "HWInf", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

    }
}
