using System.IO;

// Packs a folder into the installer's payload: Pack <folder> <out file>
static class Pack {
    static void Main(string[] a) { File.WriteAllBytes(a[1], Lzms.Pack(Lzms.Bundle(a[0]))); }
}
