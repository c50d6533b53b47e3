// Part of the EPUB writer stand-in: a zip file whose entries are stored uncompressed, as EPUB needs for its first
// entry (Mono's ZipArchive compresses every entry).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TELTATRO.XmlTextKit {
   sealed class StoredZip : IDisposable {
      static readonly uint[] smCrcTable = new uint[256];
      readonly Stream mStream;
      readonly List<Tuple<byte[], uint, int, long>> mEntries = new List<Tuple<byte[], uint, int, long>>();

      static StoredZip() {
         for (uint n = 0; n < 256; n++) {
            uint c = n;
            for (int k = 0; k < 8; k++)
               c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            smCrcTable[n] = c;
         }
      }

      public StoredZip(string path) {
         mStream = File.Create(path);
      }

      static uint Crc(byte[] data) {
         uint c = 0xFFFFFFFF;
         foreach (var b in data)
            c = smCrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
         return c ^ 0xFFFFFFFF;
      }

      public void Add(string name, byte[] data) {
         var entry = Tuple.Create(Encoding.UTF8.GetBytes(name), Crc(data), data.Length, mStream.Position);
         mEntries.Add(entry);
         var w = new BinaryWriter(mStream);
         w.Write(0x04034b50u);
         Header(w, entry);
         w.Write(entry.Item1);
         w.Write(data);
      }

      public void Add(string name, string text) => Add(name, new UTF8Encoding(false).GetBytes(text));

      // Version, flags (UTF-8 names), method (stored), time and date (1980-01-01), CRC, sizes, name length, extra length.
      static void Header(BinaryWriter w, Tuple<byte[], uint, int, long> entry) {
         w.Write((ushort)20);
         w.Write((ushort)0x800);
         w.Write((ushort)0);
         w.Write((ushort)0);
         w.Write((ushort)0x21);
         w.Write(entry.Item2);
         w.Write(entry.Item3);
         w.Write(entry.Item3);
         w.Write((ushort)entry.Item1.Length);
         w.Write((ushort)0);
      }

      public void Dispose() {
         var w = new BinaryWriter(mStream);
         long start = mStream.Position;
         foreach (var entry in mEntries) {
            w.Write(0x02014b50u);
            w.Write((ushort)20);
            Header(w, entry);
            w.Write((ushort)0);
            w.Write((ushort)0);
            w.Write((ushort)0);
            w.Write(0u);
            w.Write((uint)entry.Item4);
            w.Write(entry.Item1);
         }
         long end = mStream.Position;
         w.Write(0x06054b50u);
         w.Write((ushort)0);
         w.Write((ushort)0);
         w.Write((ushort)mEntries.Count);
         w.Write((ushort)mEntries.Count);
         w.Write((uint)(end - start));
         w.Write((uint)start);
         w.Write((ushort)0);
         w.Flush();
         mStream.Dispose();
      }
   }
}
