/*
 * Keeps a list of rows, one per source file, and exports them with the settings panel's values.
 * Each settings control starts from the current value and writes every change straight into the
 * live settings object; format and preset choices then call Sync to enable only the groups that
 * apply. ExportAsync marks a batch Queued and starts worker tasks that share one queue; each
 * worker calls Run per row, which updates the row off the UI thread and sends display updates
 * through Ui and Show. Build tears down and recreates every control from the rows and settings, so
 * switching language keeps the list.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using MelriRia.Core;

namespace MelriRia.App;

/// <summary>The window: the files to export, the export settings and the export itself.</summary>
internal sealed class MainForm : Form
{
    /// <summary>One file in the list and where its export stands.</summary>
    sealed class Row
    {
        public string Path = "";
        public string State = "Ready";    // the English key: Ready, Queued, Done, Failed or Skipped
        public string? Progress;           // the latest progress message while it runs
        /// <summary>
        /// Sizes in bytes; -1 means not known yet, and Show leaves that column blank.
        /// </summary>
        public long In = -1, Out = -1;
        public string Notes = "";
        /// <summary>
        /// Empty until a successful export fills it from the conversion result.
        /// </summary>
        public IReadOnlyList<string> Outputs = [];
        /// <summary>
        /// The list item showing this row; each Build makes a new one through Item.
        /// </summary>
        public ListViewItem? Item;
    }

    /// <summary>
    /// SettingsWidth is the fixed width of the settings column; Inner is the content width used for
    /// group boxes (plus 20), for wrapping notes and for wrapping choices in Wrap.
    /// </summary>
    const int SettingsWidth = 390, Inner = 330;

    readonly AppSettings _app;
    readonly List<Row> _rows = [];
    /// <summary>
    /// Held only in this field, outside _app, so saving the settings never writes it; Build reads
    /// it back into the new password box.
    /// </summary>
    string _password = "";
    /// <summary>
    /// Kept as a function rather than a string so Build can produce the same message again in the
    /// new language.
    /// </summary>
    Func<string> _note = () => "";
    /// <summary>
    /// Read and written only on the UI thread: set before the workers start and cleared inside a Ui
    /// call.
    /// </summary>
    bool _running;
    /// <summary>
    /// Volatile because the UI thread sets it (stop button, closing) while worker loops read it
    /// between files.
    /// </summary>
    volatile bool _stop;

    /// <summary>
    /// Assigned by Build before any use.
    /// </summary>
    ListView _list = null!;
    Label _hint = null!;
    ToolStripButton _export = null!, _stopButton = null!, _removeFinished = null!, _removeAll = null!;
    ToolStripStatusLabel _status = null!;
    /// <summary>
    /// Not part of Controls, so Build disposes them on their own; null before the first Build.
    /// </summary>
    ContextMenuStrip? _menu;
    ToolTip? _tips;
    Control _quality = null!, _custom = null!, _target = null!, _security = null!, _images = null!,
        _transparent = null!, _folder = null!, _pptxHint = null!;

    public MainForm()
    {
        // Settings and language must be ready before Build, which reads both for texts, layout
        // direction and control values.
        _app = Program.Store.Load();
        Lang.Arabic = _app.Arabic;
        MinimumSize = new Size(760, 520);
        // A saved size smaller than the minimum, or zero, gives 760×520.
        Size = new Size(Math.Max(760, _app.Width), Math.Max(520, _app.Height));
        StartPosition = FormStartPosition.CenterScreen;
        Build();
    }

    /// <summary>
    /// The live settings the controls edit; an export works on a copy.
    /// </summary>
    ExportSettings S => _app.Export;

    /// <summary>The settings the next export uses.</summary>
    internal ExportSettings Settings => _app.Export;

    /// <summary>A file's state in the list: Ready, Queued, Done, Failed, Skipped (the English
    /// keys), or its latest progress message while it runs; null when it isn't listed.</summary>
    internal string? StatusOf(string path) => Find(path) is { } r ? r.Progress ?? r.State : null;

    /// <summary>What a file's export wrote.</summary>
    internal IReadOnlyList<string> OutputsOf(string path) => Find(path)?.Outputs ?? [];

    /// <summary>
    /// Rows hold full paths, so the argument is made full too and compared without case; relative
    /// and absolute forms of one file match.
    /// </summary>
    Row? Find(string path) =>
        _rows.FirstOrDefault(r => string.Equals(r.Path, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));

    // ── Building (again, when the language changes) ─────────────────────────────

    void Build()
    {
        SuspendLayout();
        // Copied to an array first because disposing a control removes it from Controls while it
        // is being enumerated.
        foreach (var c in Controls.Cast<Control>().ToArray()) c.Dispose();
        _menu?.Dispose();
        _tips?.Dispose();
        // Created before the settings groups because Check and FolderLine attach tooltips to it.
        _tips = new ToolTip();
        Text = Lang.AppName;
        RightToLeft = Lang.Arabic ? RightToLeft.Yes : RightToLeft.No;
        // Mirrors the whole form for Arabic, not just the text direction.
        RightToLeftLayout = Lang.Arabic;

        var bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top };
        // Used as a click handler that does not wait; the _running check in ExportAsync stops a
        // second start.
        _export = Tool("Export", async () => await ExportAsync());
        // Workers finish the file they hold and stop taking more; SyncButtons then disables this
        // button because _stop is set.
        _stopButton = Tool("Stop After Current Files", () => { _stop = true; SyncButtons(); });
        _stopButton.ToolTipText = Lang.T("Finish the files in progress and skip the rest");
        // Copied to a list so Remove can change _rows without breaking this enumeration.
        _removeFinished = Tool("Remove Finished", () => Remove(_rows.Where(Finished).ToList()));
        _removeAll = Tool("Remove All", () => Remove(_rows.ToList()));
        var language = new ToolStripDropDownButton(Lang.T("Language")) { Alignment = ToolStripItemAlignment.Right };
        // Checked while English is shown; clicking flips the language either way.
        language.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Show %@ in English", Lang.AppName), null,
            (_, _) => SwitchLanguage()) { Checked = !Lang.Arabic });
        var about = new ToolStripButton(Lang.T("About %@", Lang.AppName), null, (_, _) => About())
        {
            Alignment = ToolStripItemAlignment.Right,
        };
        bar.Items.AddRange(new ToolStripItem[]
        {
            Tool("Add Files…", AddFiles), Tool("Add Folder…", AddFolder), new ToolStripSeparator(),
            _export, _stopButton, new ToolStripSeparator(),
            _removeFinished, _removeAll,
            about, language,
        });

        _list = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
            ShowItemToolTips = true, RightToLeftLayout = Lang.Arabic,
        };
        // The column order here matches the subitem indexes 1 to 4 that Show writes.
        foreach (var (key, width) in new[] { ("File", 240), ("Status", 190), ("Before", 80), ("After", 80), ("Notes", 320) })
            _list.Columns.Add(Lang.T(key), width);
        // Rows survive a rebuild; each gets a fresh item in the new list.
        foreach (var r in _rows) _list.Items.Add(Item(r));
        // Kept in _menu so the next Build can dispose it.
        _list.ContextMenuStrip = _menu = RowMenu();
        _hint = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BackColor = SystemColors.Window,
            ForeColor = SystemColors.GrayText, Text = Lang.T("Drop files or folders here, or use Add Files…"),
        };
        // Both take drops because the hint covers the list while no files are listed.
        AcceptDrops(_list);
        AcceptDrops(_hint);

        var settings = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
        };
        settings.Controls.AddRange(SettingsGroups());

        // The list column takes what the fixed-width settings column leaves.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, SettingsWidth));
        var listPanel = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        listPanel.Controls.Add(_hint);
        // Both fill the same panel; SyncButtons decides which one shows.
        listPanel.Controls.Add(_list);
        layout.Controls.Add(listPanel, 0, 0);
        layout.Controls.Add(settings, 1, 0);

        var strip = new StatusStrip();
        // Calls the stored note function so the last status message reappears in the current
        // language.
        strip.Items.Add(_status = new ToolStripStatusLabel(_note()));

        // Docking runs in reverse collection order, so the table, listed first, fills what the
        // tool bar and status strip leave.
        Controls.AddRange(new Control[] { layout, bar, strip });
        ResumeLayout(true);
        Sync();
        SyncButtons();
    }

    ToolStripButton Tool(string key, Action click) => new(Lang.T(key), null, (_, _) => click());

    /// <summary>
    /// Each control starts from the current setting and writes changes back through its lambda.
    /// Fractions are shown as percent: a JPEG quality of 0.85 appears as 85, and picking 90 stores
    /// 0.9. Choices passed Edition.Locked disable the choices it returns true for. The fields
    /// assigned here are what Sync toggles.
    /// </summary>
    Control[] SettingsGroups() =>
    [
        Group("Export As",
            Choices(OutputFormats.All, S.Format, f => f.Label(), f => S.Format = f, Edition.Locked, across: true),
            _pptxHint = Note(Lang.T("Converts PPT, PPS, POT, ODP and Keynote files to modern PowerPoint (.pptx)."))),
        _quality = Group("Quality & File Size",
            Choices(QualityPresets.All, S.Preset, p => p.Title(), p => S.Preset = p, Edition.Locked, p => p.Detail()),
            _custom = Stack(
                Line(Lang.T("Max image resolution"), Num(S.CustomPpi, 36, 600, 0, v => S.CustomPpi = v), "ppi"),
                Line(Lang.T("JPEG quality"), Num(S.CustomQuality * 100, 1, 100, 0, v => S.CustomQuality = v / 100), "%")),
            _target = Line(Lang.T("Maximum size"), Num(S.TargetSizeMb, 0.1m, 100000, 1, v => S.TargetSizeMb = v), "MB")),
        Group("Optimization",
            Check("Restore original pictures from Office files", S.RestoreOriginalImages, v => S.RestoreOriginalImages = v),
            Check("Never larger than the original", S.NeverLarger, v => S.NeverLarger = v),
            Check("Heavy pages to picture", S.HeavyPagesToPicture, v => S.HeavyPagesToPicture = v,
                "Pages whose vector drawings are very heavy (maps, detailed charts) become one sharp picture when that is much smaller. Their text can no longer be selected."),
            Check("Convert to grayscale", S.Grayscale, v => S.Grayscale = v, "Grayscale is PowerPoint's own grayscale export."),
            Check("Remove document metadata", S.StripMetadata, v => S.StripMetadata = v)),
        _security = Group("Security",
            Line(Lang.T("Open password"), Edit(_password, v => _password = v, secret: true)),
            Note(Lang.T("Adds a password to open the PDF. Passwords are never stored."))),
        Group("Pages",
            Line(Lang.T("Page Range"), Edit(S.PageRange, v => S.PageRange = v)),
            Note(Lang.T("For example 1-3, 5, 8-  (slides count as pages)"))),
        _images = Group("Image Output",
            Line(Lang.T("Resolution"), Num(S.ImageDpi, 36, 1200, 0, v => S.ImageDpi = v), "dpi"),
            Line(Lang.T("Quality"), Num(S.ImageQuality * 100, 1, 100, 0, v => S.ImageQuality = v / 100), "%"),
            _transparent = Check("Transparent background", S.TransparentBackground, v => S.TransparentBackground = v)),
        Group("Destination",
            Caption(Lang.T("Save to")),
            Choices([true, false], S.SaveNextToOriginal, b => Lang.T(b ? "Next to the original" : "Custom folder"),
                b => S.SaveNextToOriginal = b),
            _folder = FolderLine(),
            Line(Lang.T("Name suffix"), Edit(S.FileSuffix, v => S.FileSuffix = v)),
            Caption(Lang.T("If a file exists")),
            Choices([ExistingFilePolicy.KeepBoth, ExistingFilePolicy.Replace], S.ExistingFilePolicy,
                p => Lang.T(p == ExistingFilePolicy.KeepBoth ? "Keep Both" : "Replace (old file to Recycle Bin)"),
                p => S.ExistingFilePolicy = p),
            Check("Show in File Explorer when done", S.RevealWhenDone, v => S.RevealWhenDone = v)),
    ];

    /// <summary>Shows what applies to the chosen format and preset.</summary>
    void Sync()
    {
        // Quality and password only apply to PDF output.
        _quality.Enabled = _security.Enabled = S.Format == OutputFormat.Pdf;
        _images.Enabled = S.Format.IsImage();
        _transparent.Enabled = S.Format.SupportsTransparency();
        _pptxHint.Visible = S.Format == OutputFormat.Pptx;
        _custom.Visible = S.Preset == QualityPreset.Custom;
        _target.Visible = S.Preset == QualityPreset.TargetSize;
        // The folder line only matters when the custom folder is chosen.
        _folder.Enabled = !S.SaveNextToOriginal;
    }

    void SyncButtons()
    {
        _export.Text = Lang.T(_running ? "Exporting…" : "Export");
        // Export needs rows and no export running.
        _export.Enabled = !_running && _rows.Count > 0;
        // Stop is offered once per export; after a click it stays off until the next run.
        _stopButton.Enabled = _running && !_stop;
        _removeFinished.Enabled = _rows.Any(Finished);
        // Remove All waits for the export to end; Remove Finished does not.
        _removeAll.Enabled = !_running && _rows.Count > 0;
        _hint.Visible = _rows.Count == 0;
        // Brought to front so the hint sits above the list in their shared panel.
        if (_hint.Visible) _hint.BringToFront();
    }

    /// <summary>
    /// Ready, Queued and Skipped rows don't count as finished.
    /// </summary>
    static bool Finished(Row r) => r.State is "Done" or "Failed";

    static GroupBox Group(string title, params Control[] lines)
    {
        // A single & would become a mnemonic marker, so "Quality & File Size" needs it doubled to
        // show.
        var box = new GroupBox { Text = Lang.T(title).Replace("&", "&&"), Width = Inner + 20 };
        var stack = Stack(lines);
        // Leaves room for the group's caption above the contents.
        stack.Location = new Point(8, 20);
        // The box follows its contents' height (GroupBox's own AutoSize is unreliable under Mono).
        stack.SizeChanged += (_, _) => box.Height = stack.Bottom + 8;
        box.Controls.Add(stack);
        return box;
    }

    static FlowLayoutPanel Stack(params Control[] lines)
    {
        var p = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty,
        };
        p.Controls.AddRange(lines);
        return p;
    }

    static FlowLayoutPanel Line(string label, Control field, string unit = "")
    {
        // Auto-sizing without wrapping keeps label, field and unit on one row.
        var p = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
        p.Controls.Add(Caption(label));
        p.Controls.Add(field);
        if (unit.Length > 0) p.Controls.Add(Caption(unit));
        return p;
    }

    static Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(3, 7, 3, 3) };

    /// <summary>
    /// Width capped at Inner with no height limit, so long notes wrap into more lines.
    /// </summary>
    static Label Note(string text) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(Inner, 0), ForeColor = SystemColors.GrayText,
        Margin = new Padding(3, 0, 3, 6),
    };

    CheckBox Check(string key, bool value, Action<bool> set, string? tip = null)
    {
        // The handler is attached after Checked is set, so the starting value isn't written back.
        var c = new CheckBox { Text = Lang.T(key), AutoSize = true, Checked = value };
        c.CheckedChanged += (_, _) => set(c.Checked);
        if (tip != null) _tips!.SetToolTip(c, Lang.T(tip));
        return c;
    }

    static NumericUpDown Num(double value, decimal min, decimal max, int decimals, Action<double> set)
    {
        // Range and decimals are set before Value; left-to-right so numbers read normally in
        // Arabic.
        var n = new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = decimals, Width = 80, RightToLeft = RightToLeft.No };
        // NaN becomes the minimum; other values are rounded to the shown decimals and clamped, so
        // 0.856 × 100 shows as 86 and 700 ppi shows as 600. The handler is attached afterwards, so
        // this doesn't write back.
        n.Value = double.IsNaN(value) ? min : Math.Min(max, Math.Max(min, (decimal)Math.Round(value, decimals)));
        n.ValueChanged += (_, _) => set((double)n.Value);
        return n;
    }

    static TextBox Edit(string value, Action<string> set, bool secret = false)
    {
        // TextChanged is attached after Text is set, so the starting value isn't written back.
        var t = new TextBox { Text = value, Width = 180, UseSystemPasswordChar = secret };
        t.TextChanged += (_, _) => set(t.Text);
        return t;
    }

    /// <summary>Radio buttons for one setting; locked choices are disabled.</summary>
    FlowLayoutPanel Choices<T>(T[] values, T current, Func<T, string> label, Action<T> set,
        Func<T, bool>? locked = null, Func<T, string>? detail = null, bool across = false)
    {
        var p = Stack();
        foreach (var v in values)
        {
            // Buttons in the same panel exclude each other; the notes between them don't break
            // that.
            var r = new RadioButton
            {
                Text = label(v), AutoSize = true, Checked = EqualityComparer<T>.Default.Equals(v, current),
                Enabled = locked?.Invoke(v) != true,
            };
            // The event fires for the button turned off too; only the newly checked one stores its
            // value and refreshes Sync.
            r.CheckedChanged += (_, _) => { if (r.Checked) { set(v); Sync(); } };
            p.Controls.Add(r);
            // Empty details add no note; others sit indented under their button.
            if (detail != null && detail(v) is { Length: > 0 } d)
            {
                var note = Note(d);
                note.Margin = new Padding(20, 0, 3, 4);
                p.Controls.Add(note);
            }
        }
        if (across) Wrap(p);
        return p;
    }

    /// <summary>Lays choices out in rows across (an AutoSize wrapping panel stays one column under Mono).</summary>
    static void Wrap(FlowLayoutPanel p)
    {
        p.FlowDirection = FlowDirection.LeftToRight;
        p.WrapContents = true;
        p.AutoSize = false;
        // Counts rows by adding widths until one would pass Inner; with Inner 330 and three
        // choices 120 wide, the third starts a second row, giving rows = 2.
        int x = 0, rows = 1, height = 0;
        foreach (Control c in p.Controls)
        {
            var w = c.PreferredSize.Width + c.Margin.Horizontal;
            // x > 0 keeps a control wider than Inner on the current row rather than leaving an
            // empty one.
            if (x > 0 && x + w > Inner) { rows++; x = 0; }
            x += w;
            // Every row is assumed as tall as the last control.
            height = c.PreferredSize.Height + c.Margin.Vertical;
        }
        p.Size = new Size(Inner, rows * height);
    }

    Control FolderLine()
    {
        // Fixed width with ellipsis for long paths; the tooltip shows the whole path.
        var path = new Label
        {
            Text = S.OutputFolderPath ?? Lang.T("Not chosen"), AutoSize = false, AutoEllipsis = true,
            Size = new Size(170, 20), Margin = new Padding(3, 7, 3, 3),
        };
        _tips!.SetToolTip(path, S.OutputFolderPath ?? "");
        var choose = new Button { Text = Lang.T("Choose…"), AutoSize = true };
        choose.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = Lang.T("Choose where exported files are saved"), SelectedPath = S.OutputFolderPath ?? "",
            };
            // Cancelling keeps the previous folder.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Updates the setting and the label together.
            S.OutputFolderPath = path.Text = dialog.SelectedPath;
            _tips!.SetToolTip(path, dialog.SelectedPath);
        };
        var line = Line(Lang.T("Folder"), path);
        line.Controls.Add(choose);
        return line;
    }

    // ── The list ─────────────────────────────────────────────────────────────

    ListViewItem Item(Row r)
    {
        // Five cells for the five columns; Tag links the item back to its row for Selected.
        r.Item = new ListViewItem(new[] { Path.GetFileName(r.Path), "", "", "", "" }) { Tag = r, ToolTipText = r.Path };
        Show(r);
        return r.Item;
    }

    /// <summary>Writes a row's state into its list item.</summary>
    void Show(Row r)
    {
        // Rows without an item have nothing to show.
        if (r.Item is not { } item) return;
        // A running message takes the place of the translated state.
        item.SubItems[1].Text = r.Progress ?? Lang.T(r.State);
        item.SubItems[2].Text = r.In >= 0 ? FileSize.Format(r.In) : "";
        item.SubItems[3].Text = r.Out >= 0 ? FileSize.Format(r.Out) : "";
        item.SubItems[4].Text = r.Notes;
    }

    void AcceptDrops(Control c)
    {
        c.AllowDrop = true;
        // Only file drops are accepted, as a copy.
        c.DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true
            ? DragDropEffects.Copy : DragDropEffects.None;
        c.DragDrop += (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths) AddPaths(paths); };
    }

    /// <summary>Adds files, and every supported file inside folders and their subfolders.</summary>
    internal void AddPaths(IEnumerable<string> paths)
    {
        int skipped = 0;
        foreach (var path in paths)
        {
            try
            {
                // Folders are walked through all subfolders; AttributesToSkip of 0 includes hidden
                // and system files, and unreadable folders are passed over. Anything else is taken
                // as one file, even when it doesn't exist.
                IEnumerable<string> files = Directory.Exists(path)
                    ? Directory.EnumerateFiles(path, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }) : [path];
                foreach (var file in files)
                {
                    // Only unsupported files are counted as skipped.
                    if (SourceKinds.Detect(file) == null) { skipped++; continue; }
                    // Files already listed are ignored without counting.
                    if (Find(file) != null) continue;
                    // A missing file gets size -1, so its Before column stays blank.
                    var row = new Row { Path = Path.GetFullPath(file), In = File.Exists(file) ? new FileInfo(file).Length : -1 };
                    _rows.Add(row);
                    _list.Items.Add(Item(row));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        // Set even when nothing was skipped, which clears an older note; the lambda keeps the
        // count for a language switch.
        SetNote(() => skipped > 0 ? Lang.T("%@ unsupported were skipped.", Lang.Files(skipped)) : "");
        SyncButtons();
    }

    void AddFiles()
    {
        using var dialog = new OpenFileDialog
        {
            Multiselect = true, Title = Lang.T("Choose presentations, documents, PDFs and images"),
            Filter = Lang.T("Choose presentations, documents, PDFs and images") + "|"
                + string.Join(";", SourceKinds.AllExtensions.Select(e => "*." + e)),
        };
        if (dialog.ShowDialog(this) == DialogResult.OK) AddPaths(dialog.FileNames);
    }

    void AddFolder()
    {
        using var dialog = new FolderBrowserDialog { Description = Lang.T("Choose presentations, documents, PDFs, images — or whole folders") };
        if (dialog.ShowDialog(this) == DialogResult.OK) AddPaths([dialog.SelectedPath]);
    }

    void Remove(IReadOnlyCollection<Row> rows)
    {
        foreach (var r in rows)
        {
            _rows.Remove(r);
            if (r.Item != null) _list.Items.Remove(r.Item);
        }
        SyncButtons();
    }

    ContextMenuStrip RowMenu()
    {
        var menu = new ContextMenuStrip();
        // Shows the first output of the first selected row; Opening enables this only when that
        // row has outputs.
        var output = new ToolStripMenuItem(Lang.T("Show in File Explorer"), null, (_, _) => Reveal(Selected().First().Outputs[0]));
        var original = new ToolStripMenuItem(Lang.T("Show Original in File Explorer"), null, (_, _) => Reveal(Selected().First().Path));
        var remove = new ToolStripMenuItem(Lang.T("Remove"), null, (_, _) => Remove(Selected()));
        menu.Items.AddRange(new ToolStripItem[] { output, original, new ToolStripSeparator(), remove });
        menu.Opening += (_, e) =>
        {
            var rows = Selected();
            // No selection, no menu.
            e.Cancel = rows.Count == 0;
            output.Enabled = rows.Count > 0 && rows[0].Outputs.Count > 0;
            // Rows can't be removed while an export runs.
            remove.Enabled = !_running;
        };
        return menu;
    }

    List<Row> Selected() => _list.SelectedItems.Cast<ListViewItem>().Select(i => (Row)i.Tag).ToList();

    /// <summary>Shows a file in the file manager: selected in File Explorer on Windows, its folder elsewhere.</summary>
    static void Reveal(string path)
    {
        try
        {
            // On Windows File Explorer selects the file; elsewhere xdg-open opens its folder,
            // without a selection.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                Process.Start("explorer.exe", $"/select,\"{path}\"");
            else
                Process.Start("xdg-open", $"\"{Path.GetDirectoryName(path)}\"");
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException) { }
    }

    // ── Export ──────────────────────────────────────────────────────────────

    /// <summary>Exports every file not yet done (all of them when all are done), several at a time.</summary>
    internal async Task ExportAsync()
    {
        if (_running) return;
        // Reruns everything not Done; when all are Done, all run again. With two Done and one
        // Failed, only the Failed one runs.
        var batch = _rows.Where(r => r.State != "Done").ToList();
        if (batch.Count == 0) batch = _rows.ToList();
        if (batch.Count == 0) return;
        // A copy, so settings edited during the export don't reach it; the password is also read
        // once here.
        var settings = Edition.BasicOnly(S.Clone());
        var password = _password;
        // Old results are cleared so a rerun shows only fresh ones.
        foreach (var r in batch)
        {
            r.Notes = "";
            r.Out = -1;
            r.Outputs = [];
            Set(r, "Queued");
        }
        _running = true;
        _stop = false;
        SetNote(() => "");
        SyncButtons();
        var queue = new ConcurrentQueue<Row>(batch);
        try
        {
            // One worker per processor, never more than files: 3 files on 8 processors start 3
            // workers, 20 files start 8. Each takes rows until the queue is empty or stop is
            // asked. An exception Run doesn't catch ends its worker and comes out of this await
            // after the finally block.
            await Task.WhenAll(Enumerable.Range(0, Math.Min(batch.Count, Environment.ProcessorCount)).Select(_ => Task.Run(() =>
            {
                while (!_stop && queue.TryDequeue(out var r)) Run(r, settings, password);
            })));
        }
        finally
        {
            // Rows never taken from the queue, through stop or an ended worker, become Skipped.
            foreach (var r in batch.Where(r => r.State == "Queued")) Set(r, "Skipped");
            var done = batch.Where(r => r.State == "Done").ToList();
            // Before and after totals count Done rows only.
            long before = done.Sum(r => r.In), after = done.Sum(r => r.Out);
            // At most one output is revealed: the first of the first Done row.
            var shown = done.SelectMany(r => r.Outputs).FirstOrDefault();
            Ui(() =>
            {
                _running = false;
                SetNote(() => Lang.T("%@ exported: %@ → %@", Lang.Files(done.Count), FileSize.Format(before), FileSize.Format(after)));
                SyncButtons();
                if (settings.RevealWhenDone && shown != null) Reveal(shown);
            });
        }
    }

    /// <summary>Exports one file; runs off the UI thread.</summary>
    void Run(Row r, ExportSettings settings, string password)
    {
        // Runs on a worker thread: row fields are written here and shown through Ui.
        r.Progress = Lang.T("Preparing…");
        Ui(() => Show(r));
        try
        {
            // Each file gets its own copy of the settings and its own platform object, so parallel
            // conversions share neither.
            var result = new Converter(settings.Clone(), new WinPlatform(), password).Convert(r.Path, message =>
            {
                r.Progress = message;
                Ui(() => Show(r));
            });
            r.In = result.InputBytes;
            r.Out = result.OutputBytes;
            r.Outputs = result.Outputs;
            r.Notes = string.Join(Lang.ListComma, result.Notes);
            // Set clears the progress message so the Status column shows Done.
            Set(r, "Done");
        }
        catch (Exception e) when (e is ConversionException or IOException or UnauthorizedAccessException or COMException)
        {
            // The exception message becomes the row's note.
            r.Notes = e.Message;
            Set(r, "Failed");
        }
    }

    void Set(Row r, string state)
    {
        r.State = state;
        // Cleared so StatusOf and Show report the state again.
        r.Progress = null;
        Ui(() => Show(r));
    }

    /// <summary>Runs on the UI thread, now when already there.</summary>
    void Ui(Action action)
    {
        try
        {
            // Updates after the window is disposed are dropped.
            if (IsDisposed) return;
            // BeginInvoke doesn't wait, so workers aren't held up by the UI thread.
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }
        catch (InvalidOperationException) { }   // the window closed meanwhile
    }

    /// <summary>The status bar's text, made again when the language changes.</summary>
    void SetNote(Func<string> text) => _status.Text = (_note = text)();

    // ── Language, About, settings ──────────────────────────────────────────────

    void SwitchLanguage()
    {
        Lang.Arabic = !Lang.Arabic;
        // Saved before rebuilding so the language choice persists.
        SaveSettings();
        // Rows, settings and password survive; only controls are made again.
        Build();
    }

    void About() => MessageBox.Show(this,
        $"{Lang.AppName} {Program.Product.Version}\n\n"
            + Lang.T("Exports presentations, documents, spreadsheets, PDFs and pictures - mainly to PDF - with precise control over file size. Office files are exported through PowerPoint, Word and Excel on this PC; nothing is uploaded.")
            + "\n\n" + Lang.T("Command line: %@", Program.Product.CommandName + " --cli"),
        Lang.T("About %@", Lang.AppName), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1,
        Lang.Arabic ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0);

    void SaveSettings()
    {
        // When maximized or minimized, the restore bounds give the normal size, which is what gets
        // saved.
        var size = WindowState == FormWindowState.Normal ? Size : RestoreBounds.Size;
        _app.Width = size.Width;
        _app.Height = size.Height;
        _app.Arabic = Lang.Arabic;
        // A failed save is ignored; the window still works with the settings in memory.
        try { Program.Store.Save(_app); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Workers finish their current file and take no more.
        _stop = true;
        SaveSettings();
        base.OnFormClosing(e);
    }
}
