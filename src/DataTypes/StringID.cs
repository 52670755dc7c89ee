using System;

namespace H2.DataTypes
{
    /// <summary>
    /// A name from the map's string id table
    /// </summary>
    public class StringID
    {
        // Variables
        private string __name;

        /// <summary>
        /// The name is kept up to its first null, so a null-padded table slot gives the plain name.
        /// </summary>
        public StringID(string name)
        {
            __name = name.Split('\0')[0];
        }

        #region Methods
        public override string ToString()
        {
            return __name;
        }
        /// <summary>
        /// Returns the name null-padded to the 128 chars of its slot in the table
        /// </summary>
        public char[] ToCharArray()
        {
            return __name.PadRight(128, '\0').ToCharArray();
        }
        #endregion
    }
}
