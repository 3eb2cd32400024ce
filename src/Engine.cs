/*
 * Installs, detects and removes a translation of a game from a bundle of files embedded in the
 * running assembly, following the list of actions in a SetupConfig. VariantOf matches the game
 * folder to a known release by file size, and ActsFor keeps only the actions for that release.
 * Install and Remove then go through those actions in order, dispatching on each action's Kind.
 * Every change keeps something it can undo with: a ".arabic_orig" backup copy, an ".arabic_len"
 * length marker, or ".arabic_poke" saved bytes. Load must run before Payload or the files
 * dictionary is read; Install and Remove call it first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

class Engine
{
    public SetupConfig Config;
    /// <summary>
    /// Base for actions whose Root starts with "docs:"; it is the user's Personal (Documents)
    /// folder.
    /// </summary>
    public string Docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
    public string AppData;
    /// <summary>
    /// Receives percentages from 0 to 100 and defaults to an empty delegate, so the code calls it
    /// without a null check.
    /// </summary>
    public Action<int> Progress = delegate { };
    /// <summary>
    /// Takes a message and a flag; the code passes true on error paths and false for progress or
    /// information.
    /// </summary>
    public Action<string, bool> Log;
    /// <summary>
    /// Embedded bundle keyed by backslash-normalized relative path, compared case-insensitively. It
    /// stays null until Load runs.
    /// </summary>
    Dictionary<string, byte[]> files;

    public Engine(SetupConfig c, Action<string, bool> log)
    {
        Config = c; Log = log;
        AppData = Environment.GetEnvironmentVariable("APPDATA");
    }

    /// <summary>
    /// Turns forward slashes into backslashes so config paths and bundle keys compare equal; for
    /// example "Data/a.bin" becomes "Data\a.bin".
    /// </summary>
    static string Norm(string s) { return s.Replace('/', '\\'); }

    /// <summary>
    /// A Root of "appdata:X" resolves to %APPDATA%\X (the prefix is 8 characters) and "docs:X" to
    /// Documents\X (5 characters). A null Root, or any other Root, falls back to the game folder.
    /// </summary>
    public string BaseOf(Act a, string game)
    {
        if (a.Root != null && a.Root.StartsWith("appdata:")) return Path.Combine(AppData, a.Root.Substring(8));
        if (a.Root != null && a.Root.StartsWith("docs:")) return Path.Combine(Docs, a.Root.Substring(5));
        return game;
    }
    /// <summary>
    /// Produces the absolute target path, so later string checks against the game folder and
    /// suffixes such as ".arabic_orig" all work on one canonical form.
    /// </summary>
    string Dest(Act a, string game) { return Path.GetFullPath(Path.Combine(BaseOf(a, game), Norm(a.Dst))); }

    /// <summary>
    /// Runs at most once. It reads the first manifest resource whose name ends in "payload.lzms",
    /// passes it through Lzms.Unpack and Lzms.Unbundle, and keeps each entry. If two entries
    /// normalize to the same key, the later one replaces the earlier.
    /// </summary>
    void Load()
    {
        if (files != null) return;
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        byte[] payload;
        using (var s = asm.GetManifestResourceStream(asm.GetManifestResourceNames().First(x => x.EndsWith("payload.lzms"))))
        { var m = new MemoryStream(); s.CopyTo(m); payload = m.ToArray(); }
        files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in Lzms.Unbundle(Lzms.Unpack(payload))) files[Norm(kv.Key)] = kv.Value;
    }

    /// <summary>
    /// Returns null when nothing is found, and every caller treats null as a missing file. It
    /// requires Load to have run.
    /// </summary>
    byte[] Payload(string name)
    {
        // A "sysfont:" name is read from the system Fonts folder rather than from the bundle.
        if (name.StartsWith("sysfont:"))
        {
            var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), name.Substring(8));
            if (!File.Exists(p)) return null;
            return File.ReadAllBytes(p);
        }
        byte[] v;
        if (files.TryGetValue(Norm(name), out v)) return v;
        // A large entry can be stored in numbered pieces. If "a.bin" is absent but "a.bin.000" and
        // "a.bin.001" exist, the pieces are sorted and joined in order, and a suffix that is not
        // exactly three digits is ignored.
        var parts = files.Keys.Where(k => k.StartsWith(Norm(name) + ".", StringComparison.OrdinalIgnoreCase) &&
                                          Regex.IsMatch(k.Substring(name.Length + 1), @"^\d{3}$")).OrderBy(k => k).ToList();
        if (parts.Count == 0) return null;
        var m = new MemoryStream();
        foreach (var k in parts) m.Write(files[k], 0, files[k].Length);
        return m.ToArray();
    }

    /// <summary>
    /// Each variant is read as [name, relative file, expected length]. The first variant whose file
    /// has the expected length is returned. An empty list returns "", so only actions with a null
    /// or empty Variant match. No match returns null, meaning the release is unsupported.
    /// </summary>
    public string VariantOf(string game)
    {
        if (Config.Variants.Count == 0) return "";
        foreach (var v in Config.Variants)
        {
            var p = Path.Combine(game, Norm(v[1]));
            if (!File.Exists(p)) continue;
            // After Append has grown the file, its current size no longer identifies the release,
            // so the original length saved in the ".arabic_len" marker is compared instead.
            string len = File.Exists(p + ".arabic_len") ? File.ReadAllText(p + ".arabic_len").Trim() : new FileInfo(p).Length.ToString();
            if (len == v[2]) return v[0];
        }
        return null;
    }

    /// <summary>
    /// Null means the folder's release is unknown; callers report that the game version is
    /// unsupported rather than acting on an empty list.
    /// </summary>
    public List<Act> ActsFor(string game)
    {
        string v = VariantOf(game);
        if (v == null) return null;
        return Config.Acts.Where(a => a.Variant == null || a.Variant == v).ToList();
    }

    /// <summary>
    /// Accepts any existing folder when no markers are configured. Otherwise at least one marker
    /// must exist there as a file or a folder.
    /// </summary>
    public bool ValidGame(string root)
    {
        return Directory.Exists(root) &&
            (Config.Markers.Count == 0 || Config.Markers.Any(m => File.Exists(Path.Combine(root, Norm(m))) || Directory.Exists(Path.Combine(root, Norm(m)))));
    }

    public bool GameRunning()
    {
        // True if any configured process name has at least one running instance.
        return Config.Procs.Any(p => Process.GetProcessesByName(p).Length > 0);
    }

    /// <summary>
    /// The answer comes from the first action whose kind has a checkable trace. Kinds such as lang,
    /// kv and reg are skipped, and a tree action with no matching bundle entries also falls through
    /// to the next action.
    /// </summary>
    public bool IsInstalled(string game)
    {
        var acts = ActsFor(game);
        if (acts == null) return false;
        foreach (var a in acts)
        {
            if (a.Kind == "copy") return File.Exists(Dest(a, game));
            if (a.Kind == "patch" || a.Kind == "swap" || a.Kind == "swapopt" || a.Kind == "crc0" || a.Kind == "upk") return File.Exists(Dest(a, game) + ".arabic_orig");
            if (a.Kind == "append") return File.Exists(Dest(a, game) + ".arabic_len");
            if (a.Kind == "poke") return File.Exists(Dest(a, game) + ".arabic_poke" + a.Num);
            if (a.Kind == "tree")
            {
                Load();
                // Checks a single representative file of the tree: the first bundle key under the
                // Src prefix.
                var first = files.Keys.FirstOrDefault(x => x.StartsWith(Norm(a.Src) + "\\", StringComparison.OrdinalIgnoreCase));
                if (first != null) return File.Exists(Path.Combine(Dest(a, game), first.Substring(a.Src.Length + 1)));
            }
        }
        return false;
    }

    /// <summary>
    /// Resets every "m_Crc" number inside the base64 "m_ExtraDataString" of a JSON file, keeping
    /// the byte length unchanged. It backs up the file once and rewrites only when at least one
    /// byte changed.
    /// </summary>
    bool Crc0(string dst)
    {
        if (!File.Exists(dst)) { Log("ملف اللعبة غير موجود: " + Path.GetFileName(dst), true); return false; }
        string json = File.ReadAllText(dst, Encoding.UTF8);
        var m = Regex.Match(json, @"""m_ExtraDataString""\s*:\s*""([^""]*)""");
        if (!m.Success) { Log("تعذّر تجهيز " + Path.GetFileName(dst) + " (صيغة غير متوقعة).", true); return false; }
        byte[] bin = Convert.FromBase64String(m.Groups[1].Value);
        // The decoded blob is UTF-16LE text, so the key is searched as Unicode bytes and each
        // digit is a digit byte followed by a zero byte.
        byte[] key = Encoding.Unicode.GetBytes("\"m_Crc\":");
        int changed = 0;
        for (int i = 0; i + key.Length < bin.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < key.Length; j++) if (bin[i + j] != key[j]) { match = false; break; }
            if (!match) continue;
            int p = i + key.Length;
            bool firstZero = true;
            // يصفّر قيمة m_Crc فحسب ("0"+null لكل رقم) حتى لا تنقطع سلسلة JSON
            while (p + 1 < bin.Length && bin[p] >= 0x30 && bin[p] <= 0x39 && bin[p + 1] == 0)
            {
                // Keeps the width by writing "0" and then spaces. For example, the value 4821
                // becomes "0" followed by three spaces, so the text stays the same length and
                // nothing after it shifts.
                byte want = firstZero ? (byte)0x30 : (byte)0x20;
                if (bin[p] != want) { bin[p] = want; changed++; }
                firstZero = false;
                p += 2;
            }
            // Moves the scan past the rewritten digits; together with the loop's i++, the search
            // resumes at p.
            i = p - 1;
        }
        // When no digit changed, the file is already prepared; nothing is written and this counts
        // as success.
        if (changed == 0) { Log("• ملف الفهرس مجهّز مسبقاً.", false); return true; }
        string bak = dst + ".arabic_orig";
        if (!File.Exists(bak)) File.Copy(dst, bak);
        // Replaces only the captured base64 group and leaves the rest of the JSON intact. It
        // writes UTF-8 without a BOM.
        File.WriteAllText(dst, json.Substring(0, m.Groups[1].Index) + Convert.ToBase64String(bin) + json.Substring(m.Groups[1].Index + m.Groups[1].Length),
                          new UTF8Encoding(false));
        Log("تم تجهيز: " + Path.GetFileName(dst), false);
        return true;
    }

    /// <summary>
    /// Applies each action in order. patch and upk go through ApplyPatch, and upk passes Num as the
    /// expected source size. A failing action usually only clears ok and the loop goes on, but an
    /// append or poke failure stops the whole install. Each action runs in its own try, so an
    /// exception is logged and counted as a failure. The result is true only if every action
    /// succeeded.
    /// </summary>
    public bool Install(string game)
    {
        Log("جارٍ تجهيز ملفات التعريب...", false);
        Load();
        bool ok = true;
        int n = 0;
        var acts = ActsFor(game);
        if (acts == null)
        {
            Log("نسخة اللعبة في هذا المجلد غير مدعومة (أحجام ملفاتها لا تطابق أي إصدار معروف). تحقق من ملفات اللعبة ثم أعد المحاولة.", true);
            return false;
        }
        foreach (var act in acts)
        {
            try
            {
            if (act.Kind == "copy")
            {
                byte[] d = Payload(act.Src);
                string dst = Dest(act, game);
                if (d == null) { Log("ملف مفقود: " + act.Src, true); ok = false; continue; }
                // Compares the length first so an identical file is skipped without a full byte
                // read. An identical file also gets no new backup.
                if (File.Exists(dst) && new FileInfo(dst).Length == d.Length && File.ReadAllBytes(dst).SequenceEqual(d)) Log("• مثبت مسبقاً: " + Path.GetFileName(dst), false);
                else
                {
                    // The backup is made only once, so reinstalling never overwrites the true
                    // original with translated data.
                    if (File.Exists(dst) && !File.Exists(dst + ".arabic_orig"))
                    {
                        File.Copy(dst, dst + ".arabic_orig");
                        Log("أُنشئت نسخة احتياطية: " + Path.GetFileName(dst) + ".arabic_orig", false);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    File.WriteAllBytes(dst, d);
                    Log("تم تثبيت: " + Path.GetFileName(dst), false);
                }
            }
            else if (act.Kind == "tree")
            {
                string pre = Norm(act.Src) + "\\";
                var keys = files.Keys.Where(k => k.StartsWith(pre, StringComparison.OrdinalIgnoreCase)).ToList();
                int count = 0;
                foreach (var kv in keys)
                {
                    string rel = kv.Substring(pre.Length);
                    string tgt = Path.Combine(Dest(act, game), rel);
                    byte[] data = files[kv];
                    if (!File.Exists(tgt) || new FileInfo(tgt).Length != data.Length || !File.ReadAllBytes(tgt).SequenceEqual(data))
                    { Directory.CreateDirectory(Path.GetDirectoryName(tgt)); File.WriteAllBytes(tgt, data); }
                    // Reports progress within the tree every fifth file. With 40 files, count 5
                    // reports 5*100/40 = 12 and count 10 reports 25.
                    if (++count % 5 == 0) Progress(count * 100 / keys.Count);
                }
                Log("تم تثبيت " + keys.Count + " ملفاً.", false);
            }
            else if (act.Kind == "patch") ok = ApplyPatch(Payload(act.Src), Dest(act, game)) && ok;
            else if (act.Kind == "upk") ok = ApplyPatch(Payload(act.Src), Dest(act, game), long.Parse(act.Num)) && ok;
            else if (act.Kind == "crc0") ok = Crc0(Dest(act, game)) && ok;
            else if (act.Kind == "swap" || act.Kind == "swapopt")
            {
                byte[] d = Payload(act.Src);
                string dst = Dest(act, game), bak = dst + ".arabic_orig";
                if (d == null) { Log("ملف مفقود: " + act.Src, true); ok = false; continue; }
                else if (!File.Exists(dst)) { Log("ملف اللعبة غير موجود: " + Path.GetFileName(dst), true); ok = false; continue; }
                else
                {
                    // Num is the game file size this swap expects. A backup whose size differs
                    // from the current file, while the current file matches Num, means the game
                    // was updated; that backup is refreshed from the current file.
                    long cur = new FileInfo(dst).Length;
                    if (cur == d.Length && File.ReadAllBytes(dst).SequenceEqual(d)) Log("• الترجمة مثبتة مسبقاً.", false);
                    else
                    {
                        // حدّث النسخة الاحتياطية لملفات اللعبة الجديدة (تحديث ستيم) حتى لا
                        // تُستعاد عند الإزالة نسخة قديمة بحجم مختلف
                        if (File.Exists(bak) && act.Num != null && cur.ToString() == act.Num && new FileInfo(bak).Length != cur)
                        { File.Copy(dst, bak, true); Log("حُدّثت النسخة الاحتياطية لنسخة اللعبة الجديدة.", false); }
                        else if (File.Exists(bak) && act.Num != null && new FileInfo(bak).Length.ToString() != act.Num)
                            Log("تنبيه: النسخة الاحتياطية لـ " + Path.GetFileName(dst) + " من إصدار أقدم للعبة (تحديث ستيم). التعريب سيُثبّت، لكن عند إزالته لاحقاً استخدم «التحقق من سلامة ملفات اللعبة» في Steam لإرجاع الملف الأصلي الصحيح.", false);
                        // With no backup, the current file must still be an original of the
                        // expected size before it is saved. A mismatching optional swap is skipped
                        // quietly, and a mismatching required swap fails.
                        if (!File.Exists(bak))
                        {
                            // شعارات اختيارية غير مطابقة تُترك كما هي: النصوص العربية تعمل أصلاً
                            if (act.Kind == "swapopt" && act.Num != null && cur.ToString() != act.Num)
                            { Log("• تخطّيت " + Path.GetFileName(dst) + " لأن نسخة لعبتك مختلفة (الشعار العربي فقط — النصوص العربية تعمل).", false); continue; }
                            if (act.Num != null && cur.ToString() != act.Num)
                            { Log("حجم " + Path.GetFileName(dst) + " مختلف عن المتوقع: نسخة اللعبة غير مطابقة. تحقق من ملفات اللعبة من ستيم ثم أعد المحاولة.", true); ok = false; continue; }
                            File.Copy(dst, bak); Log("أُنشئت نسخة احتياطية: " + Path.GetFileName(bak), false);
                        }
                        File.WriteAllBytes(dst, d);
                        Log("تم تثبيت: " + Path.GetFileName(dst), false);
                    }
                }
            }
            else if (act.Kind == "lang") SetLang(Dest(act, game), act.Num, act.List);
            else if (act.Kind == "kv") SetKv(act, game, true);
            else if (act.Kind == "reg") SetReg(act, true);
            else if (act.Kind == "append") { if (!Append(act, Payload(act.Src), Dest(act, game))) { ok = false; break; } }
            else if (act.Kind == "poke") { if (!Poke(act, Payload(act.Src), Dest(act, game))) { ok = false; break; } }
            // Actions that hit continue skip this step, so after some failures the percentage can
            // lag until the final Progress(100).
            n++; Progress(n * 100 / acts.Count);
            }
            catch (Exception e) { Log("خطأ: " + e.Message, true); ok = false; }
        }
        // Configured notes are shown only after a fully successful install.
        if (ok) foreach (var note in Config.Notes) Log(note, false);
        Progress(100);
        return ok;
    }

    /// <summary>
    /// Undoes each action of the detected release, using the traces Install left behind. An action
    /// without a trace is skipped or only logged, so running Remove twice is harmless.
    /// </summary>
    public bool Remove(string game)
    {
        Load();
        bool ok = true;
        var acts = ActsFor(game);
        if (acts == null) { Log("نسخة اللعبة في هذا المجلد غير مدعومة؛ لا يوجد تعريب مثبت يمكن إزالته.", true); return false; }
        foreach (var a in acts)
        {
        try
        {
            // kv actions use BaseOf and a file pattern instead of a single destination, so no path
            // is built for them.
            string tgt = a.Kind != "kv" ? Dest(a, game) : null;
            if (a.Kind == "copy")
            {
                if (File.Exists(tgt)) { File.Delete(tgt); Log("تم حذف: " + Path.GetFileName(tgt), false); }
                // With no original to restore, empty folders are pruned upward. The pruning stops
                // at the game root and at the first folder that still has entries.
                if (File.Exists(tgt + ".arabic_orig")) { File.Move(tgt + ".arabic_orig", tgt); Log("رُجّع " + Path.GetFileName(tgt) + " إلى أصله.", false); }
                else
                {
                    // لا نترك مجلدات فارغة بدون ملفات تخص اللعبة
                    try
                    {
                        string dir = Path.GetDirectoryName(tgt);
                        // The length test keeps the game folder itself from ever being deleted,
                        // even when game ends with a separator.
                        while (dir != null && dir.StartsWith(game, StringComparison.OrdinalIgnoreCase) && dir.Length > game.TrimEnd(Path.DirectorySeparatorChar).Length
                               && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                        {
                            Directory.Delete(dir);
                            dir = Path.GetDirectoryName(dir);
                        }
                    }
                    catch { }
                }
            }
            else if (a.Kind == "patch" || a.Kind == "swap" || a.Kind == "swapopt" || a.Kind == "crc0" || a.Kind == "upk")
            {
                string bak = tgt + ".arabic_orig";
                if (File.Exists(bak))
                {
                    if (File.Exists(tgt)) File.Delete(tgt);
                    File.Move(bak, tgt);
                    Log("رُجّع " + Path.GetFileName(tgt) + " إلى أصله.", false);
                    if (a.Num != null && new FileInfo(tgt).Length.ToString() != a.Num)
                        Log("تنبيه: الملف المُرجَع " + Path.GetFileName(tgt) + " ليس بحجم النسخة الأصلية الحالية للعبة (تحديث ستيم). استخدم «التحقق من سلامة ملفات اللعبة» في Steam لإكمال الإرجاع.", false);
                }
                else Log("لا توجد نسخة احتياطية لـ " + Path.GetFileName(tgt), false);
            }
            else if (a.Kind == "tree")
            {
                string pre = Norm(a.Src) + "\\";
                var dirs = new HashSet<string>();
                int n = 0;
                bool Ours(string k) { return k.StartsWith(pre, StringComparison.OrdinalIgnoreCase); }
                // Deletes only files whose names appear in the bundle under this tree, so other
                // files the user added there stay.
                foreach (var kv in files.Keys.Where(Ours))
                {
                    string t = Path.Combine(tgt, kv.Substring(pre.Length));
                    if (File.Exists(t)) { File.Delete(t); n++; }
                    // Records each ancestor folder below the tree root, so folders emptied by the
                    // deletions can be removed next.
                    for (string d = Path.GetDirectoryName(t); d != null && d.Length > tgt.Length; d = Path.GetDirectoryName(d)) dirs.Add(d);
                }
                // Longest paths first, so children are deleted before their parents and a parent
                // can become empty in turn.
                foreach (string d in dirs.OrderByDescending(x => x.Length))
                    try { if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch { }
                Log("تم حذف " + n + " ملفاً.", false);
            }
            else if (a.Kind == "lang") SetLang(tgt, null, a.Vanilla, a.Num);
            else if (a.Kind == "kv") SetKv(a, game, false);
            else if (a.Kind == "append")
            {
                string bakLen = tgt + ".arabic_len";
                if (File.Exists(bakLen) && File.Exists(tgt))
                {
                    // The marker holds the pre-append length. Truncating to it drops the appended
                    // tail, for example 1200 bytes back to 1000.
                    long n = long.Parse(File.ReadAllText(bakLen).Trim());
                    using (var fs = new FileStream(tgt, FileMode.Open, FileAccess.ReadWrite)) if (fs.Length > n) fs.SetLength(n);
                    File.Delete(bakLen);
                    Log("رُجّع " + Path.GetFileName(tgt) + " إلى حجمه الأصلي.", false);
                }
            }
            else if (a.Kind == "poke" && File.Exists(tgt + ".arabic_poke" + a.Num) && File.Exists(tgt))
            {
                // Writes the saved original bytes back at offset Num, then deletes the backup so a
                // later install saves them again.
                byte[] orig = File.ReadAllBytes(tgt + ".arabic_poke" + a.Num);
                using (var fs = new FileStream(tgt, FileMode.Open, FileAccess.ReadWrite))
                { fs.Seek(long.Parse(a.Num), SeekOrigin.Begin); fs.Write(orig, 0, orig.Length); fs.Flush(true); }
                File.Delete(tgt + ".arabic_poke" + a.Num);
                Log("أُعيد الأصل: " + Path.GetFileName(tgt) + " @" + a.Num, false);
            }
            else if (a.Kind == "reg") SetReg(a, false);
        }
        catch (Exception e) { Log("خطأ: " + e.Message, true); ok = false; }
        }
        Progress(100);
        return ok;
    }

    /// <summary>
    /// Overwrites d.Length bytes of dst at offset Num. The backup file name includes the offset, so
    /// several pokes in one file keep separate originals.
    /// </summary>
    bool Poke(Act a, byte[] d, string dst)
    {
        if (d == null) { Log("ملف مفقود: " + a.Src, true); return false; }
        if (!File.Exists(dst)) { Log("ملف اللعبة غير موجود: " + Path.GetFileName(dst), true); return false; }
        long off = long.Parse(a.Num), sz = new FileInfo(dst).Length;
        string bak = dst + ".arabic_poke" + a.Num;
        // The size check against Vanilla applies only before the first backup exists, because
        // after patching the size stays the same anyway.
        if (a.Vanilla != null && !File.Exists(bak) && sz != long.Parse(a.Vanilla)) { Log("حجم " + Path.GetFileName(dst) + " مختلف عن المتوقع: نسخة اللعبة غير مطابقة.", true); return false; }
        // Refuses any write that would extend past the end of the file.
        if (off + d.Length > sz) { Log("ملف اللعبة أقصر من المتوقع: " + Path.GetFileName(dst), true); return false; }
        using (var fs = new FileStream(dst, FileMode.Open, FileAccess.ReadWrite))
        {
            var cur = new byte[d.Length];
            fs.Seek(off, SeekOrigin.Begin);
            // Read can return fewer bytes than asked, so it loops until the buffer is full or the
            // stream ends.
            int got = 0; while (got < cur.Length) { int n = fs.Read(cur, got, cur.Length - got); if (n <= 0) break; got += n; }
            if (cur.SequenceEqual(d)) { Log("• مثبت مسبقاً: " + Path.GetFileName(dst) + " @" + a.Num, false); return true; }
            // Saves the untouched bytes only once, so a later run cannot overwrite them with
            // patched bytes.
            if (!File.Exists(bak)) File.WriteAllBytes(bak, cur);
            fs.Seek(off, SeekOrigin.Begin);
            fs.Write(d, 0, d.Length);
            fs.Flush(true);
        }
        Log("تم تثبيت: " + Path.GetFileName(dst) + " @" + a.Num, false);
        return true;
    }

    /// <summary>
    /// Appends d to dst, whose untouched length must equal Num. The ".arabic_len" marker records
    /// that length so VariantOf and Remove can still recognize and restore the file.
    /// </summary>
    bool Append(Act a, byte[] d, string dst)
    {
        if (d == null) { Log("ملف مفقود: " + a.Src, true); return false; }
        if (!File.Exists(dst)) { Log("ملف اللعبة غير موجود: " + Path.GetFileName(dst), true); return false; }
        long len = long.Parse(a.Num);
        long cur = new FileInfo(dst).Length;
        string bak = dst + ".arabic_len";
        if (cur != len && !File.Exists(bak))
        { Log("حجم " + Path.GetFileName(dst) + " مختلف عن المتوقع: نسخة اللعبة غير مطابقة. تحقق من ملفات اللعبة من ستيم ثم أعد المحاولة.", true); return false; }
        // A marker with a different length means the file was extended for another release, so
        // nothing is appended.
        if (File.Exists(bak) && File.ReadAllText(bak).Trim() != a.Num) { Log("التعريب مثبت على نسخة لعبة مختلفة؛ أزله أولاً.", true); return false; }
        using (var fs = new FileStream(dst, FileMode.Open, FileAccess.ReadWrite))
        {
            // A file that is exactly len + d.Length long and ends with d needs no change.
            if (fs.Length == len + d.Length)
            {
                var tail = new byte[d.Length];
                fs.Seek(len, SeekOrigin.Begin);
                int got = 0; while (got < tail.Length) { int n = fs.Read(tail, got, tail.Length - got); if (n <= 0) break; got += n; }
                if (tail.SequenceEqual(d)) { Log("• مثبت مسبقاً: " + Path.GetFileName(dst), false); return true; }
            }
            // The marker is written before the file changes, so an interrupted write can still be
            // truncated back.
            File.WriteAllText(bak, a.Num);
            // Truncates first, so an older tail of a different size is replaced rather than
            // stacked.
            fs.SetLength(len);
            fs.Seek(len, SeekOrigin.Begin);
            fs.Write(d, 0, d.Length);
            fs.Flush(true);
        }
        Log("تم تثبيت: " + Path.GetFileName(dst), false);
        return true;
    }

    /// <summary>
    /// Sets a DWORD under HKEY_CURRENT_USER\Dst, value name Src, to Num on install. On removal it
    /// restores Vanilla only when the value still equals Num, so a choice the user made later is
    /// kept.
    /// </summary>
    void SetReg(Act a, bool install)
    {
        // CreateSubKey opens the key, creating it when absent, so removal also works on a key that
        // was never written.
        using (var k = Registry.CurrentUser.CreateSubKey(a.Dst))
        {
            if (install)
            {
                k.SetValue(a.Src, int.Parse(a.Num), RegistryValueKind.DWord);
                Log("مهم: العربية تعمل فقط عندما تكون لغة اللعبة «عربي» (خانة TUR التركية سابقاً) في الإعدادات > اللغة؛ ضبطها المثبّت لك تلقائياً.", false);
            }
            else
            {
                object v = k.GetValue(a.Src);
                if (v != null && Convert.ToInt32(v) == int.Parse(a.Num))
                { k.SetValue(a.Src, int.Parse(a.Vanilla), RegistryValueKind.DWord); Log("أُعيدت لغة اللعبة إلى الإنجليزية.", false); }
            }
        }
    }

    /// <summary>
    /// Edits `Src = "value"` entries in the files under BaseOf that match the wildcard pattern Dst.
    /// It writes only files whose text changed, and n counts them for the message.
    /// </summary>
    void SetKv(Act a, string game, bool on)
    {
        string baseDir = BaseOf(a, game);
        int n = 0;
        if (Directory.Exists(baseDir)) foreach (string f in Directory.GetFiles(baseDir, a.Dst))
        {
            string json = File.ReadAllText(f, Encoding.UTF8);
            // Group 1 keeps the key, the equals sign and their spacing; group 2 is the quoted
            // value.
            var rx = new Regex("(" + Regex.Escape(a.Src) + @"\s*=\s*)""([^""]*)""");
            var mk = rx.Match(json);
            string nv;
            if (on)
            {
                // Sets the first match to Num. When the key is absent, the entry is inserted after
                // the first "{"; a file with no "{" stays unchanged.
                nv = mk.Success
                    ? rx.Replace(json, m => m.Groups[1].Value + "\"" + a.Num + "\"", 1)
                    : new Regex(@"\{").Replace(json, "{\n  " + a.Src + " = \"" + a.Num + "\"", 1);
            }
            else
            {
                // Removal restores Vanilla only if the value is still Num.
                nv = mk.Success && mk.Groups[2].Value == a.Num
                    ? rx.Replace(json, m => m.Groups[1].Value + "\"" + a.Vanilla + "\"", 1) : json;
            }
            if (nv != json) { File.WriteAllText(f, nv, new UTF8Encoding(false)); n++; }
        }
        if (on) Log(n > 0 ? "ضُبطت لغة اللعبة تلقائياً." : "لم يُعثر على ملف إعدادات اللعبة بعد: شغّل اللعبة مرة ثم أعد التثبيت، أو اختر اللغة من داخل اللعبة.", false);
        else if (n > 0) Log("أُعيدت لغة اللعبة الأصلية.", false);
    }

    /// <summary>
    /// On install, num sets LANGUAGE and list replaces LANGUAGE_LIST. On removal, num is null, list
    /// is the vanilla list, and ourNum guards the LANGUAGE reset.
    /// </summary>
    void SetLang(string file, string num, string list, string ourNum = null)
    {
        if (!File.Exists(file)) { Log("ملف الإعدادات غير موجود بعد (ستُضبط اللغة من داخل اللعبة).", false); return; }
        string j = File.ReadAllText(file, Encoding.UTF8);
        // Only the first LANGUAGE_LIST entry is replaced; if none exists, the text stays as it
        // was.
        j = new Regex(@"LANGUAGE_LIST='[^']*'").Replace(j, "LANGUAGE_LIST='" + list + "'", 1);
        if (num != null)
            j = new Regex(@"(LANGUAGE\s*=\s*)(\d+)").Replace(j, m => m.Groups[1].Value + num, 1);
        else if (ourNum != null)
            // إزالة: لا يعاد الإنجليزية إلا إذا كانت اللغة حالياً هي لغة التعريب
            j = new Regex(@"(LANGUAGE\s*=\s*)(\d+)").Replace(j, m => m.Groups[2].Value == ourNum ? m.Groups[1].Value + "1" : m.Value, 1);
        // Writes the file even when nothing matched, as UTF-8 without a BOM.
        File.WriteAllText(file, j, new UTF8Encoding(false));
        Log(num != null ? "ضُبطت لغة اللعبة." : "أُعيدت لغة اللعبة الأصلية.", false);
    }

    // CRC-32
    static uint[] crcT;
    /// <summary>
    /// Standard CRC-32 with the reflected polynomial, starting from all ones and inverting at the
    /// end. The lookup table is built on first use and then shared.
    /// </summary>
    static uint Crc(byte[] d, int off, int len)
    {
        if (crcT == null)
        {
            crcT = new uint[256];
            for (uint i = 0; i < 256; i++) { uint c = i; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; crcT[i] = c; }
        }
        uint v = 0xFFFFFFFF;
        for (int i = off; i < off + len; i++) v = crcT[(v ^ d[i]) & 0xFF] ^ (v >> 8);
        return ~v;
    }

    /// <summary>
    /// Rebuilds target from its current bytes and a patch. The patch has an 80-byte header, then n
    /// operations of 17 bytes each, then a zlib-wrapped pool of new bytes. The source is checked by
    /// size and SHA-256 and the output by length and CRC before anything is written.
    /// </summary>
    bool ApplyPatch(byte[] d, string target, long raw = -1)
    {
        if (d == null) { Log("ملف الرقعة مفقود.", true); return false; }
        // رقعة مضغوطة: zip بملف واحد
        if (d.Length > 2 && d[0] == 'P' && d[1] == 'K')
        {
            using (var z = new System.IO.Compression.ZipArchive(new MemoryStream(d)))
            {
                // A patch that starts with "PK" is a zip, and its first file entry is taken as the
                // real patch.
                var e = z.Entries.First(x => !x.FullName.EndsWith("/"));
                var m = new MemoryStream();
                using (var s = e.Open()) s.CopyTo(m);
                d = m.ToArray();
            }
        }
        if (d.Length < 80 || Encoding.ASCII.GetString(d, 0, 4) != "ABD1") { Log("صيغة الرقعة غير صالحة.", true); return false; }
        // Header fields: source size at 8, output size at 16, operation count at 24, the source
        // SHA-256 at 28 to 59, the output CRC at 60, the pool length at 64 and the pool CRC at 72.
        ulong sz = BitConverter.ToUInt64(d, 8), outSz = BitConverter.ToUInt64(d, 16);
        uint n = BitConverter.ToUInt32(d, 24);
        byte[] oldHash = new byte[32]; Buffer.BlockCopy(d, 28, oldHash, 0, 32);
        uint outCrc = BitConverter.ToUInt32(d, 60);
        ulong payLen = BitConverter.ToUInt64(d, 64), payCrc = BitConverter.ToUInt64(d, 72);

        if (!File.Exists(target)) { Log("ملف اللعبة غير موجود: " + Path.GetFileName(target), true); return false; }
        ulong cur = (ulong)new FileInfo(target).Length;
        // For upk, the caller-supplied size replaces the header's source size.
        ulong wantSz = raw >= 0 ? (ulong)raw : sz;
        if (cur != wantSz)
        {
            // A file that already has the output size counts as patched and is left alone.
            if (cur == outSz) { Log("• الترجمة مثبتة مسبقاً.", false); return true; }
            Log("حجم " + Path.GetFileName(target) + " مختلف عن المتوقع: نسخة اللعبة غير مطابقة.", true);
            return false;
        }
        byte[] old = File.ReadAllBytes(target);
        using (var sha = System.Security.Cryptography.SHA256.Create())
            if (!sha.ComputeHash(old).SequenceEqual(oldHash)) { Log("ملف اللعبة لا يطابق النسخة المتوقعة (SHA-256).", true); return false; }

        int p = 80;
        // The pool starts right after the operations; with n = 3 it begins at 80 + 51 = 131.
        int payOff = p + (int)n * 17;
        if (Crc(d, payOff, (int)payLen) != payCrc) { Log("بيانات الرقعة تالفة.", true); return false; }
        // طبقة Deflate الخام (2-bytes zlib header تُخطّى)
        byte[] payload;
        // Skips the 2-byte zlib header, because DeflateStream reads raw deflate data only.
        using (var ds = new System.IO.Compression.DeflateStream(new MemoryStream(d, payOff + 2, (int)payLen - 2), System.IO.Compression.CompressionMode.Decompress))
        using (var m = new MemoryStream()) { ds.CopyTo(m); payload = m.ToArray(); }

        string bak = target + ".arabic_orig";
        // The backup is made before the output is built. If the final check fails, the target
        // keeps its old bytes and the backup stays.
        if (!File.Exists(bak)) { File.WriteAllBytes(bak, old); Log("أُنشئت نسخة احتياطية: " + Path.GetFileName(bak), false); }

        var o = new MemoryStream((int)outSz);
        int poolOff = 0;
        for (int i = 0; i < (int)n; i++)
        {
            // Each operation is a type byte, then a 64-bit offset, then a 64-bit count. Type 1
            // copies count bytes from the old file at that offset. Any other type takes the next
            // count bytes from the pool in order, and the offset is not used.
            byte type = d[p + i * 17];
            ulong a = BitConverter.ToUInt64(d, p + i * 17 + 1);
            ulong cnt = BitConverter.ToUInt64(d, p + i * 17 + 9);
            if (type == 1) o.Write(old, (int)a, (int)cnt);
            else { o.Write(payload, poolOff, (int)cnt); poolOff += (int)cnt; }
        }
        byte[] result = o.ToArray();
        // The target is written only when both the length and the CRC match the header.
        if (result.Length != (int)outSz || Crc(result, 0, result.Length) != outCrc) { Log("فشل التحقق من الرقعة؛ لم يُكتب شيء.", true); return false; }
        File.WriteAllBytes(target, result);
        Log("طُبّقت الرقعة: " + Path.GetFileName(target), false);
        return true;
    }
}
