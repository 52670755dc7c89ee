using System;

namespace H2.DataTypes
{
    /// <summary>
    /// The character lengths of the fixed-length strings in tag structures
    /// </summary>
    public enum Length
    {
        Short = 32,
        Long = 256,
    }

    /// <summary>
    /// A fixed-length string of a tag structure
    /// </summary>
    public class String
    {
        // Variables
        private Length __length;
        private char[] __chars;

        #region Accessors
        /// <summary>
        /// Gets the length in chars
        /// </summary>
        public Length Length
        {
            get { return __length; }
        }
        #endregion

        public String(Length length, char[] chars)
        {
            __length = length;
            __chars = chars;
        }

        #region Methods
        /// <summary>
        /// Returns exactly Length chars: the text, cut or null-padded
        /// </summary>
        public char[] ToCharArray()
        {
            return new string(__chars).PadRight((int)__length, '\0').Substring(0, (int)__length).ToCharArray();
        }
        /// <summary>
        /// Returns the text up to the first null
        /// </summary>
        public override string ToString()
        {
            return new string(__chars).Split('\0')[0];
        }
        #endregion
    }
}
