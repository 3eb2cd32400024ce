/*
 * Provides the windowed front end: a right-to-left form that finds the game folder and runs
 * install or removal. Engine log and progress callbacks arrive on worker threads and go through
 * UI(), which posts them to the form's thread. Folder discovery first tries Steam registry paths,
 * library files and per-drive guesses, then optionally DeepFind on a background thread. Install
 * and Remove run on a background thread, with both buttons disabled until it ends.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Diagnostics;
using Microsoft.Win32;

class SetupForm : Form {
    TextBox path; RichTextBox log; ProgressBar bar; Button bInstall, bRemove;
    SetupConfig cfg; Engine eng;
    readonly Color Navy = Color.FromArgb(11, 20, 38), Panel2 = Color.FromArgb(18, 30, 56), Gold = Color.FromArgb(222, 178, 84), Gold2 = Color.FromArgb(160, 118, 40), Txt = Color.FromArgb(225, 230, 240), Red = Color.FromArgb(150, 40, 40);

    public SetupForm() {
        cfg = SetupConfig.Load();
        // Engine errors are shown in salmon; other messages use the default text colour.
        eng = new Engine(cfg, (m, err) => UI(() => Log(m, err ? (Color?)Color.Salmon : null)));
        // Progress is clamped to 0–100 so ProgressBar.Value never throws; for example, 130 shows
        // as 100.
        eng.Progress = (p) => UI(() => bar.Value = Math.Max(0, Math.Min(100, p)));
        this.Text = cfg.Title + " - " + cfg.Brand + " V1";
        ClientSize = new Size(760, 560); BackColor = Navy; ForeColor = Txt;
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        // The form mirrors to right-to-left, but the path box is set back to left-to-right so file
        // paths read normally.
        RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; Font = new Font("Segoe UI", 10f);
        // A missing icon or logo resource makes Res throw, and the window opens without it.
        try { Icon = new Icon(Res("app.ico")); } catch { }
        var head = new Panel { Dock = DockStyle.Top, Height = 190, BackColor = Navy };
        // Draws a 3-pixel gold gradient line at y 186, along the bottom edge of the 190-pixel
        // header.
        head.Paint += (s, e) => { using (var br = new LinearGradientBrush(new Rectangle(0, 186, Width, 3), Gold2, Gold, 0f)) e.Graphics.FillRectangle(br, 0, 186, Width, 3); };
        var logo = new PictureBox { Size = new Size(150, 154), Location = new Point(18, 18), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        try { logo.Image = Image.FromStream(Res("logo.png")); } catch { }
        var t1 = new Label { Text = cfg.Title, Font = new Font("Segoe UI", 24f, FontStyle.Bold), ForeColor = Gold, AutoSize = true, Location = new Point(190, 34), BackColor = Color.Transparent };
        var t2 = new Label { Text = cfg.Subtitle, Font = new Font("Segoe UI", 12f), ForeColor = Txt, AutoSize = true, Location = new Point(192, 88), BackColor = Color.Transparent };
        var t3 = new Label { Text = cfg.Credit, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Gold, AutoSize = true, Location = new Point(192, 124), BackColor = Color.Transparent };
        head.Controls.AddRange(new Control[] { logo, t1, t2, t3 });
        var lbl = new Label { Text = "مجلد اللعبة:", AutoSize = true, Location = new Point(20, 208), ForeColor = Gold };
        path = new TextBox { Location = new Point(20, 234), Width = 480, BackColor = Panel2, ForeColor = Txt, BorderStyle = BorderStyle.FixedSingle, RightToLeft = RightToLeft.No };
        var bBrowse = Btn("استعراض...", Panel2, Txt, new Point(512, 231), 110);
        var bFind = Btn("بحث تلقائي", Panel2, Txt, new Point(630, 231), 110);
        bInstall = Btn("ثبّت التعريب", Gold, Navy, new Point(20, 280), 350); bInstall.Height = 50; bInstall.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        bRemove = Btn("إزالة التعريب", Red, Color.White, new Point(390, 280), 350); bRemove.Height = 50; bRemove.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        bar = new ProgressBar { Location = new Point(20, 342), Width = 720, Height = 10, Style = ProgressBarStyle.Continuous };
        log = new RichTextBox { Location = new Point(20, 362), Size = new Size(720, 180), BackColor = Panel2, ForeColor = Txt, BorderStyle = BorderStyle.None, ReadOnly = true, Font = new Font("Segoe UI", 10f) };
        Controls.AddRange(new Control[] { head, lbl, path, bBrowse, bFind, bInstall, bRemove, bar, log });
        bBrowse.Click += (s, e) => { using (var d = new FolderBrowserDialog { Description = "اختر مجلد اللعبة" }) if (d.ShowDialog(this) == DialogResult.OK) { path.Text = d.SelectedPath; Check(); } };
        bFind.Click += (s, e) => AutoFind();
        bInstall.Click += (s, e) => Run(true);
        bRemove.Click += (s, e) => Run(false);
        // AutoFind runs on Shown, when the window handle exists, so its UI() calls are not
        // dropped.
        Shown += (s, e) => { Log("مرحباً بك في مثبت تعريب " + cfg.Brand + ".", Gold); AutoFind(); };
    }
    Button Btn(string t, Color bg, Color fg, Point p, int w) {
        var b = new Button { Text = t, BackColor = bg, ForeColor = fg, FlatStyle = FlatStyle.Flat, Location = p, Width = w, Height = 30, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = Gold2; return b;
    }
    static Stream Res(string n) { var a = System.Reflection.Assembly.GetExecutingAssembly(); return a.GetManifestResourceStream(a.GetManifestResourceNames().First(x => x.EndsWith(n))); }
    /// <summary>
    /// The caret moves to the end before the colour is set, so the colour applies only to the
    /// appended text.
    /// </summary>
    void Log(string s, Color? c = null) { log.SelectionStart = log.TextLength; log.SelectionColor = c ?? Txt; log.AppendText(s + "\n"); log.ScrollToCaret(); }
    /// <summary>
    /// BeginInvoke returns without waiting; actions posted before the handle exists are silently
    /// dropped.
    /// </summary>
    void UI(Action a) { if (IsHandleCreated) BeginInvoke(a); }
    void AutoFind() {
        var cand = new List<string>();
        foreach (var k in new[] { @"HKEY_CURRENT_USER\Software\Valve\Steam", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam" }) {
            foreach (var v in new[] { "SteamPath", "InstallPath" }) {
                try { var p = Registry.GetValue(k, v, null) as string; if (p != null) cand.Add(p.Replace('/', '\\')); } catch { }
            }
        }
        // The loop works on a copy because it adds library paths to cand.
        foreach (var st in cand.ToArray()) {
            try {
                var vdf = Path.Combine(st, @"steamapps\libraryfolders.vdf");
                // Pulls each "path" entry from libraryfolders.vdf and collapses escaped
                // backslashes; the file text D:\\SteamLibrary becomes D:\SteamLibrary.
                if (File.Exists(vdf)) foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\"")) cand.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
            } catch { }
        }
        foreach (var dr in DriveInfo.GetDrives()) if (dr.DriveType == DriveType.Fixed && dr.IsReady) { cand.Add(Path.Combine(dr.RootDirectory.FullName, "SteamLibrary")); cand.Add(Path.Combine(dr.RootDirectory.FullName, @"Program Files (x86)\Steam")); cand.Add(Path.Combine(dr.RootDirectory.FullName, "Games")); }
        // Duplicates are removed case-insensitively, and the first valid folder wins, checking
        // steamapps\common\<Folder> before <lib>\<Folder>.
        foreach (var lib in cand.Distinct(StringComparer.OrdinalIgnoreCase)) {
            foreach (var p in new[] { Path.Combine(lib, @"steamapps\common\" + cfg.Folder), Path.Combine(lib, cfg.Folder) })
                if (eng.ValidGame(p)) { path.Text = p; Log("تم العثور على اللعبة: " + p, Color.LightGreen); Check(); return; }
        }
        // The disk search runs only when the manifest sets deepfind=1.
        if (!cfg.DeepFind) { Log("لم أجد اللعبة تلقائياً. اضغط \"استعراض\" واختر مجلدها.", Color.Orange); return; }
        Log("جارٍ البحث عن اللعبة في الأقراص...");
        // DeepFind walks whole drives, so it runs on a background thread and posts its result back
        // through UI().
        new System.Threading.Thread(() => { string f = DeepFind(); UI(() => { if (f != null) { path.Text = f; Log("تم العثور على اللعبة: " + f, Color.LightGreen); Check(); } else Log("لم أجد اللعبة تلقائياً. اضغط \"استعراض\" واختر مجلدها.", Color.Orange); }); }) { IsBackground = true }.Start();
    }
    /// <summary>
    /// Search order: a running game process, then Epic and GOG install records, then a
    /// breadth-first disk scan; "--find" also calls this without showing the form.
    /// </summary>
    public string DeepFind()
    {
        // شغّال حالياً؟ أعلى ضمان
        foreach (var pn in cfg.Procs)
            foreach (var pr in Process.GetProcessesByName(pn)) {
                // Checks the executable's folder, its parent and its grandparent; reading
                // MainModule can throw for some processes, and that process is skipped.
                try { string d = Path.GetDirectoryName(pr.MainModule.FileName);
                      for (int up = 0; up < 3 && d != null; up++, d = Path.GetDirectoryName(d))
                          if (AllMarkers(d)) return d; } catch { }
            }
        var hits = new List<string>();
        // مسارات تثبيت من بيانات Epic وسجل GOG
        try {
            // Epic stores one .item file per install under ProgramData; the regex takes
            // InstallLocation, and separators are normalised to single backslashes.
            string epic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Epic\EpicGamesLauncher\Data\Manifests");
            if (Directory.Exists(epic))
                foreach (var f in Directory.GetFiles(epic, "*.item")) {
                    try { var m = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(f), "\"InstallLocation\"\\s*:\\s*\"([^\"]+)\"");
                          if (m.Success) hits.Add(m.Groups[1].Value.Replace("\\\\", "\\").Replace('/', '\\')); } catch { }
                }
        } catch { }
        // Reads each GOG game's "path" value from both registry views.
        foreach (var gk in new[] { @"SOFTWARE\WOW6432Node\GOG.com\Games", @"SOFTWARE\GOG.com\Games" })
            try { using (var k = Registry.LocalMachine.OpenSubKey(gk)) if (k != null)
                      foreach (var sub in k.GetSubKeyNames()) using (var s = k.OpenSubKey(sub)) { var v = s == null ? null : s.GetValue("path") as string; if (v != null) hits.Add(v); }
            } catch { }
        // A store path is accepted here only with all markers present, a recognised variant, and
        // no existing install.
        foreach (var h in hits) try { if (AllMarkers(h) && eng.VariantOf(h) != null && !eng.IsInstalled(h)) return h; } catch { }
        // بحث في المجلدات: الشائع أولاً ثم الأقراص كلها
        var seeds = new List<string>();
        // Seeds put the user's Downloads, Desktop and Documents before whole fixed drives.
        string profile = Environment.GetEnvironmentVariable("USERPROFILE");
        if (profile != null) foreach (var sfx in new[] { "Downloads", "Desktop", "Documents" }) seeds.Add(Path.Combine(profile, sfx));
        foreach (var dr in DriveInfo.GetDrives()) try { if (dr.DriveType == DriveType.Fixed && dr.IsReady) seeds.Add(dr.RootDirectory.FullName); } catch { }
        // The skip list is matched against the folder's own name, case-insensitively, at any
        // depth.
        var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Windows", "$Recycle.Bin", "System Volume Information", "ProgramData", "AppData", "Recovery", "$WinREAgent", "node_modules", ".git" };
        var cands = new List<string>();
        foreach (var seed in seeds) {
            var q = new Queue<KeyValuePair<string, int>>();
            q.Enqueue(new KeyValuePair<string, int>(seed, 0));
            while (q.Count > 0) {
                var it = q.Dequeue();
                // A folder holding all markers is recorded once by its normalised full path and
                // not searched further.
                if (AllMarkers(it.Key)) { var full = Path.GetFullPath(it.Key).TrimEnd('\\'); if (!cands.Contains(full, StringComparer.OrdinalIgnoreCase)) cands.Add(full); continue; }
                // Folders four levels below a seed are still checked for markers but not expanded.
                if (it.Value >= 4) continue;
                string[] subs;
                // Unreadable folders are skipped.
                try { subs = Directory.GetDirectories(it.Key); } catch { continue; }
                foreach (var s in subs) if (!skip.Contains(Path.GetFileName(s))) q.Enqueue(new KeyValuePair<string, int>(s, it.Value + 1));
            }
        }
        // Preference order: a recognised variant that is not installed, then any recognised
        // variant, then the first marker match, or null if nothing matched.
        foreach (var c in cands) try { if (eng.VariantOf(c) != null && !eng.IsInstalled(c)) return c; } catch { }
        foreach (var c in cands) try { if (eng.VariantOf(c) != null) return c; } catch { }
        return cands.FirstOrDefault();
    }
    bool AllMarkers(string dir) {
        // An empty marker list matches no folder; each marker must exist as a non-empty file, with
        // '/' in the manifest read as '\'.
        return cfg.Markers.Count > 0 && cfg.Markers.All(m => { string p = Path.Combine(dir, m.Replace('/', '\\')); return File.Exists(p) && new FileInfo(p).Length > 0; });
    }
    string Root() { return path.Text.Trim(); }
    void Check() {
        if (!eng.ValidGame(Root())) { Log("هذا المجلد لا يحتوي على اللعبة.", Color.Orange); return; }
        // If IsInstalled throws, the status line is skipped.
        try { Log(eng.IsInstalled(Root()) ? "الحالة: التعريب مثبت." : "الحالة: التعريب غير مثبت."); } catch { }
    }
    void Run(bool install) {
        if (!eng.ValidGame(Root())) { Log("اختر مجلد اللعبة أولاً.", Color.Orange); return; }
        // Install and removal are refused while the game is running.
        if (eng.GameRunning()) { Log("أغلق اللعبة أولاً ثم أعد المحاولة.", Color.Orange); return; }
        // Disabling both buttons stops a second run from starting while this one works.
        bInstall.Enabled = bRemove.Enabled = false; bar.Value = 0;
        // The path is read on the UI thread before the worker starts, because the worker must not
        // touch the TextBox.
        string root = Root();
        new System.Threading.Thread(() => {
            try {
                if (install) {
                    bool ok = eng.Install(root);
                    UI(() => { Log(ok ? "تم تثبيت التعريب بنجاح! استمتع باللعبة." : "انتهت العملية مع أخطاء، راجع الرسائل أعلاه.", ok ? Color.LightGreen : Color.Salmon); if (ok) Log("تعريب: " + cfg.Brand, Gold); });
                } else { bool ok = eng.Remove(root); UI(() => Log(ok ? "تمت إزالة التعريب. اللعبة عادت كما كانت." : "انتهت العملية مع أخطاء، راجع الرسائل أعلاه.", ok ? Color.LightGreen : Color.Salmon)); }
            } catch (Exception ex) { UI(() => Log("خطأ: " + ex.Message + "\nلم يتضرر شيء، أعد المحاولة.", Color.Salmon)); }
            // Sits outside the try, so the buttons come back after success, failure or a caught
            // exception.
            UI(() => bInstall.Enabled = bRemove.Enabled = true);
        }) { IsBackground = true }.Start();
    }
}
