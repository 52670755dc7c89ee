using System;

namespace H2.Sections
{
    /// <summary>
    /// One 68-byte structure BSP record of the scenario; every property re-reads the map
    /// </summary>
    public class SbspInfo
    {
        // Variables
        private int __startOffset;
        private int __index;
        private MapStream Map;

        #region Accessors
        /// <summary>
        /// Gets the offset of the record
        /// </summary>
        public int StartOffset
        {
            get { return __startOffset; }
        }
        /// <summary>
        /// Gets the offset of the BSP block in the file
        /// </summary>
        public int MetaOffset
        {
            get { return Map.ReadInt32At(StartOffset, true); }
        }
        /// <summary>
        /// Gets the size of the BSP block
        /// </summary>
        public int MetaSize
        {
            get { return Map.ReadInt32At(StartOffset + 4, true); }
        }
        /// <summary>
        /// Gets the magic of the block: its address less its offset
        /// </summary>
        public int Magic
        {
            get { return Map.ReadInt32At(StartOffset + 8, true) - MetaOffset; }
        }
        /// <summary>
        /// Gets the ID of the sbsp tag
        /// </summary>
        public int ID
        {
            get { return Map.ReadInt32At(StartOffset + 20, true); }
        }
        /// <summary>
        /// Gets the ID of the lightmap tag
        /// </summary>
        public int LightMapID
        {
            get { return Map.ReadInt32At(StartOffset + 28, true); }
        }
        /// <summary>
        /// Gets the lightmap of this record
        /// </summary>
        public LightMap LightMap
        {
            get { return new LightMap(Map, __index); }
        }
        #endregion

        internal SbspInfo(MapStream map, int startOffset, int index)
        {
            Map = map;
            __startOffset = startOffset;
            __index = index;
        }
    }
}
