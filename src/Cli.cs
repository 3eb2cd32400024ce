/*
 * Runs the installer without a window: loads the embedded manifest, collects the engine's messages
 * into a text buffer with errors prefixed "ERR ", checks the game folder, then installs or
 * removes. It appends OK or FAILED, optionally writes the buffer to a log file, and returns 0 on
 * success or 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

static class Cli {
    public static int Run(string[] a) {
        var cfg = SetupConfig.Load();
        string log = null, appData = null;
        // Options are scanned from index 3 because 0–2 hold the mode switch, the action and the
        // game folder; stopping one short of the end keeps a[i + 1] in range.
        for (int i = 3; i < a.Length - 1; i++) { if (a[i] == "--log") log = a[i + 1]; if (a[i] == "--appdata") appData = a[i + 1]; }
        var sb = new StringBuilder();
        var eng = new Engine(cfg, (m, err) => sb.AppendLine((err ? "ERR " : "") + m));
        if (appData != null) { eng.AppData = appData; eng.Docs = appData; }
        bool ok = false;
        // Any action word other than "install" falls through to Remove.
        try { if (!eng.ValidGame(a[2])) sb.AppendLine("ERR invalid game dir"); else ok = (a[1] == "install") ? eng.Install(a[2]) : eng.Remove(a[2]); }
        catch (Exception ex) { sb.AppendLine("ERR " + ex); }
        sb.AppendLine(ok ? "OK" : "FAILED");
        if (log != null) File.WriteAllText(log, sb.ToString(), new UTF8Encoding(false));
        return ok ? 0 : 1;
    }
}
