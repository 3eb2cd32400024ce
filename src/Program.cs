/*
 * Picks the run mode from the command line and describes the install work. Main hands "--cli" to
 * Cli.Run, runs the folder search for "--find" without showing a window, and otherwise opens the
 * setup form. SetupConfig.Load parses the embedded manifest into display strings, folder-detection
 * hints and an ordered list of Act steps. Each Act records one manifest line, and the meaning of
 * its fields depends on Kind. A "key@name" prefix ties an Act to a variant, and "variant=" lines
 * are kept as raw field arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

static class Program
{
    // No arguments: run the graphical installer.
    // "--cli"     : headless install (exit code = result).
    // "--find"    : deep-scan for the game folder, write the path to <file>.
    [STAThread]
    static int Main(string[] args)
    {
        // At least three arguments are required because Cli.Run reads a[1] and a[2] without
        // checking.
        if (args.Length >= 3 && args[0] == "--cli") return Cli.Run(args);
        if (args.Length >= 2 && args[0] == "--find")
        {
            // Building the form loads the config and creates its controls, but the form is never
            // shown; "(none)" is written when the search finds nothing.
            File.WriteAllText(args[1], new SetupForm().DeepFind() ?? "(none)", new UTF8Encoding(false));
            return 0;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
        return 0;
    }
}

class Act
{
    /// <summary>
    /// Kind is the manifest key; the other fields are filled per kind by SetupConfig.Load. Root
    /// defaults to "game", and Variant comes from a "key@name" prefix.
    /// </summary>
    public string Kind, Src, Dst, Num, List, Vanilla, Root = "game", Variant;
}

// The installer's work is declared in a small UTF-8 manifest embedded in the
// executable (manifest.txt) instead of being hard-coded.
class SetupConfig
{
    /// <summary>
    /// These defaults stay in effect when the manifest omits the matching key.
    /// </summary>
    public string Title = "", Subtitle = "", Credit = "تعريب: كريم ناصر  —  الإصدار V1  —  جميع الحقوق محفوظة", Folder = "", Brand = "كريم ناصر";
    public bool DeepFind;
    public List<string> Markers = new List<string>();
    public List<string> Procs = new List<string>(), Notes = new List<string>();
    // Install work, declared in manifest order.
    public List<Act> Acts = new List<Act>();
    /// <summary>
    /// Each "variant=" line's pipe-separated fields, stored unparsed.
    /// </summary>
    public List<string[]> Variants = new List<string[]>();

    public static SetupConfig Load()
    {
        SetupConfig c = new SetupConfig();
        Assembly asm = Assembly.GetExecutingAssembly();
        string lines;
        // The resource is found by its name suffix; First throws if no resource matches.
        using (Stream st = asm.GetManifestResourceStream(asm.GetManifestResourceNames().First(x => x.EndsWith("manifest.txt"))))
            lines = new StreamReader(st, Encoding.UTF8).ReadToEnd();
        foreach (string raw in lines.Split('\n'))
        {
            // Trimming CR handles CRLF files, and trimming U+FEFF removes a byte-order mark; blank
            // lines, lines starting with '#', and lines without '=' are skipped.
            string line = raw.Trim('\r', ' ', '\uFEFF');
            if (line.Length == 0 || line[0] == '#') continue;
            int eq = line.IndexOf('=');
            if (eq < 0) continue;

            string key = line.Substring(0, eq);
            // Only the first '=' splits the line, so values may contain '='.
            string val = line.Substring(eq + 1);
            string[] p = val.Split('|');
            string variant = null;
            int vAt = key.IndexOf('@');
            // Requiring vAt > 0 means a leading '@' is not read as a variant; "copy@x=a|b" gives
            // key "copy" and variant "x".
            if (vAt > 0) { variant = key.Substring(vAt + 1); key = key.Substring(0, vAt); }
            // The act count is saved so the variant is attached only when this line actually added
            // an Act; suffixes on keys such as title are dropped.
            int mark = c.Acts.Count;
            // Variant lines skip the switch; unknown keys match no case and are ignored.
            if (key == "variant") { c.Variants.Add(p); continue; }

            switch (key)
            {
                case "title": c.Title = val; break;
                case "brand": c.Brand = val; break;
                case "deepfind": c.DeepFind = (val == "1"); break;
                case "subtitle": c.Subtitle = val; break;
                case "credit": c.Credit = val; break;
                case "folder": c.Folder = val; break;
                case "marker": c.Markers.Add(val); break;
                case "proc": c.Procs.Add(val); break;
                // Required fields are indexed directly, so a line with too few '|' fields throws
                // out of Load.
                case "copy": c.Acts.Add(new Act { Kind = "copy", Src = p[0], Dst = p[1] }); break;
                case "patch": c.Acts.Add(new Act { Kind = "patch", Src = p[0], Dst = p[1] }); break;
                case "upk": c.Acts.Add(new Act { Kind = "upk", Src = p[0], Dst = p[1], Num = p[2] }); break;
                case "swap": c.Acts.Add(new Act { Kind = "swap", Src = p[0], Dst = p[1], Num = p.Length > 2 ? p[2] : null }); break;
                case "swapopt": c.Acts.Add(new Act { Kind = "swapopt", Src = p[0], Dst = p[1], Num = p.Length > 2 ? p[2] : null }); break;
                case "crc0": c.Acts.Add(new Act { Kind = "crc0", Dst = p[0] }); break;
                case "tree": c.Acts.Add(new Act { Kind = "tree", Src = p[0], Dst = p[1], Root = p.Length > 2 ? p[2] : "game" }); break;
                case "lang": c.Acts.Add(new Act { Kind = "lang", Dst = p[0], Root = p[1], Num = p[2], List = p[3], Vanilla = p[4] }); break;
                case "append": c.Acts.Add(new Act { Kind = "append", Src = p[0], Dst = p[1], Num = p[2] }); break;
                case "poke": c.Acts.Add(new Act { Kind = "poke", Src = p[0], Dst = p[1], Num = p[2], Vanilla = p.Length > 3 ? p[3] : null }); break;
                case "note": c.Notes.Add(val); break;
                // Field order differs here: reg and kv put Dst first.
                case "reg": c.Acts.Add(new Act { Kind = "reg", Dst = p[0], Src = p[1], Num = p[2], Vanilla = p[3] }); break;
                case "kv": c.Acts.Add(new Act { Kind = "kv", Dst = p[0], Root = p[1], Src = p[2], Num = p[3], Vanilla = p[4] }); break;
            }
            if (variant != null && c.Acts.Count > mark) c.Acts[c.Acts.Count - 1].Variant = variant;
        }
        return c;
    }
}
