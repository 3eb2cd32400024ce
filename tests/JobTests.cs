/*
 * Runs the setup end to end. The built assembly runs as a separate process under mono with --cli,
 * and the SetupForm window is driven by simulated clicks. The folder search and the Lzms packing
 * round trip are tested too. Each test instance makes a temporary root holding a Game folder whose
 * only content is a Game.exe marker, and both install paths must leave that folder as it was after
 * remove.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// One test a job, through Program as users start it and as it joins its parts.
public class JobTests : IDisposable {
    readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "job" + Guid.NewGuid().ToString("N"))).FullName, game;
    public JobTests() { game = Directory.CreateDirectory(Path.Combine(root, "Game")).FullName; File.WriteAllText(Path.Combine(game, "Game.exe"), "exe"); }
    public void Dispose() { Directory.Delete(root, true); }

    /// <summary>
    /// Starts the assembly under mono with the given arguments plus --log, waits for it to exit and
    /// returns the exit code with the trimmed log text; mono must be on the path.
    /// </summary>
    int Run(string args, out string log) {
        string file = Path.Combine(root, "log.txt"), exe = typeof(Engine).Assembly.Location;
        var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args + " --log \"" + file + "\"") { UseShellExecute = false });
        p.WaitForExit();
        log = File.ReadAllText(file).Trim();
        return p.ExitCode;
    }
    void AssertInstalled() {
        Assert.True(File.Exists(Path.Combine(game, "Arabic", "readme_ar.txt")));
        Assert.True(File.Exists(Path.Combine(game, "Localization", "ar", "menu.txt")));
        Assert.True(File.Exists(Path.Combine(game, "Localization", "ar", "dialog.txt")));
    }
    /// <summary>
    /// After remove, the game folder must hold nothing but the marker file.
    /// </summary>
    void AssertAsItWas() { Assert.Equal(new[] { Path.Combine(game, "Game.exe") }, Directory.GetFileSystemEntries(game)); }

    [Fact]
    public void CliInstallsRemovesAndRefusesAFolderWithoutTheMarker() {
        string log;
        Assert.Equal(0, Run("--cli install \"" + game + "\"", out log));
        Assert.EndsWith("OK", log);
        AssertInstalled();
        Assert.Equal(0, Run("--cli remove \"" + game + "\"", out log));
        Assert.EndsWith("OK", log);
        AssertAsItWas();
        // root has no Game.exe directly inside it, so the run exits with 1.
        Assert.Equal(1, Run("--cli install \"" + root + "\"", out log));
        Assert.Contains("ERR invalid game dir", log);
    }

    /// <summary>
    /// Reads a private instance field of the form by name; a renamed field makes GetField return
    /// null, and this throws.
    /// </summary>
    static T F<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
    static void Click(Button b) {
        b.PerformClick();
        // Pumps messages until the button is enabled again or 30 seconds pass, so it only waits
        // while the job keeps the button disabled; the final pump lets the last log writes land.
        for (var sw = Stopwatch.StartNew(); !b.Enabled && sw.Elapsed.TotalSeconds < 30; Thread.Sleep(10)) Application.DoEvents();
        Application.DoEvents();
    }

    [Fact]
    public void WindowInstallsAndRemoves() {
        using (var f = new SetupForm()) {
            f.Show(); Application.DoEvents();
            TextBox path = F<TextBox>(f, "path"); RichTextBox log = F<RichTextBox>(f, "log");
            // An empty path must be turned down with a message before any job starts.
            path.Text = "";
            Click(F<Button>(f, "bInstall"));
            Assert.Contains("اختر مجلد اللعبة أولاً.", log.Text);
            path.Text = game;
            Click(F<Button>(f, "bInstall"));
            Assert.Contains("تم تثبيت التعريب بنجاح! استمتع باللعبة.", log.Text);
            AssertInstalled();
            Click(F<Button>(f, "bRemove"));
            Assert.Contains("تمت إزالة التعريب. اللعبة عادت كما كانت.", log.Text);
            AssertAsItWas();
        }
    }

    [Fact]
    public void FindReturnsAFolderHoldingTheMarker() {
        // The found folder need not be this test's game; it only has to contain Game.exe.
        string found = new SetupForm().DeepFind();
        Assert.True(File.Exists(Path.Combine(found, "Game.exe")));
    }

    [Fact]
    public void PackingGivesBackNamesAndBytes() {
        Directory.CreateDirectory(Path.Combine(game, "sub"));
        File.WriteAllText(Path.Combine(game, "sub", "نص.txt"), "عربي", Encoding.UTF8);
        // The trailing separator must not leak into the bundled names, which come back relative to
        // the folder.
        var back = Lzms.Unbundle(Lzms.Unpack(Lzms.Pack(Lzms.Bundle(game + Path.DirectorySeparatorChar))));
        // Ordinal order makes the comparison independent of culture, and the Arabic file name must
        // survive the round trip.
        Assert.Equal(new[] { "Game.exe", Path.Combine("sub", "نص.txt") }, back.Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal));
        Assert.Equal(File.ReadAllBytes(Path.Combine(game, "sub", "نص.txt")), back.Single(kv => kv.Key.EndsWith(".txt")).Value);
    }
}
