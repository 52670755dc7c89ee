using System;

namespace H2.Sections
{
    /// <summary>
    /// Where a tag's meta lies: its ID, offset and size
    /// </summary>
    public class TagInfo
    {
        // Variables
        private int __id;
        private int __offset;
        private int __magic;
        private int __size;

        #region Accessors
        /// <summary>
        /// Gets or sets the ID
        /// </summary>
        public int ID
        {
            get { return __id; }
            set { __id = value; }
        }
        /// <summary>
        /// Gets the meta offset in the file
        /// </summary>
        public int Offset
        {
            get { return __offset; }
        }
        /// <summary>
        /// Sets the meta offset in the file, keeping the magic
        /// </summary>
        public int OffsetSet
        {
            set { __offset = value; }
        }
        /// <summary>
        /// Gets the meta pointer as stored: the offset plus the magic
        /// </summary>
        public int RawMetaOffset
        {
            get { return __offset + __magic; }
        }
        /// <summary>
        /// Gets or sets the meta size
        /// </summary>
        public int Size
        {
            get { return __size; }
            set { __size = value; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Sets the meta offset and the magic that turns it into a pointer
        /// </summary>
        public void ChangeOffset(int offset, int magic)
        {
            __offset = offset;
            __magic = magic;
        }
        #endregion
    }
}
