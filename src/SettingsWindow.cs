/*
 * Provides a two-tab settings form that edits keyboard preferences: candidate count, large text
 * and a live suggestion preview on one tab, and a saved word list on the other. Every user edit
 * goes through RunChange, which writes to the preferences object and shows any exception in a
 * message box. Typing in the sample box calls QueuePreview, which bumps a revision number and
 * restarts a short timer. LoadPreview then asks the worker for suggestions off the UI thread and
 * posts the result to FinishPreview, which drops results whose revision is stale. Dispose sets
 * closingPreview before disposing the worker, so late completions are ignored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class SettingsWindow : Form
{
    /// <summary>
    /// The sample must be the whole string, with 1 to 128 lowercase ASCII letters; \A and \z reject
    /// a trailing newline. So "shubham" matches, but "Shubham" and the empty string do not. The 128
    /// matches the sample box's MaxLength.
    /// </summary>
    internal static readonly Regex ValidSample = new Regex("\\A[a-z]{1,128}\\z");
    /// <summary>
    /// Shown in the second preview label only until the first read that ends without an error.
    /// </summary>
    private const string LoadingPreview = "सूचना तयार होत आहेत…";
    private readonly KeyboardPreferences preferences;
    private readonly KeyboardPreviewWorker previewWorker;
    private readonly Func<bool> readHighContrast;
    private readonly TabControl tabs;
    private readonly FlowLayoutPanel strip;
    private readonly ComboBox count;
    private readonly CheckBox large;
    private readonly TextBox sample;
    private readonly Label first;
    private readonly Label more;
    private readonly ListBox words;
    private readonly TextBox roman;
    private readonly TextBox spelling;
    private readonly Label status;
    private readonly Button remove;
    private readonly Timer timer;
    private readonly Font sampleSmall;
    private readonly Font sampleLarge;
    private readonly Font bodyFont;
    /// <summary>
    /// Incremented by each QueuePreview call. A read captures it, and FinishPreview applies the
    /// result only if the number has not moved since.
    /// </summary>
    private int revision;
    /// <summary>
    /// True from the start of a worker read until FinishPreview runs on the UI thread, so timer
    /// ticks never start overlapping reads.
    /// </summary>
    private bool reading;
    private bool previewReady;
    /// <summary>
    /// Volatile because LoadPreview reads it after an await that resumes on a thread-pool thread.
    /// </summary>
    private volatile bool closingPreview;

    internal SettingsWindow(KeyboardPreferences preferences, Func<IKeyboardPreview> openPreview)
        : this(preferences, openPreview, WindowsHighContrast) {}

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", ExactSpelling = true)]
    private static extern bool SystemParametersInfoW(uint action, uint size, ref HighContrastSettings settings, uint update);

    /// <summary>
    /// Handlers are attached only after count and large get their initial values, so those
    /// assignments do not write back to preferences. Setting sample.Text at the end fires
    /// TextChanged and starts the first preview.
    /// </summary>
    internal SettingsWindow(KeyboardPreferences preferences, Func<IKeyboardPreview> openPreview, Func<bool> readHighContrast)
    {
        this.preferences = preferences;
        this.readHighContrast = readHighContrast;
        previewWorker = new KeyboardPreviewWorker(openPreview);
        Text = "महा मराठी · टायपिंग सेटिंग्ज";
        Font = bodyFont = new Font("Nirmala UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(610, 550);
        MinimumSize = new Size(430, 450);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(tabs = new TabControl { Dock = DockStyle.Fill });
        TabPage general = new TabPage("टायपिंग") { Padding = new Padding(16) };
        TabPage words = new TabPage("माझे शब्द") { Padding = new Padding(16) };
        tabs.TabPages.Add(general);
        tabs.TabPages.Add(words);

        TableLayoutPanel grid = Column();
        general.Controls.Add(grid);
        Add(grid, Caption("मराठी सूचनांची संख्या"));
        count = new ComboBox();
        count.Name = "count";
        count.DropDownStyle = ComboBoxStyle.DropDownList;
        count.Width = 84;
        count.Items.AddRange(new object[] { 3, 5 });
        count.SelectedItem = preferences.CandidateCount;
        Add(grid, count);
        large = new CheckBox();
        large.Name = "large";
        large.AutoSize = true;
        large.Checked = preferences.LargeText;
        large.Text = "मोठी अक्षरे";
        Add(grid, large);
        Add(grid, Caption("इंग्रजी अक्षरांत लिहून पाहा"));
        sample = new TextBox();
        sample.Name = "sample";
        sample.MaxLength = 128;
        sample.Dock = DockStyle.Top;
        sample.ImeMode = ImeMode.Disable;
        Add(grid, sample);
        Add(grid, Caption("सूचनांचे पूर्वावलोकन"));
        first = new Label();
        first.Name = "previewFirst";
        first.AutoSize = true;
        first.Padding = new Padding(8, 4, 8, 4);
        more = new Label();
        more.Name = "previewMore";
        more.AutoSize = true;
        more.Padding = new Padding(4);
        strip = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(5) };
        strip.Controls.Add(first);
        strip.Controls.Add(more);
        Add(grid, strip);

        TableLayoutPanel listGrid = Column();
        words.Controls.Add(listGrid);
        Add(listGrid, Caption("इंग्रजी शब्द"));
        roman = new TextBox();
        roman.Name = "roman";
        roman.MaxLength = 128;
        roman.Dock = DockStyle.Top;
        roman.ImeMode = ImeMode.Disable;
        Add(listGrid, roman);
        Add(listGrid, Caption("मराठी स्पेलिंग"));
        spelling = new TextBox();
        spelling.Name = "spelling";
        spelling.MaxLength = 128;
        spelling.Dock = DockStyle.Top;
        Add(listGrid, spelling);
        FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        Button save = Button("save", "शब्द जतन करा");
        remove = Button("remove", "निवडलेला शब्द काढा");
        remove.Enabled = false;
        actions.Controls.Add(save);
        actions.Controls.Add(remove);
        Add(listGrid, actions);
        status = new Label { Name = "status", AutoSize = true };
        Add(listGrid, status);
        Add(listGrid, Caption("जतन केलेले शब्द"));
        // This last row uses a 100 percent style instead of the AutoSize rows that Add creates, so
        // the list takes all the remaining height.
        int list = listGrid.RowCount++;
        listGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        this.words = new ListBox();
        listGrid.Controls.Add(this.words, 0, list);
        this.words.Dock = DockStyle.Fill;
        this.words.IntegralHeight = false;
        this.words.Name = "words";
        // Selecting a saved word copies it into both boxes, so saving again overwrites that entry.
        // Remove stays enabled only while an item is selected.
        this.words.SelectedIndexChanged += delegate
        {
            Word value = this.words.SelectedItem as Word;
            remove.Enabled = value != null;
            if (value != null) { roman.Text = value.Roman; spelling.Text = value.Marathi; }
        };
        // Both fields are trimmed before saving, and the list is reloaded with the saved key
        // selected. If SaveWord throws, the later steps are skipped and RunChange shows the
        // message.
        save.Click += delegate { RunChange(() => { this.preferences.SaveWord(roman.Text.Trim(), spelling.Text.Trim()); ReloadWords(roman.Text.Trim()); status.Text = "शब्द जतन केला."; QueuePreview(); }); };
        remove.Click += delegate { RunChange(() => { Word value = this.words.SelectedItem as Word; if (value == null) { return; } this.preferences.DeleteWord(value.Roman); ReloadWords(null); roman.Clear(); spelling.Clear(); status.Text = "शब्द काढला."; QueuePreview(); }); };
        // SelectedItem holds the boxed int 3 or 5 added above, so the cast unboxes it directly.
        count.SelectedIndexChanged += delegate { RunChange(() => { this.preferences.CandidateCount = (int)count.SelectedItem; QueuePreview(); }); };
        large.CheckedChanged += delegate { RunChange(() => { this.preferences.LargeText = large.Checked; ApplySize(); }); };
        // The 120 ms interval debounces typing: each keystroke restarts it, and a read starts only
        // after a pause.
        timer = new Timer { Interval = 120 };
        timer.Tick += delegate { LoadPreview(); };
        sample.TextChanged += delegate { QueuePreview(); };
        sampleSmall = new Font("Nirmala UI", 11F);
        sampleLarge = new Font("Nirmala UI", 15F);
        ApplyPalette();
        ApplySize();
        ReloadWords(null);
        sample.Text = "shubham";
        Shown += delegate { sample.Focus(); sample.SelectAll(); };
    }

    /// <summary>
    /// Size must be filled in before the call. If the call fails, the result falls back to
    /// SystemInformation.HighContrast; otherwise the lowest flag bit decides.
    /// </summary>
    private static bool WindowsHighContrast()
    {
        HighContrastSettings settings = new HighContrastSettings
        {
            Size = (uint)Marshal.SizeOf(typeof(HighContrastSettings))
        };
        return SystemParametersInfoW(0x42, settings.Size, ref settings, 0)
            ? (settings.Flags & 0x00000001) != 0
            : SystemInformation.HighContrast;
    }

    /// <summary>
    /// Uses system colors while high contrast is on and fixed colors otherwise. It runs once from
    /// the constructor and again whenever WndProc sees a relevant message.
    /// </summary>
    private void ApplyPalette()
    {
        bool highContrast = readHighContrast();
        BackColor = highContrast ? SystemColors.Window : Color.White;
        ForeColor = highContrast ? SystemColors.WindowText : SystemColors.ControlText;
        foreach (TabPage page in tabs.TabPages)
        {
            page.BackColor = BackColor;
            page.ForeColor = ForeColor;
        }
        strip.BackColor = highContrast ? SystemColors.Window : Color.FromArgb(237, 245, 245);
        first.BackColor = highContrast ? SystemColors.Highlight : Color.FromArgb(7, 93, 97);
        first.ForeColor = highContrast ? SystemColors.HighlightText : Color.White;
        // A status Label needs an explicit foreground when the background changes.
        status.ForeColor = highContrast ? SystemColors.WindowText : Color.DarkSlateGray;
    }

    /// <summary>
    /// Base handling runs first. The null check skips messages that arrive before the constructor
    /// assigns readHighContrast, and the disposal checks skip them during teardown.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if ((m.Msg == 0x15 || m.Msg == 0x1A || m.Msg == 0x031A) && readHighContrast != null
            && !Disposing && !IsDisposed)
        {
            ApplyPalette();
        }
    }

    private static TableLayoutPanel Column()
    {
        return new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 0, AutoScroll = true };
    }

    /// <summary>
    /// The post-increment returns the old count as the new row's index: on an empty grid the
    /// control goes in row 0 and RowCount becomes 1.
    /// </summary>
    private static void Add(TableLayoutPanel grid, Control control)
    {
        int row = grid.RowCount++;
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.Controls.Add(control, 0, row);
    }

    private static Label Caption(string text)
    {
        return new Label { Text = text, AutoSize = true, Margin = new Padding(3, 10, 3, 3) };
    }

    private static Button Button(string name, string text)
    {
        return new Button { Name = name, Text = text, AutoSize = true, Padding = new Padding(5, 2, 5, 2) };
    }

    /// <summary>
    /// Rebuilds the list from preferences.Words(). When an entry's key equals select, selecting it
    /// raises SelectedIndexChanged, which re-enables remove and refills the boxes. Passing null
    /// leaves nothing selected and remove disabled.
    /// </summary>
    private void ReloadWords(string select)
    {
        remove.Enabled = false;
        words.Items.Clear();
        foreach (KeyValuePair<string, string> one in preferences.Words())
        {
            Word item = new Word { Roman = one.Key, Marathi = one.Value };
            words.Items.Add(item);
            if (one.Key == select) { words.SelectedItem = item; }
        }
    }

    /// <summary>
    /// Any exception ends the change at the step that threw and is shown as an information box.
    /// Steps that already ran are not undone.
    /// </summary>
    private void RunChange(Action change)
    {
        try { change(); }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void ApplySize()
    {
        first.Font = more.Font = large.Checked ? sampleLarge : sampleSmall;
    }

    /// <summary>
    /// Stop followed by Start resets the countdown. The loading text appears only before the first
    /// successful read and only while the sample is valid.
    /// </summary>
    private void QueuePreview()
    {
        revision++;
        timer.Stop();
        timer.Start();
        first.Text = "";
        more.Text = !previewReady && ValidSample.IsMatch(sample.Text) ? LoadingPreview : "";
    }

    /// <summary>
    /// Runs from the timer tick. If a read is in flight it just returns; FinishPreview later sees
    /// the changed revision and restarts the timer. Invalid text never reaches the worker: empty
    /// text clears both labels, and other text shows a hint. Because of ConfigureAwait(false), the
    /// code after the await runs off the UI thread, so the result is posted back with BeginInvoke.
    /// </summary>
    private async void LoadPreview()
    {
        timer.Stop();
        if (reading || IsDisposed) { return; }
        string value = sample.Text;
        if (!ValidSample.IsMatch(value))
        {
            first.Text = "";
            more.Text = value.Length == 0 ? "" : "एक शब्द लहान इंग्रजी अक्षरांत लिहा.";
            return;
        }
        reading = true;
        int request = revision;
        string[] values = null;
        string error = null;
        try { values = await previewWorker.Read(value).ConfigureAwait(false); }
        catch (Exception failed) { error = failed.Message; }
        // Once disposal has begun, nothing is posted to the form.
        if (closingPreview) { return; }
        Action show = () => FinishPreview(request, values, error);
        try { BeginInvoke(show); }
        catch (InvalidOperationException)
        {
            // The form closed while the worker was responding.
            if (!closingPreview) { throw; }
        }
    }

    /// <summary>
    /// Runs on the UI thread. A successful read marks the preview ready even when the result turns
    /// out stale. If request 3 returns after typing has moved revision to 4, it is dropped and the
    /// timer restarts to read the newer text. For ["a","b","c"], first shows "a" and more shows "b
    /// c".
    /// </summary>
    private void FinishPreview(int request, string[] values, string error)
    {
        if (closingPreview) { return; }
        reading = false;
        if (error == null) { previewReady = true; }
        if (request != revision) { timer.Start(); return; }
        if (error != null) { more.Text = error; return; }
        first.Text = values.Length == 0 ? "" : values[0];
        more.Text = values.Length > 1 ? string.Join("     ", values, 1, values.Length - 1) : "";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // A preview task can be finishing while settings is closing. Dispose
            // the shared helper with the form, not with each asynchronous read.
            closingPreview = true;
            timer.Dispose();
            previewWorker.Dispose();
        }
        base.Dispose(disposing);
        // The fonts are disposed after base.Dispose, so the controls that use them are torn down
        // first.
        if (disposing)
        {
            sampleSmall.Dispose();
            sampleLarge.Dispose();
            bodyFont.Dispose();
        }
    }

    /// <summary>
    /// The ListBox shows ToString. Roman is the key that DeleteWord and ReloadWords match on.
    /// </summary>
    private sealed class Word
    {
        internal string Roman;
        internal string Marathi;
        public override string ToString() { return Roman + "   →   " + Marathi; }
    }

    /// <summary>
    /// Passed by reference to SystemParametersInfoW, so the field order and Size (its marshaled
    /// size) define the layout the call fills.
    /// </summary>
    private struct HighContrastSettings
    {
        internal uint Size;
        internal uint Flags;
        internal IntPtr DefaultScheme;
    }
}
