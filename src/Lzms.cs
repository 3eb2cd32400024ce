/*
 * Wraps the Windows Compression API in cabinet.dll for LZMS, and adds a simple multi-file
 * container. Pack puts the 4-byte original length in front of the compressed bytes, and Unpack
 * reads it back to size its output, so Unpack accepts only Pack output. Bundle and Unbundle turn a
 * directory tree into one byte array and back, independently of compression. Native handles are
 * always closed in finally blocks, even when a call throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

public static class Lzms {
    /// <summary>
    /// Algorithm id passed to CreateCompressor and CreateDecompressor; 5 selects LZMS in the
    /// Compression API.
    /// </summary>
    const uint LZMS = 5;
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool CreateCompressor(uint alg, IntPtr ar, out IntPtr h);
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool Compress(IntPtr h, byte[] src, UIntPtr srcLen, byte[] dst, UIntPtr dstLen, out UIntPtr outLen);
    [DllImport("cabinet.dll")] static extern bool CloseCompressor(IntPtr h);
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool CreateDecompressor(uint alg, IntPtr ar, out IntPtr h);
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool Decompress(IntPtr h, byte[] src, UIntPtr srcLen, byte[] dst, UIntPtr dstLen, out UIntPtr outLen);
    [DllImport("cabinet.dll")] static extern bool CloseDecompressor(IntPtr h);

    public static byte[] Pack(byte[] data) {
        IntPtr c; if (!CreateCompressor(LZMS, IntPtr.Zero, out c)) throw new Exception("compressor " + Marshal.GetLastWin32Error());
        try {
            // The output buffer is the input size plus 64 KiB of slack, so input that does not
            // compress still fits; a failed call throws with the Win32 error code.
            var outb = new byte[data.Length + 65536]; UIntPtr ol;
            if (!Compress(c, data, (UIntPtr)data.Length, outb, (UIntPtr)outb.Length, out ol)) throw new Exception("compress " + Marshal.GetLastWin32Error());
            // Result layout is [original length as int32 in machine byte order][compressed bytes];
            // for example, 1000 bytes compressing to 300 give a 304-byte result.
            var res = new byte[(int)ol + 4];
            Buffer.BlockCopy(BitConverter.GetBytes(data.Length), 0, res, 0, 4);
            Buffer.BlockCopy(outb, 0, res, 4, (int)ol);
            return res;
        } finally { CloseCompressor(c); }
    }
    public static byte[] Unpack(byte[] packed) {
        // The input must be at least 4 bytes, and its first four must hold the original length
        // written by Pack.
        int origLen = BitConverter.ToInt32(packed, 0);
        var src = new byte[packed.Length - 4]; Buffer.BlockCopy(packed, 4, src, 0, src.Length);
        IntPtr d; if (!CreateDecompressor(LZMS, IntPtr.Zero, out d)) throw new Exception("decompressor " + Marshal.GetLastWin32Error());
        try {
            var outb = new byte[origLen]; UIntPtr ol;
            if (!Decompress(d, src, (UIntPtr)src.Length, outb, (UIntPtr)origLen, out ol)) throw new Exception("decompress " + Marshal.GetLastWin32Error());
            return outb;
        } finally { CloseDecompressor(d); }
    }
    public static byte[] Bundle(string root) {
        var m = new MemoryStream(); var w = new BinaryWriter(m);
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
        w.Write(files.Length);
        foreach (var f in files) {
            // Builds the entry name by cutting the root prefix and any leading backslashes; for
            // example, root C:\x and file C:\x\a\b.txt give "a\b.txt".
            var rel = f.Substring(root.Length).TrimStart('\\');
            var rb = Encoding.UTF8.GetBytes(rel);
            // Record layout: an int32 file count once, then for each file a ushort name
            // byte-length, the UTF-8 name, an int32 data length and the raw data.
            w.Write((ushort)rb.Length); w.Write(rb);
            var data = File.ReadAllBytes(f);
            w.Write(data.Length); w.Write(data);
        }
        return m.ToArray();
    }
    public static List<KeyValuePair<string, byte[]>> Unbundle(byte[] d) {
        var list = new List<KeyValuePair<string, byte[]>>();
        var r = new BinaryReader(new MemoryStream(d));
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++) {
            // Reads fields in exactly the order Bundle writes them; truncated input makes the
            // reader throw.
            int nl = r.ReadUInt16(); var rel = Encoding.UTF8.GetString(r.ReadBytes(nl));
            int dl = r.ReadInt32(); var data = r.ReadBytes(dl);
            list.Add(new KeyValuePair<string, byte[]>(rel, data));
        }
        return list;
    }
}
