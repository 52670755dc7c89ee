/*
 * Builds a small map file for the tests. Write first lays the sections end to end (header, string
 * ids, file table, index, tag info records, metas, BSP block) and records each offset in the
 * public fields. It then writes the bytes and patches the scenario's reflexive last. Tests change
 * Name, StringIDs, Tags, Sbsp, LightMap or Trailing before Write and read the recorded offsets
 * after it. Each instance owns a fresh temporary folder that Dispose deletes, and the assembly
 * runs its tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace H2.Tests
{
    /// <summary>
    /// Writes a small map file in the layout of map-layout.md into a temporary folder: a header,
    /// string ids, a file table, the index with its tag info records, the metas in tag order and one
    /// structure BSP block, whose record the scenario holds.
    /// </summary>
    public class MapBuilder : IDisposable
    {
        /// <summary>
        /// Each pointer in the file is stored as its file offset plus one of these. The primary
        /// magic goes on the index pointers, the secondary on tag meta pointers and the reflexive
        /// pointer, and the BSP magic on the addresses tied to the BSP block.
        /// </summary>
        public const int PrimaryMagic = 0x10000000, SecondaryMagic = 0x20000000, BspMagic = 0x30000000;
        /// <summary>
        /// The scenario meta is 0x210 bytes, an 8-byte reflexive (count and pointer) at 0x210, and
        /// one 68-byte structure BSP record at 0x218.
        /// </summary>
        public const int FirstID = 0x00E10000, ScenarioMetaSize = 0x218 + 68;

        public class Tag
        {
            public string Class, Path;
            public byte[] Meta;
            public int ID, Offset;
        }

        public string Name = "testmap";
        public List<string> StringIDs = new List<string> { "default", "walk", "run_fast" };
        /// <summary>
        /// The sbsp and ltmp tags have no Meta, so Write gives them no offset and stores a zero
        /// pointer and size. Their bytes live only in the BSP block.
        /// </summary>
        public List<Tag> Tags = new List<Tag>
        {
            new Tag { Class = "scnr", Path = "scenarios/solo/test/test", Meta = new byte[ScenarioMetaSize] },
            new Tag { Class = "sbsp", Path = "scenarios/solo/test/test_bsp" },
            new Tag { Class = "ltmp", Path = "scenarios/solo/test/test_bsp_lightmap" },
            new Tag { Class = "bipd", Path = "objects/characters/masterchief/masterchief", Meta = Pattern(64, 1) },
            new Tag { Class = "weap", Path = "objects/weapons/rifle/rifle", Meta = Pattern(96, 100) },
        };
        public byte[] Sbsp = Pattern(48, 50), LightMap = Pattern(32, 200);
        /// <summary>Bytes after the BSP block, so the file's length need not be a multiple of 4.</summary>
        public int Trailing;

        // Set by Write
        public int IndexOffset, TagInfoOffset, MetaStart, FileTableOffset, BspOffset, BspSize, LightMapOffset;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "h2-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Fills length bytes counting up from seed. The cast wraps past 255, so seed 250 gives
        /// 250, 251, ... 255, 0, 1.
        /// </summary>
        public static byte[] Pattern(int length, int seed)
        {
            byte[] b = new byte[length];
            for (int i = 0; i < length; i++) b[i] = (byte)(seed + i);
            return b;
        }

        /// <summary>
        /// Returns the first tag of that class, or null if none has it.
        /// </summary>
        public Tag this[string Class] { get { return Tags.Find(t => t.Class == Class); } }

        public string Write(string name = "test.map")
        {
            // The file table is every path followed by a null, in tag order. Its length is
            // therefore the header's file table size.
            byte[] table = Encoding.ASCII.GetBytes(string.Join("\0", Tags.ConvertAll(t => t.Path)) + "\0");
            // With the three default string ids of 128 bytes each, the file table starts at 0x800
            // + 384 = 0xB80.
            FileTableOffset = 0x800 + 128 * StringIDs.Count;
            IndexOffset = FileTableOffset + table.Length;
            // The index header is 32 bytes (seven ints and the four chars), and each tag info
            // record is 16 bytes (class, ID, pointer, size).
            TagInfoOffset = IndexOffset + 32;
            MetaStart = TagInfoOffset + 16 * Tags.Count;
            int at = MetaStart;
            for (int i = 0; i < Tags.Count; i++)
            {
                // IDs step by 0x10001, so the third tag gets 0x00E10000 + 0x20002 = 0x00E30002.
                Tags[i].ID = FirstID + i * 0x10001;
                // A tag without meta keeps Offset 0 and does not advance at.
                if (Tags[i].Meta == null) continue;
                Tags[i].Offset = at;
                at += Tags[i].Meta.Length;
            }
            // The BSP block is a 16-byte header, then the sbsp bytes, then the lightmap bytes.
            // With the defaults it is 16 + 48 + 32 = 96 bytes, and the lightmap starts 64 bytes
            // in.
            BspOffset = at;
            BspSize = 16 + Sbsp.Length + LightMap.Length;
            LightMapOffset = BspOffset + 16 + Sbsp.Length;

            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // The header is written as 0x800 zero bytes first, so Put can seek inside it, and the
            // internal name needs no terminator of its own.
            w.Write(new byte[0x800]);
            // 0x14 holds the meta start relative to the index offset, not as a file offset.
            Put(w, 0x10, IndexOffset); Put(w, 0x14, MetaStart - IndexOffset);
            Put(w, 0x160, 0x800); Put(w, 0x164, StringIDs.Count);
            w.Seek(0x198, SeekOrigin.Begin); w.Write(Encoding.ASCII.GetBytes(Name));
            Put(w, 0x2C0, Tags.Count); Put(w, 0x2C4, FileTableOffset); Put(w, 0x2C8, table.Length);

            // Put leaves the writer inside the header, so the writer goes back to 0x800 before the
            // sections that follow it in order.
            w.Seek(0x800, SeekOrigin.Begin);
            foreach (string s in StringIDs) w.Write(Encoding.ASCII.GetBytes(s.PadRight(128, '\0')));
            w.Write(table);

            // This is the index header in file order: a pointer to the tag info records with the
            // primary magic, a zero, the same pointer again, the scenario ID, the first ID, a
            // zero, the tag count and the reversed class chars.
            w.Write(IndexOffset + 32 + PrimaryMagic);
            w.Write(0);
            w.Write(TagInfoOffset + PrimaryMagic);
            w.Write(this["scnr"].ID);
            w.Write(FirstID);
            w.Write(0);
            w.Write(Tags.Count);
            w.Write(Encoding.ASCII.GetBytes("sgat"));
            foreach (Tag t in Tags)
            {
                // Class chars are stored reversed, so "bipd" goes into the file as "dpib".
                w.Write(Reversed(t.Class));
                w.Write(t.ID);
                w.Write(t.Meta == null ? 0 : t.Offset + SecondaryMagic);
                w.Write(t.Meta == null ? 0 : t.Meta.Length);
            }
            foreach (Tag t in Tags)
                if (t.Meta != null) w.Write(t.Meta);

            // The BSP block header is two zeros, the lightmap's offset with the BSP magic, and a
            // zero.
            w.Write(0); w.Write(0); w.Write(LightMapOffset + BspMagic); w.Write(0);
            w.Write(Sbsp);
            w.Write(LightMap);
            // The trailing bytes come after the BSP block and are the file's last bytes.
            w.Write(Pattern(Trailing, 7));

            // The scenario's structure BSP reflexive and its one record
            int scnr = this["scnr"].Offset;
            // The scenario meta was written as zeros, so its reflexive and record are patched in
            // place. The count is 1, and the pointer is to offset 0x218 with the secondary magic.
            // The record holds the BSP offset, size and address, a zero, and the sbsp and ltmp
            // references. That is 32 bytes, and the other 36 of the 68 stay zero.
            Put(w, scnr + 0x210, 1); w.Write(scnr + 0x218 + SecondaryMagic);
            w.Write(BspOffset); w.Write(BspSize); w.Write(BspOffset + BspMagic); w.Write(0);
            w.Write(Reversed("sbsp")); w.Write(this["sbsp"].ID);
            w.Write(Reversed("ltmp")); w.Write(this["ltmp"].ID);

            // Nothing reaches the disk until the whole image is built in memory.
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, name);
            File.WriteAllBytes(path, ms.ToArray());
            return path;
        }

        /// <summary>
        /// Leaves the writer just after the written int, so callers can keep writing from there.
        /// </summary>
        private static void Put(BinaryWriter w, int offset, int value)
        {
            w.Seek(offset, SeekOrigin.Begin);
            w.Write(value);
        }

        private static byte[] Reversed(string s)
        {
            byte[] b = Encoding.ASCII.GetBytes(s);
            Array.Reverse(b);
            return b;
        }

        /// <summary>
        /// Deletes the folder and every map written into it.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
