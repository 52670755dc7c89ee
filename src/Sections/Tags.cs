/*
 * Loads the map's tag tables into three parallel lists that share one index: class names, paths
 * from the NUL-separated file table, and ID/offset/size entries. It maps each four-character class
 * to a nested type of TagStructures, and BlockFromStream fills an instance of that type field by
 * field through reflection. Lookups go by list index or by tag ID. The indexers and RenameTag
 * write changes back into the stream and restore the stream position afterwards. Construction
 * needs Map.Header, Map.Index, the table offsets and SecondaryMagic to be ready, and it sets
 * Map.Scnr.
 */
using System;
using System.Collections.Generic;

namespace H2.Sections
{
    public class Tags
    {
        /// <summary>
        /// Index selects an entry by its position in the lists; ID selects the first entry whose
        /// TagInfo.ID matches.
        /// </summary>
        public enum SearchType
        {
            Index = 0,
            ID = 1,
        }

        private MapStream Map;

        /// <summary>
        /// Entry i of PathCache, ClassCache and TagInfoCache all describe the same tag, so the
        /// three lists must stay aligned.
        /// </summary>
        private List<String> PathCache;
        private List<String> ClassCache;
        private List<TagInfo> TagInfoCache;
        private Dictionary<String, Type> TagStructureTypeDic;

        internal Tags(MapStream map)
        {
            Map = map;

            CreateCache();
        }

        private void CreateCache()
        {
            Type[] Types = typeof(TagStructures).GetNestedTypes();

            TagStructureTypeDic = new Dictionary<string, Type>(Types.Length);

            for (int i = 0; i < Types.Length; i++)
                switch (Types[i].Name)
                {
                    // C# type names cannot contain '!' or '+', so these five types are registered
                    // under the four-character class with its trailing symbol, e.g. type jpt
                    // becomes key "jpt!".
                    case "jpt":
                        TagStructureTypeDic.Add("jpt!", Types[i]);
                        break;
                    case "sfx":
                        TagStructureTypeDic.Add("sfx+", Types[i]);
                        break;
                    case "snd":
                        TagStructureTypeDic.Add("snd!", Types[i]);
                        break;
                    case "spk":
                        TagStructureTypeDic.Add("spk!", Types[i]);
                        break;
                    case "ugh":
                        TagStructureTypeDic.Add("ugh!", Types[i]);
                        break;
                    default:
                        TagStructureTypeDic.Add(Types[i].Name, Types[i]);
                        break;
                }

			// The caller's position is saved here and restored when the tables have been read.
			long Position = Map.Position;

            int TagCount = Map.Header.FileTableCount;

            Map.Position = Map.FileTableOffset;

			PathCache = new List<string>(TagCount);
            // Split keeps an empty element after a trailing NUL, so PathCache can hold one more
            // item than there are tags; indexes from 0 still line up with the tag entries.
            PathCache.AddRange(new String(Map.ReadChars(Map.Header.FileTableSize)).Split(new char[] { '\0' }));

            ClassCache = new List<string>(TagCount);
			TagInfoCache = new List<TagInfo>(TagCount);

            int ScnrID = Map.Index.ScnrID;

            Map.Position = Map.TagInfoIndexOffset;

            // Each entry is 16 bytes: a 4-character class, then ID, pointer and size, the same
            // stride the index setter uses.
            for (int i = 0; i < TagCount; i++)
            {
                ClassCache.Add(Map.ReadReverseString(4, false));

                TagInfoCache.Add(new TagInfo());

                TagInfoCache[i].ID = Map.ReadInt32();
                // Pointer minus secondary magic gives the file offset, e.g. 0x5000 - 0x1000 =
                // 0x4000.
                TagInfoCache[i].ChangeOffset(Map.ReadInt32() - Map.SecondaryMagic, Map.SecondaryMagic);
                TagInfoCache[i].Size = Map.ReadInt32();

                // The entry whose ID equals the scenario ID becomes Map.Scnr, whose Offset the BSP
                // cache reads later.
                if (TagInfoCache[i].ID == ScnrID)
                    Map.Scnr = TagInfoCache[i];
            }

            Map.Position = Position;
        }

        /// <summary>
        /// Returns null when the class has no registered structure type or, in ID mode, when no tag
        /// has that ID.
        /// </summary>
        public Object LoadTag(int i, SearchType st)
		{
			if (st == SearchType.Index)
			{
                Map.Status = "Loading Tag " + ClassCache[i] + " - " + PathCache[i];
				TagStructureTypeDic.TryGetValue(ClassCache[i], out Type TagType);
				if (TagType == null) return null;

				int magic;

				// sbsp tags are read with the primary magic, and every other class uses the
				// secondary magic.
				if (ClassCache[i] == "sbsp")
					magic = Map.Index.PrimaryMagic;
				else
					magic = Map.SecondaryMagic;

                return BlockFromStream(Map, TagInfoCache[i].Offset, TagType, magic, true);
			}
			else
			{
				// Linear search; the first tag with a matching ID wins.
				for (int x = 0; x < TagInfoCache.Count; x++)
					if (TagInfoCache[x].ID == i)
					{
                        Map.Status = "Loading Tag " + ClassCache[x] + " - " + PathCache[x];
						TagStructureTypeDic.TryGetValue(ClassCache[x], out Type TagType);
						if (TagType == null) return null;

						int magic;

						if (ClassCache[x] == "sbsp")
							magic = Map.Index.PrimaryMagic;
						else
							magic = Map.SecondaryMagic;

						return BlockFromStream(Map, TagInfoCache[x].Offset, TagType, magic, true);
					}
			}

			return null;
		}

		public Object LoadTag(String Class, String Path)
		{
            Map.Status = "Loading Tag " + Class + " - " + Path;
			// The class is checked before the path lookup, so an unknown class returns null
			// without searching.
			TagStructureTypeDic.TryGetValue(Class, out Type TagType);
			if (TagType == null) return null;

			int magic;

			if (Class == "sbsp")
				magic = Map.Index.PrimaryMagic;
			else
				magic = Map.SecondaryMagic;

			TagInfo Info = this[Class, Path];
			if (Info == null) return null;
			return BlockFromStream(Map, Info.Offset, TagType, magic, true);
		}

        /// <summary>
        /// Creates an instance of t through its parameterless constructor and fills its public
        /// instance fields in the order GetFields returns them, each reading from the current
        /// stream position. With retaincurrentposition true, the stream returns to where the caller
        /// left it; with false, the stream stays at the end of the block so that array elements can
        /// follow one another.
        /// </summary>
        internal static Object BlockFromStream(MapStream map, int Offset, Type t, int magic, Boolean retaincurrentposition)
        {
            long FirstCurrentPosition = map.Position;

            map.Position = Offset;

            Object Block = t.InvokeMember(null, System.Reflection.BindingFlags.DeclaredOnly |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.CreateInstance, null, null, new Object[] { });


            // If present, this non-public field records where the block starts in the stream.
            System.Reflection.FieldInfo StartOffsetField = t.GetField("__StartOffset__",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

            if (StartOffsetField != null)
                StartOffsetField.SetValue(Block, Offset);

            System.Reflection.FieldInfo[] Fields = t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            foreach (System.Reflection.FieldInfo fi in Fields)
            {
                Type ft = fi.FieldType;

                if (ft.IsArray)
                {
                    // Byte and char arrays must already be set up by the type's constructor,
                    // because their existing length gives the count, e.g. a new byte[8] reads 8
                    // bytes.
                    if (ft == typeof(byte[]))
                    {
                        fi.SetValue(Block, map.ReadBytes(((byte[])fi.GetValue(Block)).Length));
                        continue;
                    }
                    else if (ft == typeof(char[]))
                    {
                        fi.SetValue(Block, map.ReadChars(((char[])fi.GetValue(Block)).Length));
                        continue;
                    }

                    ft = ft.GetElementType();

                    // Any other array is stored as a 32-bit count followed by a 32-bit pointer,
                    // and its elements are read from that pointer.
                    int count = map.ReadInt32();
                    Array subArray = Array.CreateInstance(ft, count);

                    int subOffset = map.ReadInt32() - magic;

                    long SubFirstCurrentPosition = map.Position;

                    for (int i = 0; i < subArray.Length; i++)
                    {
                        subArray.SetValue(BlockFromStream(map, subOffset, ft, magic, false), i);
                        // Each element starts where the previous one ended, e.g. three 12-byte
                        // elements from 0x400 start at 0x400, 0x40C and 0x418.
                        subOffset = (int)map.Position;
                    }

                    fi.SetValue(Block, subArray);

                    // Returns to just after the count and pointer, so the next field of the parent
                    // is read from the right place.
                    map.Position = SubFirstCurrentPosition;
                }
                else if (ft == typeof(byte))
                    fi.SetValue(Block, map.ReadByte());
                else if (ft == typeof(float))
                    fi.SetValue(Block, map.ReadFloat());
                else if (ft == typeof(short))
                    fi.SetValue(Block, map.ReadInt16());
                else if (ft == typeof(int))
                    fi.SetValue(Block, map.ReadInt32());
                else if (ft == typeof(long))
                    fi.SetValue(Block, map.ReadInt64());
                else if (ft == typeof(ushort))
                    fi.SetValue(Block, map.ReadUInt16());
                else if (ft == typeof(uint))
                    fi.SetValue(Block, map.ReadUInt32());
                else if (ft == typeof(ulong))
                    fi.SetValue(Block, map.ReadUInt64());
                else if (ft == typeof(DataTypes.String))
                    fi.SetValue(Block, map.ReadFixedLengthString(((DataTypes.String)fi.GetValue(Block)).Length, false));
                else if (ft == typeof(DataTypes.Bitmask))
                {
                    DataTypes.Bitmask mask = (DataTypes.Bitmask)fi.GetValue(Block);
                    // The width comes from ByteCountLength; a width other than 1, 2 or 4 reads
                    // nothing and leaves the mask as it was.
                    if (mask.ByteCountLength == 1)
                        mask.SetAllData(map.ReadBytes(1));
                    else if (mask.ByteCountLength == 2)
                        mask.SetAllData(map.ReadBytes(2));
                    else if (mask.ByteCountLength == 4)
                        mask.SetAllData(map.ReadBytes(4));
                    fi.SetValue(Block, mask);
                }
                else if (ft == typeof(DataTypes.Dependancy))
                    fi.SetValue(Block, map.ReadDependancy());
                else if (ft == typeof(DataTypes.StringID))
                    fi.SetValue(Block, map.ReadStringID());
                else if (ft == typeof(DataTypes.Enum))
                {
                    DataTypes.Enum en = (DataTypes.Enum)fi.GetValue(Block);
                    // The same width rule applies as for Bitmask; any other width consumes no
                    // bytes.
                    if (en.ByteCountLength == 1)
                        en.Value = map.ReadByte();
                    else if (en.ByteCountLength == 2)
                        en.Value = map.ReadInt16();
                    else if (en.ByteCountLength == 4)
                        en.Value = map.ReadInt32();
                    fi.SetValue(Block, en);
                }
                else
                    throw (new Exception("Unknown Type"));
            }

            if (retaincurrentposition)
                map.Position = FirstCurrentPosition;

            return Block;
        }

		/// <summary>
		/// Returns the entries of one class in table order, or an empty array when none match.
		/// </summary>
		public TagInfo[] GetTagInfoArrayOfClass(String Class)
		{
			int TagInfoCacheCount = TagInfoCache.Count;

			List<TagInfo> array = new List<TagInfo>();

			for (int i = 0; i < TagInfoCacheCount; i++)
				if (ClassCache[i] == Class)
					array.Add(TagInfoCache[i]);

			return array.ToArray();
		}

		public String[] GetStringArrayOfClass(String Class)
		{
			int TagInfoCacheCount = TagInfoCache.Count;

			List<string> array = new List<string>();

			for (int i = 0; i < TagInfoCacheCount; i++)
				if (ClassCache[i] == Class)
					array.Add(PathCache[i]);

			return array.ToArray();
		}

        public TagInfo this[int i, SearchType st]
        {
            get
            {
                // An out-of-range index throws from the list; the ID search returns null when
                // nothing matches.
                if (st == SearchType.Index)
                    return TagInfoCache[i];
                else
                    foreach (TagInfo TI in TagInfoCache)
                        if (TI.ID == i)
                            return TI;
                return null;
            }
            set
            {
                if (st == SearchType.Index)
                {
                    // Replaces the cached entry and writes its ID, raw offset and size into the
                    // table; the class is left unchanged.
                    TagInfoCache[i] = value;

                    long Position = Map.Position;

                    // The extra 4 skips the class field, e.g. entry 3 is written from
                    // TagInfoIndexOffset + 52.
                    Map.Position = Map.TagInfoIndexOffset + (i * 16) + 4;

                    Map.Write(TagInfoCache[i].ID);
                    Map.Write(TagInfoCache[i].RawMetaOffset);
                    Map.Write(TagInfoCache[i].Size);

                    Map.Position = Position;
                }
                else
                    for (int x = 0; x < TagInfoCache.Count; x++)
                        if (TagInfoCache[x].ID == i)
                        {
                            TagInfoCache[x] = value;

                            long Position = Map.Position;

                            Map.Position = Map.TagInfoIndexOffset + (x * 16) + 4;

                            Map.Write(TagInfoCache[x].ID);
                            Map.Write(TagInfoCache[x].RawMetaOffset);
                            Map.Write(TagInfoCache[x].Size);

                            Map.Position = Position;

                            return;
                        }
            }
        }

        /// <summary>
        /// Matches both path and class and returns the first such entry, or null.
        /// </summary>
        public TagInfo this[String Class, String Path]
        {
            get
            {
                for (int i = 0; i < PathCache.Count; i++)
                    if (PathCache[i] == Path)
                        if (ClassCache[i] == Class)
                            return TagInfoCache[i];
                return null;
            }
            set
            {
                for (int i = 0; i < PathCache.Count; i++)
                    if (PathCache[i] == Path)
                        if (ClassCache[i] == Class)
                        {
                            // Only the cache is replaced here; nothing is written to the stream,
                            // and an unmatched path or class changes nothing.
                            TagInfoCache[i] = value;
                            return;
                        }
            }
        }

        public string GetTagPath(int i, SearchType st)
        {
            if (st == SearchType.Index)
                return PathCache[i];
            else
            {
                for (int x = 0; x < TagInfoCache.Count; x++)
                    if (TagInfoCache[x].ID == i)
                        return PathCache[x];
            }

            // An ID with no matching tag yields an empty path.
            return "";
        }

        public void RenameTag(int i, SearchType st, string newPath)
        {
            if (st == SearchType.Index)
            {
                // The new path is padded with spaces or cut to the old length, so the file table
                // keeps its size and later paths keep their positions. Example: old "abc/def" and
                // new "x" give "x" followed by six spaces.
                if (PathCache[i].Length > newPath.Length)
                {
                    int dif = PathCache[i].Length - newPath.Length;
                    for (int x = 0; x < dif; x++)
                        newPath += ' ';
                }
                else
                {
                    if (PathCache[i].Length < newPath.Length)
                        newPath = newPath.Substring(0, PathCache[i].Length);
                }

                PathCache[i] = newPath;

                long Position = Map.Position;

                Map.Position = Map.FileTableOffset;

                // Skips the first i NUL-terminated paths to reach entry i.
                for (int x = 0; x < i; x++)
                    Map.ReadNullTerminatedString();
                // Only the characters are written, so the existing NUL terminator stays in place.
                Map.Write(newPath.ToCharArray());

                Map.Position = Position;
            }
            else
                for (int x = 0; x < TagInfoCache.Count; x++)
                    if (TagInfoCache[x].ID == i)
                    {
                        if (PathCache[x].Length > newPath.Length)
                        {
                            int dif = PathCache[x].Length - newPath.Length;
                            for (int y = 0; y < dif; y++)
                                newPath += ' ';
                        }
                        else
                        {
                            if (PathCache[x].Length < newPath.Length)
                                newPath = newPath.Substring(0, PathCache[x].Length);
                        }

                        PathCache[x] = newPath;

                        long Position = Map.Position;

                        Map.Position = Map.FileTableOffset;

                        for (int y = 0; y < x; y++)
                            Map.ReadNullTerminatedString();
                        Map.Write(newPath.ToCharArray());

                        Map.Position = Position;

                        break;
                    }
        }

        public void Add(byte[] MetaData, string Path, string Class)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void Add(byte[] MetaData, byte[] RawData, string Path, string Class)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void Clear()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public bool Contains(string Path, string Class)
        {
            for (int i = 0; i < PathCache.Count; i++)
                if (PathCache[i] == Path)
                    if (ClassCache[i] == Class)
                        return true;
            return false;
        }

        public int Count
        {
            // The count is read from the index header instead of the cached lists.
            get { return Map.Index.TagCount; }
        }

        public bool Remove(string Path, string Class)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
