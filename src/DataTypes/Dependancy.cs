using System;

namespace H2.DataTypes
{
    /// <summary>
    /// A reference to another tag: its class, as the 4 chars stand in the file, and its ID
    /// </summary>
    public class Dependancy
    {
        // Variables
        private char[] __class;
        private int __id;

        #region Accessors
        /// <summary>
        /// Gets or sets the class chars as they are stored ("dpib" for "bipd")
        /// </summary>
        public char[] Class
        {
            get { return __class; }
            set { __class = value; }
        }
        /// <summary>
        /// Gets the class in reading order ("bipd")
        /// </summary>
        public string ClassString
        {
            get
            {
                char[] ch = (char[])__class.Clone();
                Array.Reverse(ch);
                return new string(ch);
            }
        }
        /// <summary>
        /// Gets or sets the ID of the tag referred to
        /// </summary>
        public int ID
        {
            get { return __id; }
            set { __id = value; }
        }
        #endregion
    }
}
