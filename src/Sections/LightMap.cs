using System;
using H2.DataTypes;

namespace H2.Sections
{
    /// <summary>
    /// Provides the abilities to manipulate a lightmap
    /// </summary>
    public class LightMap
    {
        // Variables
        private int __startOffset;
        private int __sbspInfoIndex;
        private MapStream Map;
        
        #region Accessors
        /// <summary>
        /// Gets or sets the start offset
        /// </summary>
        public int StartOffset
        {
            get { return __startOffset; }
            set { __startOffset = value; }
        }
        /// <summary>
        /// The Index of this LightMap in the Sbsp's reflexive
        /// </summary>
        public int SbspInfoIndex
        {
            get { return __sbspInfoIndex; }
        }
        /// <summary>
        /// Gets or sets the ID
        /// </summary>
        public int ID
        {
            // The ID is stored 20 bytes into this lightmap's Sbsp info record; every read and
            // write goes straight to the map stream.
            get { return Map.ReadInt32At(Map.Sbsp.SbspInfoCache[SbspInfoIndex].StartOffset + 20, true); }
            set { Map.WriteAt(Map.Sbsp.SbspInfoCache[SbspInfoIndex].StartOffset + 20, value, true); }
        }
        /// <summary>
        /// Gets the TagPath
        /// </summary>
        public string TagPath
        {
            get { return Map.Tags.GetTagPath(ID, Tags.SearchType.ID); }
        }
        /// <summary>
        /// Gets the meta offset
        /// </summary>
        public int Offset
        {
            // The stored value is a pointer, so the record's magic is subtracted to turn it into a
            // file offset.
            get { return Map.ReadInt32At(Map.Sbsp.SbspInfoCache[SbspInfoIndex].MetaOffset + 8, true) - Map.Sbsp.SbspInfoCache[SbspInfoIndex].Magic; }
            set { Map.WriteAt(Map.Sbsp.SbspInfoCache[SbspInfoIndex].StartOffset + 24, value + Map.Sbsp.SbspInfoCache[SbspInfoIndex].Magic, true); }
        }
        /// <summary>
        /// Gets the meta size of the lightmap
        /// </summary>
        public int Size
        {
            // Size runs from this lightmap's offset to the end of the Sbsp meta block, so it
            // changes whenever Offset does.
            get { return Map.Sbsp.SbspInfoCache[SbspInfoIndex].MetaOffset + Map.Sbsp.SbspInfoCache[SbspInfoIndex].MetaSize - Offset; }
        }
        #endregion

        /// <summary>
        /// Only the Sbsp info index is kept; every property re-reads the map, so values always
        /// reflect the current file contents.
        /// </summary>
        internal LightMap(MapStream map, int sbspInfoIndex)
        {
            Map = map;
            __sbspInfoIndex = sbspInfoIndex;
        }
    }
}
