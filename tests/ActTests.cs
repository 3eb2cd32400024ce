/*
 * Drives the Engine directly against a fresh temporary game folder. Its payload is replaced by an
 * in-memory table of named byte arrays, and its messages are gathered into a text log. Each test
 * builds acts, writes the game files they expect, then checks Install, IsInstalled and Remove
 * together. Refused installs must leave files unchanged, and Remove must undo only what Install
 * changed. Patch inputs are built by Abd1, which computes checksums through the Engine's own
 * private Crc so both sides agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Xunit;

// The rules that install and remove rest on, an act kind at a time, each install followed by its remove.
public class ActTests : IDisposable {
    /// <summary>
    /// Each test instance gets its own folder under the temp path, deleted with all its contents in
    /// Dispose.
    /// </summary>
    readonly string game = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "act" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Keys compare without letter case, which the tree test with Src "T" relies on to match the
    /// "t\\..." keys.
    /// </summary>
    readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    readonly StringBuilder log = new StringBuilder();
    public void Dispose() { Directory.Delete(game, true); }

    // The engine reads its payload from this test's own file table instead of the embedded bundle.
    Engine Eng(SetupConfig c) {
        // Messages flagged as errors get an ERR prefix, one line each, so tests can search the
        // whole log text.
        var e = new Engine(c, (m, err) => log.AppendLine((err ? "ERR " : "") + m));
        // If the private field is renamed, GetField returns null and SetValue throws, failing
        // every test here.
        typeof(Engine).GetField("files", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(e, files);
        return e;
    }
    /// <summary>
    /// Wraps bare acts in a config that has no variants, so none of them carries a variant tag.
    /// </summary>
    Engine Eng(params Act[] acts) { return Eng(new SetupConfig { Acts = acts.ToList() }); }
    static byte[] B(string s) { return Encoding.UTF8.GetBytes(s); }
    /// <summary>
    /// Creates missing parent folders first and returns the full path of the written file.
    /// </summary>
    string Put(string rel, string text) { var p = Path.Combine(game, rel); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, text); return p; }
    string Text(string rel) { return File.ReadAllText(Path.Combine(game, rel)); }
    bool Has(string rel) { return File.Exists(Path.Combine(game, rel)) || Directory.Exists(Path.Combine(game, rel)); }

    [Fact]
    public void VariantChoosesItsTaggedActsAndAnUnknownVersionIsRefused() {
        var c = new SetupConfig();
        // Each variant is a name, a file to look at and that file's byte size: a 5-byte Game.exe
        // matches v2, and a 7-byte one matches neither.
        c.Variants.Add(new[] { "v1", "Game.exe", "3" }); c.Variants.Add(new[] { "v2", "Game.exe", "5" });
        c.Acts.Add(new Act { Kind = "copy", Src = "a", Dst = "v1.txt", Variant = "v1" });
        c.Acts.Add(new Act { Kind = "copy", Src = "a", Dst = "v2.txt", Variant = "v2" });
        c.Acts.Add(new Act { Kind = "copy", Src = "a", Dst = "all.txt" });
        files["a"] = B("a");
        var e = Eng(c);
        Put("Game.exe", "12345");
        // Only acts tagged with the detected variant plus untagged ones are chosen, in config
        // order.
        Assert.Equal(new[] { "v2.txt", "all.txt" }, e.ActsFor(game).Select(a => a.Dst));
        Assert.True(e.Install(game));
        Assert.True(Has("v2.txt") && Has("all.txt") && !Has("v1.txt"));
        Assert.True(e.Remove(game));
        Put("Game.exe", "1234567");
        // With no variant matched, install and remove both refuse, and the untagged act does not
        // run either, so all.txt stays absent.
        Assert.Null(e.VariantOf(game));
        Assert.False(e.Install(game));
        Assert.False(e.Remove(game));
        Assert.False(Has("all.txt"));
    }

    [Fact]
    public void CopyBacksUpTheOriginalAndRemoveRestoresItAndDropsEmptyFolders() {
        files["t"] = B("ترجمة");
        // One destination lies in folders that do not exist yet, the other replaces an existing
        // file.
        var e = Eng(new Act { Kind = "copy", Src = "t", Dst = "New/Sub/y.txt" }, new Act { Kind = "copy", Src = "t", Dst = "Data/x.txt" });
        Put("Data/x.txt", "orig");
        Assert.False(e.IsInstalled(game));
        Assert.True(e.Install(game));
        Assert.True(e.IsInstalled(game));
        Assert.Equal("ترجمة", Text("Data/x.txt"));
        // The replaced file is kept beside it under the .arabic_orig suffix.
        Assert.Equal("orig", Text("Data/x.txt.arabic_orig"));
        Assert.True(e.Remove(game));
        Assert.False(e.IsInstalled(game));
        Assert.Equal("orig", Text("Data/x.txt"));
        // After restoring, remove deletes the backup and also drops the New folder tree that
        // install created.
        Assert.False(Has("Data/x.txt.arabic_orig") || Has("New"));
    }

    [Fact]
    public void TreeInstallsEveryFileUnderItsFolderAndRemoveTakesThemAway() {
        // Keys use backslash separators, and only keys under the "t" prefix belong to the tree, so
        // other.txt is left out.
        files["t\\A\\1.txt"] = B("1"); files["t\\2.txt"] = B("2"); files["other.txt"] = B("x");
        var e = Eng(new Act { Kind = "tree", Src = "t", Dst = "Mods" });
        Assert.True(e.Install(game));
        Assert.True(e.IsInstalled(game));
        Assert.Equal("1", Text("Mods/A/1.txt")); Assert.Equal("2", Text("Mods/2.txt"));
        Assert.False(Has("Mods/other.txt"));
        Assert.True(e.Remove(game));
        Assert.False(e.IsInstalled(game));
        Assert.False(Has("Mods/A") || Has("Mods/2.txt"));
        // A source folder named in another letter case than the bundled keys is the same folder.
        e = Eng(new Act { Kind = "tree", Src = "T", Dst = "Mods" });
        Assert.True(e.Install(game));
        Assert.True(e.IsInstalled(game));
    }

    /// <summary>
    /// Calls the Engine's private static Crc over the whole array, so test patches carry exactly
    /// the checksums the engine computes.
    /// </summary>
    static uint Crc(byte[] d) { return (uint)typeof(Engine).GetMethod("Crc", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { d, 0, d.Length }); }
    // An ABD1 patch whose output is the first `keep` bytes of src (a copy record) then `tail` (a pool record).
    static byte[] Abd1(byte[] src, int keep, byte[] tail, ulong srcSize) {
        // The payload is a two-byte zlib header followed by raw deflate data of tail.
        var z = new MemoryStream(); z.WriteByte(0x78); z.WriteByte(0x9C);
        // The deflate stream must be disposed before z is read so its last block is flushed;
        // leaveOpen keeps z usable afterwards.
        using (var ds = new DeflateStream(z, CompressionMode.Compress, true)) ds.Write(tail, 0, tail.Length);
        byte[] pay = z.ToArray(), outp = src.Take(keep).Concat(tail).ToArray();
        var m = new MemoryStream(); var w = new BinaryWriter(m);
        // Header: magic, a zero int, source size, output length and a 2 matching the two records
        // written below.
        w.Write(Encoding.ASCII.GetBytes("ABD1")); w.Write(0); w.Write(srcSize); w.Write((ulong)outp.Length); w.Write(2u);
        // Then come the SHA-256 of the source, the CRC of the output, the payload length and the
        // payload CRC widened to eight bytes.
        w.Write(SHA256.Create().ComputeHash(src)); w.Write(Crc(outp)); w.Write((ulong)pay.Length); w.Write((ulong)Crc(pay));
        // Copy record (kind 1) and then pool record (kind 0), each written as a kind byte, a zero
        // and a length.
        w.Write((byte)1); w.Write(0UL); w.Write((ulong)keep);
        w.Write((byte)0); w.Write(0UL); w.Write((ulong)tail.Length);
        w.Write(pay);
        return m.ToArray();
    }

    [Fact]
    public void PatchAppliesOnlyToTheExpectedOriginal() {
        byte[] orig = B("original game text");
        // Keeping 9 bytes of "original game text" gives "original ", and the tail follows, so the
        // expected output is "original نص عربي".
        byte[] good = files["p"] = Abd1(orig, 9, B("نص عربي"), (ulong)orig.Length);
        var e = Eng(new Act { Kind = "patch", Src = "p", Dst = "d.bin" });
        // Same-length text in another letter case fails the hash, and "short" fails the size;
        // either way the file stays as it was and no backup appears.
        foreach (var wrong in new[] { "ORIGINAL game text", "short" }) {
            Put("d.bin", wrong);
            Assert.False(e.Install(game));
            Assert.Equal(wrong, Text("d.bin"));
            Assert.False(Has("d.bin.arabic_orig"));
        }
        // Flipping the last payload byte breaks the payload CRC stored in the header, and the
        // engine logs its corrupt-patch message.
        var bad = (byte[])good.Clone(); bad[bad.Length - 1] ^= 0xFF; files["p"] = bad;
        Put("d.bin", "original game text");
        Assert.False(e.Install(game));
        Assert.Contains("بيانات الرقعة تالفة.", log.ToString());
        files["p"] = good;
        Assert.True(e.Install(game));
        Assert.Equal("original نص عربي", Text("d.bin"));
        // A second install on the patched file succeeds without patching again and logs the
        // already-installed notice.
        Assert.True(e.Install(game));
        Assert.Contains("• الترجمة مثبتة مسبقاً.", log.ToString());
        Assert.True(e.Remove(game));
        Assert.Equal("original game text", Text("d.bin"));
        Assert.False(Has("d.bin.arabic_orig"));
    }

    [Fact]
    public void UpkTakesTheSourceSizeFromItsActAndReadsAZippedPatch() {
        byte[] orig = B("package data");
        var zip = new MemoryStream();
        // The patch is stored as the entry p.abd inside a zip, which the upk act has to open
        // before patching.
        using (var a = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var s = a.CreateEntry("p.abd").Open()) { var p = Abd1(orig, 8, B("عربي"), 999); s.Write(p, 0, p.Length); }
        files["u"] = zip.ToArray();
        // The act's Num of 12 gives the source size, so the 999 written into the patch header does
        // not block the install.
        var e = Eng(new Act { Kind = "upk", Src = "u", Dst = "a.upk", Num = orig.Length.ToString() });
        Put("a.upk", "package data");
        Assert.True(e.Install(game));
        Assert.Equal("package عربي", Text("a.upk"));
        Assert.True(e.IsInstalled(game));
        Assert.True(e.Remove(game));
        Assert.Equal("package data", Text("a.upk"));
    }

    [Fact]
    public void SwapChecksTheSizeWhileSwapoptSkipsAMismatch() {
        files["s"] = B("عربي");
        // Both targets must be 5 bytes; a mismatch makes swap fail the install, while swapopt just
        // leaves its file alone.
        var e = Eng(new Act { Kind = "swap", Src = "s", Dst = "a.dat", Num = "5" }, new Act { Kind = "swapopt", Src = "s", Dst = "b.dat", Num = "5" });
        Put("a.dat", "1234"); Put("b.dat", "123");
        // The 4-byte a.dat fails the whole install, and nothing is backed up.
        Assert.False(e.Install(game));
        Assert.Equal("1234", Text("a.dat"));
        Assert.False(Has("a.dat.arabic_orig"));
        Put("a.dat", "12345");
        Assert.True(e.Install(game));
        Assert.Equal("عربي", Text("a.dat")); Assert.Equal("12345", Text("a.dat.arabic_orig"));
        Assert.Equal("123", Text("b.dat")); Assert.False(Has("b.dat.arabic_orig"));
        // Reinstalling keeps the first backup rather than overwriting it with the Arabic content.
        Assert.True(e.Install(game));
        Assert.Equal("12345", Text("a.dat.arabic_orig"));
        Assert.True(e.Remove(game));
        Assert.Equal("12345", Text("a.dat")); Assert.Equal("123", Text("b.dat"));
        Assert.False(Has("a.dat.arabic_orig"));
    }

    [Fact]
    public void Crc0ZeroesEveryCrcValueOnceAndRemoveRestoresTheCatalog() {
        // The catalog holds a base64 UTF-16 string whose decoded text carries the m_Crc fields.
        string Json(string inner) { return "{\"a\": 1, \"m_ExtraDataString\": \"" + Convert.ToBase64String(Encoding.Unicode.GetBytes(inner)) + "\", \"b\": 2}"; }
        string orig = Json("{\"m_Crc\":123456789,\"m_Crc\":42,\"x\":7}");
        Put("catalog.json", orig);
        var e = Eng(new Act { Kind = "crc0", Dst = "catalog.json" });
        Assert.True(e.Install(game));
        // Each value becomes 0 padded with spaces to its old width: 123456789 (9 characters) turns
        // into 0 and 8 spaces, and 42 into 0 and one space.
        Assert.Equal(Json("{\"m_Crc\":0        ,\"m_Crc\":0 ,\"x\":7}"), Text("catalog.json"));
        // A catalog already zeroed is reported, not changed again.
        Assert.True(e.Install(game));
        Assert.Contains("• ملف الفهرس مجهّز مسبقاً.", log.ToString());
        Assert.True(e.Remove(game));
        Assert.Equal(orig, Text("catalog.json"));
        // A catalog without the encoded field is refused.
        Put("catalog.json", "{}");
        Assert.False(e.Install(game));
    }

    [Fact]
    public void LangSetsTheListAndLanguageAndRemoveKeepsALanguageTheUserChose() {
        const string orig = "LANGUAGE_LIST='en,fr'\nLANGUAGE = 2\n";
        Put("settings.cfg", orig);
        // Num is the language to set, List the list to install and Vanilla the list to put back.
        var e = Eng(new Act { Kind = "lang", Dst = "settings.cfg", Num = "7", List = "en,fr,ar", Vanilla = "en,fr" });
        Assert.True(e.Install(game));
        Assert.Equal("LANGUAGE_LIST='en,fr,ar'\nLANGUAGE = 7\n", Text("settings.cfg"));
        Assert.True(e.Remove(game));
        // Remove restores the vanilla list and, since the language was still our 7, sets it to 1.
        Assert.Equal("LANGUAGE_LIST='en,fr'\nLANGUAGE = 1\n", Text("settings.cfg"));
        // A language the user picked afterwards (3) survives remove; only the list is reverted.
        Put("settings.cfg", "LANGUAGE_LIST='en,fr,ar'\nLANGUAGE = 3\n");
        Assert.True(e.Remove(game));
        Assert.Equal("LANGUAGE_LIST='en,fr'\nLANGUAGE = 3\n", Text("settings.cfg"));
    }

    [Fact]
    public void KvSetsOrAddsTheKeyInEveryMatchingFileUnderAppdata() {
        Put("Cfg/a.ini", "{\n  Language = \"en\"\n}"); Put("Cfg/b.ini", "{\n}"); Put("Cfg/c.txt", "{\n}");
        // Root appdata:Cfg resolves against AppData, pointed here at the test folder; Dst is a
        // name pattern, so c.txt is skipped.
        var e = Eng(new Act { Kind = "kv", Dst = "*.ini", Root = "appdata:Cfg", Src = "Language", Num = "ar", Vanilla = "en" });
        e.AppData = game;
        Assert.True(e.Install(game));
        Assert.Equal("{\n  Language = \"ar\"\n}", Text("Cfg/a.ini"));
        // A file lacking the key gets it added inside the braces with a two-space indent.
        Assert.Equal("{\n  Language = \"ar\"\n}", Text("Cfg/b.ini"));
        Assert.Equal("{\n}", Text("Cfg/c.txt"));
        // A value the user changed after install is left as it is by remove.
        Put("Cfg/b.ini", "{\n  Language = \"de\"\n}");
        Assert.True(e.Remove(game));
        Assert.Equal("{\n  Language = \"en\"\n}", Text("Cfg/a.ini"));
        Assert.Equal("{\n  Language = \"de\"\n}", Text("Cfg/b.ini"));
    }

    [Fact]
    public void RegSetsTheValueAndRemoveRevertsOnlyOurs() {
        // A unique key under HKEY_CURRENT_USER keeps runs apart; the finally block deletes it
        // without throwing if it is missing.
        string key = @"Software\ArabicSetupTests\" + Guid.NewGuid().ToString("N");
        var e = Eng(new Act { Kind = "reg", Dst = key, Src = "Language", Num = "9", Vanilla = "1" });
        try {
            Assert.True(e.Install(game));
            Assert.Equal(9, Registry.CurrentUser.OpenSubKey(key).GetValue("Language"));
            Assert.True(e.Remove(game));
            Assert.Equal(1, Registry.CurrentUser.OpenSubKey(key).GetValue("Language"));
            // Once the user sets another value, remove no longer reverts it.
            Registry.CurrentUser.OpenSubKey(key, true).SetValue("Language", 4, RegistryValueKind.DWord);
            Assert.True(e.Remove(game));
            Assert.Equal(4, Registry.CurrentUser.OpenSubKey(key).GetValue("Language"));
        } finally { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
    }

    [Fact]
    public void AppendKeepsTheVariantAndRemoveCutsBackToTheOriginalLength() {
        files["tail"] = B("ذيل");
        var c = new SetupConfig();
        // Variant v requires big.pak to be exactly 10 bytes.
        c.Variants.Add(new[] { "v", "big.pak", "10" });
        c.Acts.Add(new Act { Kind = "append", Src = "tail", Dst = "big.pak", Num = "10", Variant = "v" });
        var e = Eng(c);
        Put("big.pak", "0123456789");
        Assert.True(e.Install(game));
        // The original length is saved in a .arabic_len file, and remove truncates back to it.
        Assert.Equal("0123456789ذيل", Text("big.pak")); Assert.Equal("10", Text("big.pak.arabic_len"));
        // The variant is still found after the file has grown by the tail.
        Assert.Equal("v", e.VariantOf(game));
        Assert.True(e.IsInstalled(game));
        // Reinstalling does not append the tail a second time.
        Assert.True(e.Install(game));
        Assert.Equal("0123456789ذيل", Text("big.pak"));
        Assert.True(e.Remove(game));
        Assert.Equal("0123456789", Text("big.pak")); Assert.False(Has("big.pak.arabic_len"));
        c.Variants.Clear(); c.Acts[0].Variant = null;
        // With no variant, an 11-byte file against Num 10 is refused and left unchanged.
        Put("big.pak", "01234567890");
        Assert.False(e.Install(game));
        Assert.Equal("01234567890", Text("big.pak"));
    }

    [Fact]
    public void PokeWritesInsideTheFileAndRemoveRestoresTheOffsetBackup() {
        files["pk"] = B("AB");
        // Num is the byte offset to write at and Vanilla the expected file size.
        var e = Eng(new Act { Kind = "poke", Src = "pk", Dst = "exe.bin", Num = "4", Vanilla = "10" });
        Put("exe.bin", "0123456789");
        Assert.True(e.Install(game));
        // The two replaced bytes are kept in a backup whose name carries the offset 4.
        Assert.Equal("0123AB6789", Text("exe.bin")); Assert.Equal("45", Text("exe.bin.arabic_poke4"));
        Assert.True(e.IsInstalled(game));
        Assert.True(e.Remove(game));
        Assert.Equal("0123456789", Text("exe.bin")); Assert.False(Has("exe.bin.arabic_poke4"));
        // An 11-byte file fails the 10-byte size check.
        Put("exe.bin", "01234567890");
        Assert.False(e.Install(game));
        Assert.Equal("01234567890", Text("exe.bin"));
        // With no size given, two bytes at offset 10 would reach past the 11-byte file, and
        // install is refused.
        var e2 = Eng(new Act { Kind = "poke", Src = "pk", Dst = "exe.bin", Num = "10" });
        Assert.False(e2.Install(game));
    }
}
