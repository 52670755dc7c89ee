using System;

namespace H2.DataTypes
{
    /// <summary>
    /// A set of flags stored in 1, 2 or 4 bytes, one bool a bit, lowest bit of the first byte first
    /// </summary>
    public class Bitmask
    {
        // Variables
        private bool[] __bits;

        #region Accessors
        /// <summary>
        /// Gets or sets the bits
        /// </summary>
        public bool[] Bits
        {
            get { return __bits; }
            set { __bits = value; }
        }
        /// <summary>
        /// Gets the number of bytes the bitmask spans
        /// </summary>
        public int ByteCountLength
        {
            get { return __bits.Length / 8; }
        }
        #endregion

        public Bitmask(byte[] data)
        {
            SetAllData(data);
        }

        #region Methods
        /// <summary>
        /// Sets every bit from the bytes given
        /// </summary>
        public void SetAllData(byte[] data)
        {
            __bits = new bool[data.Length * 8];
            for (int i = 0; i < __bits.Length; i++)
                __bits[i] = (data[i / 8] & (1 << (i % 8))) != 0;
        }
        /// <summary>
        /// Packs bits back into the bytes they came from
        /// </summary>
        public static byte[] ConvertToByteArray(bool[] bits)
        {
            byte[] data = new byte[bits.Length / 8];
            for (int i = 0; i < bits.Length; i++)
                if (bits[i])
                    data[i / 8] |= (byte)(1 << (i % 8));
            return data;
        }
        #endregion
    }
}
