using System;

namespace H2.DataTypes
{
    /// <summary>
    /// An enumerator value stored in 1, 2, 4 or 8 bytes
    /// </summary>
    public class Enum
    {
        // Variables
        private long __value;
        private int __byteCountLength;

        #region Accessors
        /// <summary>
        /// Gets or sets the value
        /// </summary>
        public long Value
        {
            get { return __value; }
            set { __value = value; }
        }
        /// <summary>
        /// Gets the number of bytes the value is stored in
        /// </summary>
        public int ByteCountLength
        {
            get { return __byteCountLength; }
        }
        #endregion

        public Enum(byte value) { __value = value; __byteCountLength = 1; }
        public Enum(short value) { __value = value; __byteCountLength = 2; }
        public Enum(int value) { __value = value; __byteCountLength = 4; }
        public Enum(long value) { __value = value; __byteCountLength = 8; }
    }
}
