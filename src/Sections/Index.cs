/*
 * Reads and writes fields of the map's index header, which starts at Map.IndexOffset, and turns
 * stored pointers into file offsets by subtracting magic values. The constructor copies the
 * tag-table offset, tag count and secondary magic onto the map, and several setters refresh those
 * copies so the map's cached values follow the stream.
 */
using System;
using H2.DataTypes;

namespace H2.Sections
{
    public class Index
    {
        private MapStream Map;

        internal Index(MapStream map)
        {
            Map = map;

            // TagInfoIndexOffset must be stored first, because SecondaryMagicConstant reads at
            // Map.TagInfoIndexOffset + 8.
            Map.TagInfoIndexOffset = TagInfoIndexOffset;
            Map.TagInfoCount = TagCount;
            Map.SecondaryMagic = SecondaryMagic;
        }

        public int PrimaryMagicConstant
        {
            get { return Map.ReadInt32At(Map.IndexOffset, true); }
            set { Map.WriteAt(Map.IndexOffset, value, true); }
        }

        public int PrimaryMagic
        {
            // Example: a stored constant of 0x1000 with the index at 0x200 gives 0x1000 - 0x220 =
            // 0xDE0.
            get { return PrimaryMagicConstant - (Map.IndexOffset + 32); }
        }

        public int TagInfoIndexPointer
        {
            get { return Map.ReadInt32At(Map.IndexOffset + 8, true); }
            set { Map.WriteAt(Map.IndexOffset + 8, value, true); }
        }
        public int TagInfoIndexOffset
        {
            // Turns the stored pointer into a file offset, e.g. pointer 0x1E00 minus magic 0xDE0
            // gives 0x1020.
            get { return TagInfoIndexPointer - PrimaryMagic; }
        }

        public int ScnrID
        {
            get { return Map.ReadInt32At(Map.IndexOffset + 12, true); }
            set { Map.WriteAt(Map.IndexOffset + 12, value, true); Map.Scnr.ID = value; }
        }

        public int FirstID
        {
            get { return Map.ReadInt32At(Map.IndexOffset + 16, true); }
            set { Map.WriteAt(Map.IndexOffset + 16, value, true); }
        }

        public int TagCount
        {
            get { return Map.ReadInt32At(Map.IndexOffset + 24, true); }
            set { Map.WriteAt(Map.IndexOffset + 24, value, true); Map.TagInfoCount = value; }
        }

        public string Tags
        {
            get { return Map.ReadStringAt(Map.IndexOffset + 28, 4, false, true); }
            set { Map.WriteAt(Map.IndexOffset + 28, value, true); }
        }

        public int SecondaryMagicConstant
        {
            get { return Map.ReadInt32At(Map.TagInfoIndexOffset + 8, true); }
            set { Map.WriteAt(Map.TagInfoIndexOffset + 8, value, true); Map.SecondaryMagic = value - Map.MetaStart; }
        }

        public int SecondaryMagic
        {
            get { return SecondaryMagicConstant - Map.MetaStart; }
        }
    }
}
