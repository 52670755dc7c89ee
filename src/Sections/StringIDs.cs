using System;
using System.Collections.Generic;
using H2.DataTypes;

namespace H2.Sections
{
    /// <summary>
    /// Provides the abilities to manipulate string ids
    /// </summary>
    public class StringIDs
    {
        // Variables
        private MapStream Map;
        private List<StringID> StringIDCache;
        internal StringIDs(MapStream map) { Map = map; CreateCache(); }

        #region Methods
        /// <summary>
        /// Saves and restores the stream position so building the cache does not move the caller's
        /// read position.
        /// </summary>
        private void CreateCache()
        {
            long Offset = Map.Position;
            Map.Position = Map.Header.StringIDs128Offset;
            StringIDCache = new List<StringID>(Map.Header.StringIDCount);
            // Capacity equals StringIDCount from the header, and each entry is a fixed 128 chars
            // read one after another from the table start.
            for (int i = 0; i < StringIDCache.Capacity; i++)
                StringIDCache.Add(new StringID(new string(Map.ReadChars(128))));
            Map.Position = Offset;
        }
        /// <summary>
        /// Returns all string ids in an array
        /// </summary>
        /// <returns>
        /// String array
        /// </returns>
        public string[] ToStringArray()
        {
            int stringCount = Map.Header.StringIDCount;
            string[] toReturn = new string[stringCount];
            for (int i = 0; i < stringCount; i++)
            {
                toReturn[i] = StringIDCache[i].ToString();
            }
            return toReturn;
        }
        /// <summary>
        /// Add a string id to the map
        /// </summary>
        /// <param name="stringid">
        /// The string id to add
        /// </param>
        public void Add(StringID stringid)
        {
            throw new Exception();
        }
        /// <summary>
        /// Returns the index of a string id
        /// </summary>
        /// <param name="stringid">
        /// The string id object to find
        /// </param>
        /// <returns>
        /// Index of a string id or 0
        /// </returns>
        public ushort IndexOf(StringID stringid)
        {
            int stringCount = Map.Header.StringIDCount;
            // The loop counter is a ushort, so only entries below 65536 can be returned as an
            // index.
            for (ushort i = 0; i < stringCount; i++)
                if (StringIDCache[i].ToString() == stringid.ToString())
                    return i;
            // 0 is returned both when nothing matches and when the first entry matches, so a
            // result of 0 alone does not show whether the string id exists.
            return 0;
        }
        /// <summary>
        /// Returns the index of a string id
        /// </summary>
        /// <param name="name">
        /// The string id to find
        /// </param>
        /// <returns>
        /// Index of a string id or 0
        /// </returns>
        public ushort IndexOf(string name)
        {
            int stringCount = Map.Header.StringIDCount;
            for (ushort i = 0; i < stringCount; i++)
                if (StringIDCache[i].ToString() == name)
                    return i;
            return 0;
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Returns the string id at the index
        /// </summary>
        /// <param name="index">
        /// The index to get the string id at
        /// </param>
        /// <returns>
        /// String id at specified index
        /// </returns>
        public StringID this[ushort index]
        {
            get { return StringIDCache[index]; }
            set {
                // Entries are 128 chars apart, so index 3 is written at StringIDs128Offset + 384.
                // The file is written before the cache entry is replaced, so reads through this
                // indexer return the new value afterwards.
                Map.WriteAt(Map.Header.StringIDs128Offset + 128 * index, value.ToCharArray(), true);
                StringIDCache[index] = new StringID(value.ToString());
            }
        }
        #endregion
    }
}
