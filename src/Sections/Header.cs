using System;

namespace H2.Sections
{
    /// <summary>
    /// The first 0x800 bytes of the map, read once when the map is opened
    /// </summary>
    public class Header
    {
        // Variables
        private string __internalName;
        private int __stringIDs128Offset;
        private int __stringIDCount;
        private int __fileTableCount;
        private int __fileTableSize;
        private int __checksum;

        #region Accessors
        /// <summary>
        /// Gets the internal name of the map
        /// </summary>
        public string InternalName
        {
            get { return __internalName; }
        }
        /// <summary>
        /// Gets the offset of the table of 128-char string ids
        /// </summary>
        public int StringIDs128Offset
        {
            get { return __stringIDs128Offset; }
        }
        /// <summary>
        /// Gets the number of string ids
        /// </summary>
        public int StringIDCount
        {
            get { return __stringIDCount; }
        }
        /// <summary>
        /// Gets the number of tags in the file table
        /// </summary>
        public int FileTableCount
        {
            get { return __fileTableCount; }
        }
        /// <summary>
        /// Gets the size in bytes of the file table
        /// </summary>
        public int FileTableSize
        {
            get { return __fileTableSize; }
        }
        /// <summary>
        /// Gets or sets the checksum; Resign writes the file and keeps this in step
        /// </summary>
        public int Checksum
        {
            get { return __checksum; }
            set { __checksum = value; }
        }
        #endregion

        /// <summary>
        /// Also sets the map's index offset, meta start and file table offset, which the other
        /// sections read.
        /// </summary>
        internal Header(MapStream map)
        {
            map.IndexOffset = map.ReadInt32At(0x10, true);
            map.MetaStart = map.IndexOffset + map.ReadInt32At(0x14, true);
            __stringIDs128Offset = map.ReadInt32At(0x160, true);
            __stringIDCount = map.ReadInt32At(0x164, true);
            __internalName = map.ReadStringAt(0x198, 32, true, true);
            __fileTableCount = map.ReadInt32At(0x2C0, true);
            map.FileTableOffset = map.ReadInt32At(0x2C4, true);
            __fileTableSize = map.ReadInt32At(0x2C8, true);
            __checksum = map.ReadInt32At(0x2D0, true);
        }
    }
}
