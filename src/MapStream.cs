using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using H2.DataTypes;
using H2.Sections;
using Enum = H2.DataTypes.Enum;

namespace H2 
{
    /// <summary>
    /// This file allows Read/Write acess to any map file.
    /// </summary>
    public class MapStream 
    {
        public delegate void StatusChangeHandler(string Status);

        private string __filePath;

        /// <summary>
        /// These are offsets and magic values describing the map layout. ReadReflexive subtracts
        /// SecondaryMagic from stored pointers and compares the result with MetaStart.
        /// </summary>
        internal int IndexOffset;
        internal int FileTableOffset;
        internal int SecondaryMagic;
        internal int TagInfoCount;
        internal int TagInfoIndexOffset;
        internal int MetaStart;
        internal Sections.TagInfo Scnr;

        private Stream mapStream;
        private BinaryReader br;
        private BinaryWriter bw;

        public Sections.Header Header;
        public Sections.StringIDs StringIDs;
        public Sections.Index Index;
        public Sections.Tags Tags;
        public Sections.Sbsp Sbsp;

        private string __status__;
        /// <summary>
        /// Will get fired whenever the status gets changed.
        /// </summary>
        private StatusChangeHandler StatusChange;

        /// <summary>
        /// The path of the map file being loaded.
        /// </summary>
        public string FilePath
        {
            get { return __filePath; }
        }

        /// <summary>
        /// Map file constructor.
        ///
        /// Should only be called once for each map file you are opening.
        /// Multiple calls can cause the file to become corrupt!
        /// </summary>
        ///
        /// <param name="filepath">
        /// Map file to open.
        /// usually "%USERPROFILE%\Documents\My Games\Halo 2\maps\****.map"
        /// </param>
        /// <param name="statusChangedHandler">
        /// Method to call when the stream status has changed.
        /// </param>
        public MapStream(string filepath, StatusChangeHandler statusChangedHandler) 
        {
            // Add Event Handler
            StatusChange += statusChangedHandler;

            //  Open Map file as a stream
            __filePath = filepath;
            // FileMode.Open requires the file to exist. With the default access and sharing, the
            // file is opened for reading and writing, and other handles may only read it.
            this.mapStream = new FileStream(FilePath, FileMode.Open);

            //  Init BinaryReader to read stream as primitive datatypes
            br = new BinaryReader(this.mapStream);
            //  Init BinaryWriter to write primitive datatypes to stream
            bw = new BinaryWriter(this.mapStream);

            // A section that fails to parse leaves no open handle on the file.
            try
            {
                //  Parse map file information
                Status = "Loading Header...";
                // DoEvents lets the window repaint the new status between sections. It also runs any
                // queued UI events, which can reach this object while later sections are still null.
                Application.DoEvents();
                //  Create the map header.
                //  Contains basic information about the map such as
                //  scenario name, map build date, map size, ect.
                Header = new Sections.Header(this);

                // The StringID read and write methods index into this table, so it must exist before
                // any StringID is read or written.
                Status = "Loading StringIDs...";
                Application.DoEvents();
                //  Create the string id table.
                //  String IDs are used to identify a piece of string data
                //  that changes size.  ( since all datablocks must be a fixed length )
                StringIDs = new Sections.StringIDs(this);

                Status = "Loading Index...";
                Application.DoEvents();
                //  Create the map index.
                //  The index contains information about where a tags data is located,
                //  length of tag, memory address, ect.
                Index = new Sections.Index(this);

                Status = "Loading File Table...";
                Application.DoEvents();
                //  Create the file table.
                //  The file table contains the path information about a tag.
                Tags = new Sections.Tags(this);

                Status = "Loading Sbsp...";
                Application.DoEvents();
                //  Create the structure BSPs.
                //  Sets the sbsp and lightmap tags' offsets and sizes from the scenario's records.
                Sbsp = new Sections.Sbsp(this);

                // Done
                Status = "Ready.";
            }
            catch
            {
                this.mapStream.Close();
                throw;
            }
        }

        internal string Status
        {
            get { return __status__; }
            // With no listener the stored status is not updated either. The getter then keeps the
            // last value set while someone was listening, or null.
            set 
            {
                //  Only change the status and send event if someone is listening
                if (StatusChange == null) 
                    return; 

                // The parts are not zero-padded, so 9 hours, 5 minutes and 7 seconds gives
                // "9:5:7".
                string time = DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString() + ":" + DateTime.Now.Second.ToString();
                __status__ = time + " - " + value;
                StatusChange(__status__);
            }
        }

        /// <summary>
        /// Add/remove methods to the handler event.
        /// </summary>
        public event StatusChangeHandler StatusChanged
        {
            // The public event wraps the private delegate, so handlers added here and the one
            // passed to the constructor share a single invocation list.
            add { StatusChange += value; }
            remove { StatusChange -= value; }
        }

        /// <summary>
        /// Flushes and commits all the changes written to the stream back to file.
        /// </summary>
        public void Flush() 
        {
            Status = "Saving Changes...";
            // Flushing the writer also flushes the underlying FileStream, pushing buffered bytes
            // to the file.
            bw.Flush();
        }

        /// <summary>
        /// Closes the stream without flushing.
        /// </summary>
        public void Close() 
        {
            // Closing the reader closes the shared FileStream as well, so the writer cannot be
            // used until ReOpen.
            br.Close();
            Status = "Map Closed";
        }

        /// <summary>
        /// Opens up the stream for use when its been closed.
        /// </summary>
        public void ReOpen() 
        {
            Status = "Opening Map...";
            // Replaces the stream, reader and writer with new ones starting at position 0. Header,
            // StringIDs, Index and Tags keep the values loaded earlier.
            this.mapStream = new System.IO.FileStream(FilePath, System.IO.FileMode.Open);
            br = new System.IO.BinaryReader(this.mapStream);
            bw = new System.IO.BinaryWriter(this.mapStream);
        }

        /// <summary>
        /// Fixes the map signature so that it will be
        /// accepted by the game.
        /// </summary>
        public void Resign()
        {
            Status = "Resigning...";

            long origPos = Position;
            // The checksum covers everything after the first 0x800 bytes, XORed together as
            // little-endian 32-bit words. For a 4,096-byte file that is 2,048 bytes, or 512 words.
            // If that remainder is not a multiple of 4, the last one to three bytes are left out
            // of the sum.
            int length = (int)Length - 2048;  //the header (0x800 bytes) is not part of the checksum
            int checksum = 0;

            this.mapStream.Seek(0x800, SeekOrigin.Begin);
            for (int i = 0; i < length / 4; i++)
            {
                checksum = checksum ^ ReadInt32();
            }
            // Offset 0x2D0 lies inside the excluded first 0x800 bytes, so storing the checksum
            // there does not change the value just computed.
            this.mapStream.Seek(0x2D0, SeekOrigin.Begin);
            Write(checksum);
            // Keeps the in-memory header in step with the bytes just written.
            Header.Checksum = checksum;

            // The summing loop left the stream at the end of the scanned range, so the caller's
            // position is restored here.
            Position = origPos;

            MessageBox.Show(Header.InternalName + "'s New Signature Is " + checksum, "Resigned");
        }

        /// <summary>
        /// Gets or sets the current position in the stream.
        /// Very useful.
        /// </summary>
        public long Position 
        {
            get { return this.mapStream.Position; }
            set { this.mapStream.Position = value;  }
        }

        /// <summary>
        /// Gets the total length of the file.
        /// </summary>
        public long Length 
        {
            get { return this.mapStream.Length; }
        }

        /// <summary>
        /// Moves the stream to the starting offset of the tag
        /// specified by the Class, and Path
        /// </summary>
        ///
        /// <param name="Class">
        /// An example would be "bipd" or "obje"
        /// </param>
        ///
        /// <param name="Path">
        /// An example would be "levels/solo/17_revolution/players/masterchief"
        /// </param>
        public void MoveToTag(string Class, string Path)
        {
            // The tag's Offset is used directly as a file position.
            Position = Tags[Class, Path].Offset;
        }

        /// <summary>
        /// Moves the stream to the starting offset of the tag
        /// specified by the index as given by the search type.
        /// </summary>
        ///
        /// <param name="i">
        /// This is the number of the tag to move to.
        /// </param>
        ///
        /// <param name="st">
        /// This specifies the index type that the number is.
        /// </param>
        public void MoveToTag(int i, Sections.Tags.SearchType st)
        {
            Position = Tags[i, st].Offset;
        }

        //#####################
        //  Start Read Methods
        //#####################      
        public byte ReadByte() 
        {
            return br.ReadByte();
        }

        /// <summary>
        /// Reads a byte from the stream and can optionally retain the original position.
        /// </summary>
        public byte ReadByte(bool RetainCurrentPosition) 
        {
            // Stepping back one byte lets the next read see the same byte again.
            byte b = br.ReadByte();
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position--;
            return b;
        }

        public byte[] ReadBytes(int Count) 
        {
            return br.ReadBytes(Count);
        }

        /// <summary>
        /// Reads a number of bytes from the stream, and can optionally retain the original position.
        /// </summary>
        public byte[] ReadBytes(int Count, bool RetainCurrentPosition) 
        {
            byte[] b = br.ReadBytes(Count);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= Count;
            return b;
        }

        public char[] ReadChars(int Count) 
        {
            char[] ch = new char[Count];
            for (int i = 0; i < Count; i++)
            {
                // Each byte maps to the char with the same code, 0 to 255, rather than being
                // decoded as ASCII.
                ch[i] = Convert.ToChar(br.ReadByte());
            }
            return ch;
        }

        /// <summary>
        /// Reads a number of characters ( letters ) from the stream, and can optionally
        /// retain the original position.
        /// </summary>
        public char[] ReadChars(int Count, bool RetainCurrentPosition) 
        {
            char[] ch = new char[Count];
            for (int i = 0; i < Count; i++)
            {
                ch[i] = Convert.ToChar(br.ReadByte());
            }
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= Count;
            return ch;
        }

        /// <summary>
        /// Reads a float ( 4 byte floating point number, i think IEEE 754 ) from the stream.
        /// </summary>
        public float ReadFloat() 
        {
            return br.ReadSingle();
        }

        /// <summary>
        /// Reads a float ( 4 byte floating point number, i think IEEE 754 ) from the stream,
        /// and can optionally retain the original position.
        /// </summary>
        public float ReadFloat(bool RetainCurrentPosition) 
        {
            float fl = br.ReadSingle();
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= 4;
            return fl;
        }

        /// <summary>
        /// Reads a short ( 2 bytes ) from the stream.
        /// </summary>
        public short ReadInt16() 
        {
            return br.ReadInt16();
        }

        /// <summary>
        /// Reads a short ( 2 bytes ) from the stream.
        /// and can optionally retain the original position.
        /// </summary>
        public short ReadInt16(bool RetainCurrentPosition) 
        {
            short fl = br.ReadInt16();
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= 2;
            return fl;
        }

        /// <summary>
        /// Reads an integer ( 4 bytes ) from the stream.
        /// </summary>
        public int ReadInt32() 
        {
            return br.ReadInt32();
        }

        /// <summary>
        /// Reads an integer ( 4 bytes ) from the stream,
        /// and can optionally retain the original position.
        /// </summary>
        public int ReadInt32(bool RetainCurrentPosition) 
        {
            int i = br.ReadInt32();
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= 4;
            return i;
        }

        /// <summary>
        /// Reads a Long ( 8 bytes ) from the stream
        /// </summary>
        public long ReadInt64() 
        {
            return br.ReadInt64();
        }

        /// <summary>
        /// Reads a Long ( 8 bytes ) from the stream,
        /// and can optionally retain the original position.
        /// </summary>
        public long ReadInt64(bool RetainCurrentPosition) 
        {
            long lg = br.ReadInt64();
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= 8;
            return lg;
        }

        /// <summary>
        /// Reads a short (unsigned) ( 2 bytes ) from the stream
        ///
        /// Because this the value returned is unsigned the value is not centered around zero
        /// since its representing a number that cant be negative.
        /// </summary>
        public ushort ReadUInt16() 
        {
            return br.ReadUInt16();
        }

        /// <summary>
        /// Reads a short (unsigned) ( 2 bytes ) from the stream
        /// and can optionally retain the original position.
        ///
        /// Because this the value returned is unsigned the value is not centered around zero
        /// since its representing a number that cant be negative.
        /// </summary>
        public ushort ReadUInt16(bool RetainCurrentPosition) 
        {
            ushort ser = br.ReadUInt16();
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= 2;
            return ser;
        }

        /// <summary>
        /// Reads an integer (unsigned) ( 4 bytes ) from the stream
        ///
        /// Because this the value returned is unsigned the value is not centered around zero
        /// since its representing a number that cant be negative.
        /// </summary>
        public uint ReadUInt32() 
        {
            return br.ReadUInt32();
        }

        /// <summary>
        /// Reads an integer (unsigned) ( 4 bytes ) from the stream
        /// and can optionally retain the original position.
        ///
        /// Because this the value returned is unsigned the value is not centered around zero
        /// since its representing a number that cant be negative.
        /// </summary>
        public uint ReadUInt32(bool RetainCurrentPosition)
        {
            uint i = br.ReadUInt32();
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= 4;
            return i;
        }

        /// <summary>
        /// Reads a Long (unsigned) ( 8 bytes ) from the stream
        ///
        /// Because this the value returned is unsigned the value is not centered around zero
        /// since its representing a number that cant be negative.
        /// </summary>
        public ulong ReadUInt64() 
        {
            return br.ReadUInt64();
        }

        /// <summary>
        /// Reads a Long (unsigned) ( 8 bytes ) from the stream
        /// and can optionally retain the original position.
        ///
        /// Because this the value returned is unsigned the value is not centered around zero
        /// since its representing a number that cant be negative.
        /// </summary>
        public ulong ReadUInt64(bool RetainCurrentPosition)
        {
            ulong lg = br.ReadUInt64();
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= 8;
            return lg;
        }

        /// <summary>
        /// Reads a Bitmask from the stream.
        /// </summary>
        ///
        /// <param name="ByteCount">
        /// The byte size of this bitmask specified by the tag structure.
        /// </param>
        public Bitmask ReadBitmask(int ByteCount) 
        {
            byte[] b = br.ReadBytes(ByteCount);
            return new Bitmask(b);
        }

        /// <summary>
        /// Reads a Bitmask from the stream
        /// and can optionally retain the original position.
        /// </summary>
        ///
        /// <param name="ByteCount">
        /// The byte size of this bitmask specified by the tag structure.
        /// </param>
        public Bitmask ReadBitmask(int ByteCount, bool RetainCurrentPosition) 
        {
            byte[] b = br.ReadBytes(ByteCount);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= ByteCount;
            return new Bitmask(b);
        }

        /// <summary>
        /// Reads an Enumerator from the stream
        /// </summary>
        ///
        /// <param name="ByteCount">
        /// The byte size of this enum specified by the tag structure.
        /// </param>
        public Enum ReadEnum(int ByteCount) 
        {
            // Only sizes 1, 2, 4 and 8 are read. Any other size reads nothing and returns null.
            if (ByteCount == 1) return new Enum(ReadByte());
            // The 2-, 4- and 8-byte forms are read signed, so 0xFFFF in a 2-byte enum arrives as
            // -1.
            if (ByteCount == 2) return new Enum(ReadInt16());
            if (ByteCount == 4) return new Enum(ReadInt32());
            if (ByteCount == 8) return new Enum(ReadInt64());
            return null;
        }

        /// <summary>
        /// Reads an Enumerator from the stream
        /// and can optionally retain the original position.
        /// </summary>
        ///
        /// <param name="ByteCount">
        /// The byte size of this enum specified by the tag structure.
        /// </param>
        public Enum ReadEnum(int ByteCount, bool RetainCurrentPosition) 
        {
            Enum en = null;
            if (ByteCount == 1) en = new Enum(ReadByte());
            if (ByteCount == 2) en = new Enum(ReadInt16());
            if (ByteCount == 4) en = new Enum(ReadInt32());
            if (ByteCount == 8) en = new Enum(ReadInt64());
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= ByteCount;
            return en;
        }

        /// <summary>
        /// Reads a Dependancy from the stream.
        /// </summary>
        public Dependancy ReadDependancy() 
        {
            Dependancy d = new Dependancy();
            // A Dependancy takes 8 bytes: four class chars followed by an int32 ID.
            d.Class = ReadChars(4);
            d.ID = br.ReadInt32();
            return d;
        }

        /// <summary>
        /// Reads a Dependancy from the stream
        /// and can optionally retain the original position.
        /// </summary>
        public Dependancy ReadDependancy(bool RetainCurrentPosition) 
        {
            long position = Position;
            Dependancy d = new Dependancy();
            d.Class = ReadChars(4);
            d.ID = br.ReadInt32();
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position = position;
            return d;
        }

        /// <summary>
        /// Reads a StringID from the stream.
        /// </summary>
        public StringID ReadStringID() 
        {
            // A StringID takes 4 bytes: a ushort index into StringIDs, followed by 2 bytes that
            // are read and discarded.
            StringID str = this.StringIDs[ReadUInt16()];
            ReadInt16();
            return str;
        }

        /// <summary>
        /// Reads a StringID from the stream
        /// and can optionally retain the original position.
        /// </summary>
        public StringID ReadStringID(bool RetainCurrentPosition) 
        {
            long position = Position;
            StringID str = this.StringIDs[ReadUInt16()];
            ReadInt16();
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position = position;
            return str;
        }

        /// <summary>
        /// Reads a fixed length String from the stream
        /// </summary>
        ///
        /// <param name="length">
        /// specifies the character length of the string
        /// </param>
        ///
        /// <param name="removeNull">
        /// If true, the string will be split at any null characters.
        /// If false, the string will read the whole string buffer specified by strLength
        /// </param>
        public H2.DataTypes.String ReadFixedLengthString(DataTypes.Length length, bool removeNull) 
        {
            // The Length value cast to int is the number of chars read.
            return new DataTypes.String(length, ReadString((int)length, removeNull).ToCharArray());
        }

        /// <summary>
        /// Reads a fixed length String from the stream
        /// and can optionally retain the original position.
        /// </summary>
        ///
        /// <param name="length">
        /// specifies the character length of the string
        /// </param>
        ///
        /// <param name="removeNull">
        /// If true, the string will be split at any null characters.
        /// If false, the string will read the whole string buffer specified by strLength
        /// </param>
        public H2.DataTypes.String ReadFixedLengthString(DataTypes.Length length, bool removeNull, bool RetainCurrentPosition) 
        {
            return new DataTypes.String(length, ReadString((int)length, removeNull, RetainCurrentPosition).ToCharArray());
        }

        /// <summary>
        /// With removeNull, only the text before the first null is kept. "ab\0\0" becomes "ab", and
        /// a buffer starting with a null becomes empty.
        /// </summary>
        public string ReadString(int CharCount, bool removeNull) 
        {
            // Read the raw string and convert it to a char array.
            char[] ch = ReadChars(CharCount);
            // Do we want to strip off the null stuff?
            // The null caracters are frequently used to pad strings.
            if (removeNull)
                // Yep. Constructor the string then strip.
                return new string(ch).Split('\0')[0];
            // Nope. Just spit back out what we got.
            return new string(ch);
        }

        public string ReadString(int CharCount, bool removeNull, bool RetainCurrentPosition) 
        {
            char[] ch = ReadChars(CharCount, RetainCurrentPosition);
            if (removeNull)
                return new string(ch).Split('\0')[0];
            else
                return new string(ch);
        }

        public string ReadReverseString(int CharCount, bool removeNull) 
        {
            char[] ch = ReadChars(CharCount);
            // Reversing happens before the null split, so trailing nulls in the file come first.
            // "ab\0\0" reverses to "\0\0ba" and splits to an empty string, while bytes "dpib" come
            // back as "bipd".
            Array.Reverse(ch);
            if (removeNull)
                return new string(ch).Split('\0')[0];
            else
                return new string(ch);
        }

        public string ReadReverseString(int CharCount, bool removeNull, bool RetainCurrentPosition) 
        {
            char[] ch = ReadChars(CharCount, RetainCurrentPosition);
            Array.Reverse(ch);
            if (removeNull)
                return new string(ch).Split('\0')[0];
            else
                return new string(ch);
        }

        public string ReadUnicodeString(int CharCount) 
        {
            // CharCount is a byte count here. UTF-16 uses two bytes per char, so 10 bytes yield at
            // most 5 chars.
            string str = Encoding.Unicode.GetString(br.ReadBytes(CharCount));
            return str.Split('\0')[0];
        }

        public string ReadUnicodeString(int CharCount, bool RetainCurrentPosition) 
        {
            string str = Encoding.Unicode.GetString(ReadBytes(CharCount, RetainCurrentPosition));
            return str.Split('\0')[0];
        }

        /// <summary>
        /// Loops through the strem until it finds a character with a
        /// zero value, meaning a null charcter
        /// </summary>
        public string ReadNullTerminatedString() 
        {
            string s = "";
            char c;
            int i = 0;            
            // The bound is the file length. If no null byte appears before the file ends, the
            // reader throws EndOfStreamException.
            while (i<Length)
            {
                c = Convert.ToChar(br.ReadByte());
                if (c == (char)0x00) break;
                s += c;
                i++;
            }
            return s;
        }

        /// <summary>
        /// Loops through the strem until it finds a character with a
        /// zero value, meaning a null charcter
        /// and can optionally retain the original position.
        /// </summary>
        public string ReadNullTerminatedString(bool RetainCurrentPosition) 
        {
            string s = "";
            char c;
            int i = 0;
            while (i < Length) 
            {
                c = Convert.ToChar(br.ReadByte());
                // Steps back over the i characters and the terminator. For "abc" followed by a
                // null, i is 3 and the stream moves back 4. The position is only restored when a
                // null is found.
                if (c == (char)0x00) 
                {
                    // Reset the stream position
                    if (RetainCurrentPosition) Position -= i + 1;
                    break;
                }
                s = s + c;
                i++;
            }
            return s;
        }

        /// <summary>
        /// Reads a reflexive and sets the streams position to the datablock
        /// depending on the magic ( the way pointers are stored in map files )
        /// </summary>
        /// <returns>Number of items in the reflexive</returns>
        public int ReadReflexive() 
        {
            int count = br.ReadInt32();
            // A zero or negative count is returned as is without reading the pointer, so the
            // stream ends 4 bytes past where it started.
            if (count > 0) 
            {
                // A stored pointer becomes a file offset by subtracting SecondaryMagic. With a
                // pointer of 5,000 and a magic of 1,000, the block starts at offset 4,000.
                int addr = br.ReadInt32() - SecondaryMagic;
                // The stream only jumps when the offset lies past MetaStart. Otherwise 0 is
                // returned and the stream is left just after the 8-byte count and pointer pair.
                if ( addr > MetaStart)
                    Position = addr;
                else
                    return 0;
            }
            return count;
        }

        public int ReadReflexive(bool IsSBSP) 
        {
            int count = br.ReadInt32();
            if (count > 0) {
                int addr;
                // SBSP blocks resolve pointers with Index.PrimaryMagic instead of SecondaryMagic,
                // so Index must be loaded before such a read.
                if ( IsSBSP )
                    addr = br.ReadInt32() - Index.PrimaryMagic;
                else
                    addr = br.ReadInt32() - SecondaryMagic;

                if ( addr > MetaStart )
                    Position = addr;
                else
                    return 0;
            }
            return count;
        }

        /// <summary>
        /// The current position is cast to int, so the block must start below 2 GB. IsSBSP chooses
        /// Index.PrimaryMagic over SecondaryMagic for resolving pointers inside the block.
        /// </summary>
        public T ReadDataBlock<T>(bool IsSBSP, bool RetainCurrentPosition) 
        {
            if (IsSBSP)
                return (T)Tags.BlockFromStream(this, (int)Position, typeof(T), Index.PrimaryMagic, RetainCurrentPosition);
            else
                return (T)Tags.BlockFromStream(this, (int)Position, typeof(T), SecondaryMagic, RetainCurrentPosition);
        }

        /// <summary>
        /// Reads a byte from the stream at a specified offset.
        /// </summary>
        public byte ReadByteAt(int Offset, bool RetainCurrentPosition) 
        {
            // Each reader ending in At saves the position, seeks to Offset and reads. With
            // RetainCurrentPosition false, the stream stays just after the value, not at the old
            // position.
            long position = Position;
            Position = Offset;
            byte b = br.ReadByte();
            if (RetainCurrentPosition) Position = position;
            return b;
        }

        /// <summary>
        /// Reads a number of bytes from the stream at a specified offset.
        /// </summary>
        public byte[] ReadBytesAt(int Offset, int Count, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;
            byte[] b = br.ReadBytes(Count);
            if (RetainCurrentPosition) Position = position;
            return b;
        }

        /// <summary>
        /// Reads a number of characters ( letters ) from the stream at a specified offset.
        /// and can optionally retain the original position.
        /// </summary>
        public char[] ReadCharsAt(int Offset, int Count, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;
            char[] ch = new char[Count];
            for (int i = 0; i < Count; i++) {
                ch[i] = Convert.ToChar(br.ReadByte());
            }
            if (RetainCurrentPosition) Position = position;
            return ch;
        }

        /// <summary>
        /// Reads a float ( 4 byte floating point number, i think IEEE 754 ) from the stream at a specified
        /// offset.
        /// and can optionally retain the original position.
        /// </summary>
        public float ReadFloatAt(int Offset, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;
            float fl = br.ReadSingle();
            if (RetainCurrentPosition) Position = position;
            return fl;
        }
 
        /// <summary>
        /// Reads a short ( 2 bytes ) from the stream at a specified offset.
        /// </summary>
        public short ReadInt16At(int Offset, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;
            short fl = br.ReadInt16();
            if (RetainCurrentPosition) Position = position;
            return fl;
        }

        /// <summary>
        /// Reads an integer ( 4 bytes ) from the stream at a specified offset.
        /// and can optionally retain the original position.
        /// </summary>
        public int ReadInt32At(int Offset, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;
            int i = br.ReadInt32();
            if (RetainCurrentPosition) Position = position;
            return i;
        }

        /// <summary>
        /// Reads a Long ( 8 bytes ) from the stream at a specified offset.
        /// and can optionally retain the original position.
        /// </summary>
        public long ReadInt64At(int Offset, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;
            long lg = br.ReadInt64();
            if (RetainCurrentPosition) Position = position;
            return lg;
        }

        /// <summary>
        /// Reads a short (unsigned) ( 2 bytes ) from the stream at a specified offset.
        /// and can optionally retain the original position.
        ///
        /// Because this the value returned is unsigned the value is not centered around zero
        /// since its representing a number that cant be negative.
        /// </summary>
        public ushort ReadUInt16At(int Offset, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;
            ushort ser = br.ReadUInt16();
            if (RetainCurrentPosition) Position = position;
            return ser;
        }

        /// <summary>
        /// Reads an integer (unsigned) ( 4 bytes ) from the stream at a specified offset.
        /// and can optionally retain the original position.
        ///
        /// Because this the value returned is unsigned the value is not centered around zero
        /// since its representing a number that cant be negative.
        /// </summary>
        public uint ReadUInt32At(int Offset, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;
            uint i = br.ReadUInt32();
            if (RetainCurrentPosition) Position = position;
            return i;
        }

        /// <summary>
        /// Reads a Long (unsigned) ( 8 bytes ) from the stream at a specified offset.
        /// and can optionally retain the original position.
        ///
        /// Because this the value returned is unsigned the value is not centered around zero
        /// since its representing a number that cant be negative.
        /// </summary>
        public ulong ReadUInt64At(int Offset, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;
            ulong lg = br.ReadUInt64();
            if (RetainCurrentPosition) Position = position;
            return lg;
        }

        /// <summary>
        /// Reads a Bitmask from the stream at a specified offset.
        /// </summary>
        ///
        /// <param name="ByteCount">
        /// The byte size of this bitmask specified by the tag structure.
        /// </param>
        public Bitmask ReadBitmaskAt(int Offset, int ByteCount, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;
            byte[] b = br.ReadBytes(ByteCount);
            if (RetainCurrentPosition) Position = position;
            return new Bitmask(b);
        }

        /// <summary>
        /// Reads an Enumerator from the stream at a specified offset.
        /// </summary>
        ///
        /// <param name="ByteCount">
        /// The byte size of this enum specified by the tag structure.
        /// </param>
        public Enum ReadEnumAt(int Offset, int ByteCount, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;
            Enum en = null;
            if (ByteCount == 1) en = new Enum(ReadByte());
            if (ByteCount == 2) en = new Enum(ReadInt16());
            if (ByteCount == 4) en = new Enum(ReadInt32());
            if (ByteCount == 8) en = new Enum(ReadInt64());
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position = position;
            return en;
        }

        /// <summary>
        /// Reads a Dependancy from the stream at a specified offset.
        /// </summary>
        public Dependancy ReadDependancyAt(int Offset, bool RetainCurrentPosition) 
        {
            long position = Position;
            Dependancy d = new Dependancy();
            Position = Offset;
            d.Class = ReadChars(4);
            d.ID = br.ReadInt32();
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position = position;
            return d;
        }

        /// <summary>
        /// Reads a StringID from the stream at a specified offset.
        /// </summary>
        public StringID ReadStringIDAt(int Offset, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;
            StringID str = this.StringIDs[ReadUInt16()];
            ReadInt16();
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position = position;
            return str;
        }

        /// <summary>
        /// Reads a string at a specified position.
        /// </summary>
        ///
        /// <param name="Offset">
        /// The reading position of the stream at the beginning of reading.
        /// </param>
        ///
        /// <param name="CharCount">
        /// Length of the Character buffer.
        /// </param>
        ///
        /// <param name="removeNull">
        /// If true, the string will be split at any null characters.
        /// </param>
        ///
        /// <param name="RetainCurrentPosition">
        /// If true, the stream is set back to where it was before reading.
        /// </param>
        public string ReadStringAt(int Offset, int CharCount, bool removeNull, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;
            char[] ch = ReadChars(CharCount);
            if (RetainCurrentPosition) Position = position;
            if (removeNull)
                return new string(ch).Split('\0')[0];
            else
                return new string(ch);
        }

        /// <summary>
        /// Reads a fixed length string (H2.DataTypes.String) from the stream at a specified offset.
        /// </summary>
        ///
        /// <param name="Offset">
        /// The reading position of the stream at the beginning of reading.
        /// </param>
        ///
        /// <param name="length">
        /// specifies the character length of the string.
        /// </param> 
        ///
        /// <param name="removeNull">
        /// If true, the string will be split at any null characters.
        /// If false, the string will read the whole string buffer specified by strLength.
        /// </param>
        ///
        /// <param name="RetainCurrentPosition">
        /// If true, after the string is read the stream reader is set back to the
        /// location given by Offset.  Otherwise the stream reader stays at it's new
        /// position after the whole string was read.
        /// </param>
        public H2.DataTypes.String ReadFixedLengthStringAt(int Offset, DataTypes.Length length, bool removeNull, bool RetainCurrentPosition) 
        {
            return new DataTypes.String(length, ReadStringAt(Offset, (int)length, removeNull, RetainCurrentPosition).ToCharArray());
        }

        /// <summary>
        /// Reads a string in reverse byte order at a specified position.
        /// </summary>
        ///
        /// <param name="Offset">
        /// The reading position of the stream at the beginning of reading.
        /// </param>
        /// 
        /// <param name="CharCount">
        /// Length of the Character buffer.  So the length of the string
        /// in memory.
        /// </param>
        ///
        /// <param name="removeNull">
        /// If true, the string will be split at any null characters.
        /// If false, the string will read the whole string buffer specified by strLength.
        /// </param>
        ///
        /// <param name="RetainCurrentPosition">
        /// If true, after the string is read the stream reader is set back to the
        /// location given by Offset.  Otherwise the stream reader stays at it's new
        /// position after the whole string was read.
        /// </param>
        /// <returns></returns>
        public string ReadReverseStringAt(int Offset, int CharCount, bool removeNull, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;
            char[] ch = ReadChars(CharCount);
            // The position is restored before reversing. The reversal works only on the array
            // already read.
            if (RetainCurrentPosition) Position = position;
            Array.Reverse(ch);
            if (removeNull)
                return new string(ch).Split('\0')[0];
            else
                return new string(ch);
        }

        /// <summary>
        /// Reads a Unicode string in reverse byte order at a specified position.
        /// </summary>
        ///
        /// <param name="Offset">
        /// The reading position of the stream at the beginning of reading.
        /// </param>
        /// 
        /// <param name="CharCount">
        /// Length of the Character buffer.  So the length of the string
        /// in memory.
        /// </param>
        ///
        /// <param name="RetainCurrentPosition">
        /// If true, after the string is read the stream reader is set back to the
        /// location given by Offset.  Otherwise the stream reader stays at it's new
        /// position after the whole string was read.
        /// </param>
        public string ReadUnicodeStringAt(int Offset, int CharCount, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;
            string str = Encoding.Unicode.GetString(br.ReadBytes(CharCount));
            if (RetainCurrentPosition) Position = position;
            return str.Split('\0')[0];
        }

        /// <summary>
        /// Loops through the strem until it finds a character with a
        /// zero value, meaning a null charcter, at a specified position.
        /// </summary>
        ///
        /// <param name="Offset">
        /// The reading position of the stream at the beginning of reading.
        /// </param>
        public string ReadNullTerminatedStringAt(int Offset, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;
            // Don't use string concatenation for things like this.
            // It's WAY inefficient because it keeps destrcuting and
            // reconstructing the string.
            // http://msdn.microsoft.com/en-us/library/fs8xd39t.aspx
            StringBuilder sb = new StringBuilder();
            char c;
            int i = 0;
            while (i < Length) 
            {
                c = Convert.ToChar(br.ReadByte());
                // Only this null-byte branch restores the saved position.
                if (c == (char)0x00) 
                {
                    // Reset the stream position
                    if (RetainCurrentPosition) Position = position;
                    break;
                }
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unlike ReadReflexive, this jumps to the computed offset with no check against MetaStart,
        /// and never returns to the earlier position.
        /// </summary>
        public int ReadReflexiveAt(int Offset) 
        {
            Position = Offset;
            int count = br.ReadInt32();
            if (count > 0) 
            {
                int addr = br.ReadInt32() - SecondaryMagic;
                Position = addr;
            }
            return count;
        }

        public int ReadReflexiveAt(int Offset, bool IsSBSP) 
        {
            Position = Offset;
            int count = br.ReadInt32();
            if (count > 0) {
                int addr;
                if (IsSBSP)
                    addr = br.ReadInt32() - Index.PrimaryMagic;
                else
                    addr = br.ReadInt32() - SecondaryMagic;
                Position = addr;
            }
            return count;
        }

        public T ReadDataBlockAt<T>(int Offset, bool IsSBSP, bool RetainCurrentPosition) 
        {
            if (IsSBSP)
                return (T)Tags.BlockFromStream(this, Offset, typeof(T), Index.PrimaryMagic, RetainCurrentPosition);
            else
                return (T)Tags.BlockFromStream(this, Offset, typeof(T), SecondaryMagic, RetainCurrentPosition);
        }

        //#####################
        //  Start Write Methods
        //#####################  

        public void Write(byte value) 
        {
            bw.Write(value);
        }

        public void Write(byte value, bool RetainCurrentPosition) 
        {
            bw.Write(value);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= 1;
        }

        public void Write(byte[] value) 
        {
            bw.Write(value);
        }

        public void Write(byte[] value, bool RetainCurrentPosition) 
        {
            // Steps back by the array length, the number of bytes just written.
            bw.Write(value);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= value.Length;
        }

        public void Write(char value) 
        {
            // Encoding as ASCII turns any char above 127 into '?'. A byte from 128 to 255 read by
            // ReadChars therefore does not write back unchanged.
            bw.Write(Encoding.ASCII.GetBytes(new char[] { value })[0]);
        }

        public void Write(char value, bool RetainCurrentPosition) 
        {
            bw.Write(Encoding.ASCII.GetBytes(new char[] { value })[0]);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= 1;
        }

        public void Write(char[] value) 
        {
            foreach (char c in value)
                Write(c);
        }

        public void Write(char[] value, bool RetainCurrentPosition) 
        {
            // One byte is written per char, so the char count is also the number of bytes to step
            // back.
            foreach (char c in value) Write(c);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= value.Length;
        }

        public void Write(float value) 
        {
            this.bw.Write(value);
        }

        public void Write(float value, bool RetainCurrentPosition) 
        {
            this.bw.Write(value);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= 4;
        }

        public void Write(short value) 
        {
            this.bw.Write(value);
        }

        public void Write(short value, bool RetainCurrentPosition) 
        {
            this.bw.Write(value);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= 2;
        }

        public void Write(int value) 
        {
            bw.Write(value);
        }

        public void Write(int value, bool RetainCurrentPosition) 
        {
            bw.Write(value);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= 4;
        }

        public void Write(long value) 
        {
            bw.Write(value);
        }

        public void Write(long value, bool RetainCurrentPosition) 
        {
            bw.Write(value);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= 8;
        }

        public void Write(ushort value) 
        {
            bw.Write(value);
        }

        public void Write(ushort value, bool RetainCurrentPosition) 
        {
            bw.Write(value);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= 2;
        }

        public void Write(uint value) 
        {
            bw.Write(value);
        }

        public void Write(uint value, bool RetainCurrentPosition) 
        {
            bw.Write(value);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= 4;
        }

        public void Write(ulong value) 
        {
            bw.Write(value);
        }

        public void Write(ulong value, bool RetainCurrentPosition) 
        {
            bw.Write(value);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= 8;
        }

        public void Write(Bitmask Bits) 
        {
            // Write the bitmask as a byte array.
            byte[] b = Bitmask.ConvertToByteArray(Bits.Bits);
            bw.Write(b);
        }

        public void Write(Bitmask Bits, bool RetainCurrentPosition) 
        {
            byte[] b = Bitmask.ConvertToByteArray(Bits.Bits);
            // The step back below uses the length of the array actually produced from the bitmask.
            bw.Write(b);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= b.Length;
        }

        public void Write(Enum Enum) 
        {
            // The enum is written in as many bytes as its ByteCountLength says. Any other size
            // writes nothing.
            if (Enum.ByteCountLength == 1)      bw.Write((byte)Enum.Value);
            else if (Enum.ByteCountLength == 2) bw.Write((short)Enum.Value);
            else if (Enum.ByteCountLength == 4) bw.Write((int)Enum.Value);
            else if (Enum.ByteCountLength == 8) bw.Write((long)Enum.Value);
        }

        public void Write(Enum Enum, bool RetainCurrentPosition) 
        {
            // Same size rule as Write(Enum). The step back below uses ByteCountLength, the number
            // of bytes written.
            if (Enum.ByteCountLength == 1) 
                bw.Write((byte)Enum.Value);
            else if (Enum.ByteCountLength == 2) 
                bw.Write((short)Enum.Value);
            else if (Enum.ByteCountLength == 4) 
                bw.Write((int)Enum.Value);
            else if (Enum.ByteCountLength == 8) 
                bw.Write((long)Enum.Value);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= Enum.ByteCountLength;
        }

        public void Write(Dependancy Dependancy) {
            // Write the string class name.
            WriteReverseString(Dependancy.ClassString.Replace((char)255, '\0'));
            // The int32 ID follows the class bytes, matching the 8-byte layout ReadDependancy
            // expects.
            bw.Write(Dependancy.ID);
        }

        public void Write(Dependancy Dependancy, bool RetainCurrentPosition) 
        {
            long position = Position;            
            // Write the string class name.
            WriteReverseString(Dependancy.ClassString.Replace((char)255, '\0'));
            bw.Write(Dependancy.ID);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position = position;
        }

        public void Write(StringID StringID) {
            string str = StringID.ToString();
            bw.Write(StringIDs.IndexOf(str));
            bw.Write((ushort)str.Length);
        }

        public void Write(StringID StringID, bool RetainCurrentPosition) 
        {
            long position = Position;
            string str = StringID.ToString();
            bw.Write(StringIDs.IndexOf(str));
            bw.Write((ushort)str.Length);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position = position;
        }

        /// <summary>
        /// Writes a tag structure field by field starting at the current position. IsSBSP selects
        /// the magic used to turn array offsets back into pointers.
        /// </summary>
        public void Write(Type t, object Object, bool IsSBSP) {
            // Get a list of all the fields.
            FieldInfo[] fi = t.GetFields(BindingFlags.Public | BindingFlags.Instance);

            // Fields are written in the order GetFields returns them, with no padding. The byte
            // layout produced depends on that order matching the structure in the file.
            foreach (FieldInfo n in fi) {
                // Get the type.
                Type ftype = n.FieldType;

                // Oops. This is an array.
                if (ftype.IsArray) {
                    // Byte and char arrays are written inline, one byte per element, with no count
                    // or pointer. Any other array becomes a reflexive: an int32 element count
                    // followed by a pointer, the inverse of ReadReflexive. With a first element at
                    // offset 4,000 and a magic of 1,000, the stored pointer is 5,000.
                    if (ftype == typeof(byte[])) {
                        // Get the value of this field in the object, and save it to newArray.
                        byte[] newArray = (byte[])n.GetValue(Object);
                        foreach (byte newByte in newArray) {
                            Write(newByte);
                        }
                    } else if (ftype == typeof(char[])) {
                        // Get the value of this field in the object, and save it to newCharArray.
                        char[] newCharArray = (char[])n.GetValue(Object);
                        foreach (char newChar in newCharArray) {
                            Write(newChar);
                        }
                    } else {
                        // Array offset
                        int ArrayCount = (int)(ftype.GetProperty("Length").GetValue(n.GetValue(Object), null));

                        // Save as int32 in the stream
                        Write(ArrayCount);

                        // Get the Array
                        Array Array = (Array)n.GetValue(Object);

                        // Get the datatype of the array field
                        ftype = ftype.GetElementType();
                        // Get first item.  We need to know the offset.
                        int Offset = (int)ftype.GetField("__StartOffset__", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(((Array)n.GetValue(Object)).GetValue(0));

                        // Convert to pointer
                        if (IsSBSP)
                            Write(Offset + Index.PrimaryMagic);
                        else
                            Write(Offset + SecondaryMagic);

                        // The element type must declare a non-public instance int field
                        // __StartOffset__. The array must also hold at least one element, since
                        // the offset comes from element 0.
                        long position = Position;
                        // Every element is written back to back from the first element's offset.
                        // The __StartOffset__ of later elements is not consulted.
                        Position = Offset;

                        string pos = "";
                        for (int x = 0; x < Array.Length; x++) {
                            pos += Position.ToString() + "\n";
                            // Nested arrays inside an element are handled the same way by this
                            // recursion, each restoring the position before returning to its
                            // parent.
                            Write(ftype, Array.GetValue(x), IsSBSP);
                        }
                        // Returns to just after the pointer so the parent's next field is written
                        // in place.
                        Position = position;
                    }
                } else if (ftype == typeof(byte)) 
                {
                    Write((byte)n.GetValue(Object));
                } else if (ftype == typeof(float)) 
                {
                    Write((float)n.GetValue(Object));
                } else if (ftype == typeof(short)) 
                {
                    Write((short)n.GetValue(Object));
                } else if (ftype == typeof(int)) 
                {
                    Write((int)n.GetValue(Object));
                } else if (ftype == typeof(long)) 
                {
                    Write((long)n.GetValue(Object));
                } else if (ftype == typeof(ushort)) 
                {
                    Write((ushort)n.GetValue(Object));
                } else if (ftype == typeof(uint)) 
                {
                    Write((uint)n.GetValue(Object));
                } else if (ftype == typeof(ulong)) 
                {
                    Write((ulong)n.GetValue(Object));
                } else if (ftype == typeof(DataTypes.String)) 
                {
                    Write((DataTypes.String)n.GetValue(Object));
                } else if (ftype == typeof(Bitmask)) 
                {
                    Write((Bitmask)n.GetValue(Object));
                } else if (ftype == typeof(Dependancy)) 
                {
                    Write((Dependancy)n.GetValue(Object));
                } else if (ftype == typeof(StringID)) 
                {
                    Write((StringID)n.GetValue(Object));
                } else if (ftype == typeof(Enum)) {
                    Write((Enum)n.GetValue(Object));
                } else {
                    // When this throws, the fields before the unsupported one have already been
                    // written to the stream.
                    throw new Exception("Unknown Type");
                }
            }
        }

        public void Write(H2.DataTypes.String value) 
        {
            Write(Encoding.ASCII.GetBytes(value.ToCharArray()));
        }

        public void Write(H2.DataTypes.String value, bool RetainCurrentPosition) 
        {
            Write(Encoding.ASCII.GetBytes(value.ToCharArray()));
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= (int)value.Length;
        }

        public void Write(string value) {
            Write(Encoding.ASCII.GetBytes(value.ToCharArray()));            
        }

        public void Write(string value, bool RetainCurrentPosition) 
        {
            Write(Encoding.ASCII.GetBytes(value.ToCharArray()));
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= value.Length;
        }

        public void WriteReverseString(string value) 
        {
            char[] b = value.ToCharArray();
            Array.Reverse(b);
            Write(b);
        }

        public void WriteReverseString(string value, bool RetainCurrentPosition) 
        {
            char[] b = value.ToCharArray();
            Array.Reverse(b);
            Write(b);
            //  Sets the position back to its original spot
            if (RetainCurrentPosition) Position -= b.Length;
        }

        public void WriteAt(int Offset, byte value, bool RetainCurrentPosition) {
            // Remember the current position in the stream.
            long position = Position;
            // Seek the stream to Offset.
            Position = Offset;

            bw.Write(value);            

            // Restore the original position to the stream.
            if (RetainCurrentPosition) Position = position;
        }

        public void WriteAt(int Offset, byte[] value, bool RetainCurrentPosition) {
            long position = Position;
            Position = Offset;
            
            bw.Write(value);
            if (RetainCurrentPosition) Position = position;
        }

        public void WriteAt(int Offset, char value, bool RetainCurrentPosition) {
            long position = Position;
            Position = Offset;

            Write(value);

            if (RetainCurrentPosition) Position = position;
        }

        public void WriteAt(int Offset, char[] value, bool RetainCurrentPosition) {
            long position = Position;
            Position = Offset;
            // The chars go through ASCII encoding, one byte each.
            Write(new string(value));
            if (RetainCurrentPosition) Position = position;
        }

        public void WriteAt(int Offset, float value, bool RetainCurrentPosition) {
            long position = Position;
            Position = Offset;
            bw.Write(value);            
            if (RetainCurrentPosition) Position = position;
        }

        public void WriteAt(int Offset, short value, bool RetainCurrentPosition) {
            long position = Position;
            Position = Offset;
            bw.Write(value);            
            if (RetainCurrentPosition) Position = position;
        }

        public void WriteAt(int Offset, int value, bool RetainCurrentPosition) {
            long position = Position;
            Position = Offset;
            bw.Write(value);            
            if (RetainCurrentPosition) Position = position;
        }

        public void WriteAt(int Offset, long value, bool RetainCurrentPosition) {
            long position = Position;
            Position = Offset;
            bw.Write(value);            
            if (RetainCurrentPosition) Position = position;
        }

        public void WriteAt(int Offset, ushort value, bool RetainCurrentPosition) {
            long position = Position;
            Position = Offset;
            bw.Write(value);            
            if (RetainCurrentPosition) Position = position;
        }

        public void WriteAt(int Offset, uint value, bool RetainCurrentPosition) {
            long position = Position;
            Position = Offset;
            bw.Write(value);            
            if (RetainCurrentPosition) Position = position;
        }

        public void WriteAt(int Offset, ulong value, bool RetainCurrentPosition) {
            long position = Position;
            Position = Offset;
            bw.Write(value);            
            if (RetainCurrentPosition) Position = position;
        }

        public void WriteAt(int Offset, Bitmask Bits, bool RetainCurrentPosition) {
            long position = Position;
            Position = Offset;

            byte[] b = Bitmask.ConvertToByteArray(Bits.Bits);
            bw.Write(b);
            

            if (RetainCurrentPosition) Position = position;
        }

        public void WriteAt(int Offset, Enum Enum, bool RetainCurrentPosition) {
            long position = Position;
            Position = Offset;
            // Same size rule as Write(Enum): only 1, 2, 4 and 8 bytes are written.
            if (Enum.ByteCountLength == 1)      bw.Write((byte)Enum.Value);
            else if (Enum.ByteCountLength == 2) bw.Write((short)Enum.Value);
            else if (Enum.ByteCountLength == 4) bw.Write((int)Enum.Value);
            else if (Enum.ByteCountLength == 8) bw.Write((long)Enum.Value);

            if (RetainCurrentPosition) Position = position;
        }

        public void WriteAt(int Offset, Dependancy Dependancy, bool RetainCurrentPosition) {
            long position = Position;
            Position = Offset;

            WriteReverseString(Dependancy.ClassString.Replace((char)255, '\0'));
            bw.Write(Dependancy.ID);

            if (RetainCurrentPosition) Position = position;
        }

        public void WriteAt(int Offset, StringID StringID, bool RetainCurrentPosition) {
            long position = Position;
            Position = Offset;

            string str = StringID.ToString();
            bw.Write(this.StringIDs.IndexOf(str));
            bw.Write((ushort)str.Length);

            if (RetainCurrentPosition) Position = position;
        }

        public void WriteAt(int Offset, H2.DataTypes.String value, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;

            Write(Encoding.ASCII.GetBytes(value.ToCharArray()));

            if (RetainCurrentPosition) Position = position;
        }

        public void WriteAt(int Offset, string value, bool RetainCurrentPosition) {
            long position = Position;
            Position = Offset;

            Write(Encoding.ASCII.GetBytes(value.ToCharArray()));

            if (RetainCurrentPosition) Position = position;
        }

        public void WriteReverseStringAt(int Offset, string value, bool RetainCurrentPosition) 
        {
            long position = Position;
            Position = Offset;

            char[] b = value.ToCharArray(); 
            // The reversed array is written, so "bipd" lands in the file as "dpib".
            Array.Reverse(b);
            Write(b);

            if (RetainCurrentPosition) Position = position;
        }
    }
}
