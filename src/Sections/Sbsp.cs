/*
 * Builds a cache of BSP entries from the block that the scenario tag points to at Scnr.Offset +
 * 0x210. It then writes each entry's meta and lightmap offsets and sizes into the matching tag
 * entries. Map.Scnr, Map.Tags and Map.SecondaryMagic must be set before construction.
 */
using H2.DataTypes;

namespace H2.Sections
{
    public class Sbsp
    {
        private MapStream Map;
        internal SbspInfo[] SbspInfoCache;

        internal Sbsp(MapStream map)
        {
            Map = map;
            // LightMap reads Map.Sbsp.SbspInfoCache while the cache is being built.
            Map.Sbsp = this;
            CreateCache();
        }

        private void CreateCache()
        {
            Map.Position = Map.Scnr.Offset + 0x210;

            int Count = Map.ReadInt32();
            // The stored pointer minus the secondary magic gives the file offset of the first
            // entry.
            int Offset = Map.ReadInt32() - Map.SecondaryMagic;

            SbspInfoCache = new SbspInfo[Count];

            for (int i = 0; i < Count; i++)
            {
                // Entries are 68 bytes apart, so entry 2 starts at Offset + 136.
                Map.Position = Offset + (i * 68);

                SbspInfoCache[i] = new SbspInfo(Map, (int)Map.Position, i);

                int ID = SbspInfoCache[i].ID;

                TagInfo TI_Meta = Map.Tags[ID, Tags.SearchType.ID];
                TI_Meta.OffsetSet = SbspInfoCache[i].MetaOffset;
                TI_Meta.Size = SbspInfoCache[i].MetaSize;


                TagInfo TI_LightMap = Map.Tags[SbspInfoCache[i].LightMapID, Tags.SearchType.ID];
                // A lightmap ID that matches no tag returns null and is skipped.
                if (TI_LightMap != null)
                {
                    TI_LightMap.OffsetSet = SbspInfoCache[i].LightMap.Offset;
                    TI_LightMap.Size = SbspInfoCache[i].LightMap.Size;
                }
            }
        }

        public int BSPCount
        {
            get { return Map.ReadInt32At(Map.Scnr.Offset + 0x210, false); }
            set { Map.WriteAt(Map.Scnr.Offset + 0x210, value, false); }
        }

        public int BSPTransReflx
        {
            get { return Map.ReadInt32At(Map.Scnr.Offset + 0x214, false) - Map.SecondaryMagic; }
            // Adds back the magic that the getter subtracts, so a read followed by a write
            // round-trips.
            set { Map.WriteAt(Map.Scnr.Offset + 0x214, value + Map.SecondaryMagic, false); }
        }
    }
}
