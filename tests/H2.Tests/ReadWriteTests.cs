/*
 * Tests of MapStream's value reads and writes, structure reads and writes, reflexives, and bitmask
 * and enum sizes. The constructor enlarges the weap tag's meta to 160 bytes and opens a fresh map.
 * At is that meta's offset, used as scratch space, so no test writes over other sections. Most
 * value checks go through RoundTrip, which runs the plain, keep-position and at-offset forms of a
 * write and read pair. Dispose closes the map before deleting the builder's folder.
 */
using System;
using System.Linq;
using System.Text;
using H2.DataTypes;
using Xunit;
using Enum = H2.DataTypes.Enum;
using String = H2.DataTypes.String;

namespace H2.Tests
{
    public class ReadWriteTests : IDisposable
    {
        private readonly MapBuilder Builder = new MapBuilder();
        private MapStream Map;
        private int At;

        public ReadWriteTests()
        {
            // 160 bytes leave room for the 96-byte Weapon, its parts at At + 100 and the eight
            // source bytes at At + 64.
            Builder["weap"].Meta = new byte[160];
            Map = new MapStream(Builder.Write(), null);
            At = Builder["weap"].Offset;
        }

        public void Dispose() { Map.Close(); Builder.Dispose(); }

        // Job 10: values at the position or at an offset, keeping the position or not
        [Fact]
        public void EachValueReadsBackAsWrittenAndEachFormLeavesThePositionItSays()
        {
            // Each call gives the byte size, the value, a key that turns the value into something
            // Assert.Equal can compare, then the write forms and the matching read forms.
            RoundTrip<byte>(1, 0xAB, v => v, v => Map.Write(v), (v, k) => Map.Write(v, k), (o, v, k) => Map.WriteAt(o, v, k),
                () => Map.ReadByte(), k => Map.ReadByte(k), (o, k) => Map.ReadByteAt(o, k));
            // Arrays and class instances compare by reference, so their keys turn them into
            // strings first.
            RoundTrip(3, new byte[] { 1, 2, 3 }, v => BitConverter.ToString(v), v => Map.Write(v), (v, k) => Map.Write(v, k), (o, v, k) => Map.WriteAt(o, v, k),
                () => Map.ReadBytes(3), k => Map.ReadBytes(3, k), (o, k) => Map.ReadBytesAt(o, 3, k));
            RoundTrip(3, "abc".ToCharArray(), v => new string(v), v => Map.Write(v), (v, k) => Map.Write(v, k), (o, v, k) => Map.WriteAt(o, v, k),
                () => Map.ReadChars(3), k => Map.ReadChars(3, k), (o, k) => Map.ReadCharsAt(o, 3, k));
            RoundTrip(1, 'z', v => v, v => Map.Write(v), (v, k) => Map.Write(v, k), (o, v, k) => Map.WriteAt(o, v, k),
                () => Map.ReadChars(1)[0], k => Map.ReadChars(1, k)[0], (o, k) => Map.ReadCharsAt(o, 1, k)[0]);
            RoundTrip(4, 1.5f, v => v, v => Map.Write(v), (v, k) => Map.Write(v, k), (o, v, k) => Map.WriteAt(o, v, k),
                () => Map.ReadFloat(), k => Map.ReadFloat(k), (o, k) => Map.ReadFloatAt(o, k));
            RoundTrip<short>(2, -2, v => v, v => Map.Write(v), (v, k) => Map.Write(v, k), (o, v, k) => Map.WriteAt(o, v, k),
                () => Map.ReadInt16(), k => Map.ReadInt16(k), (o, k) => Map.ReadInt16At(o, k));
            RoundTrip(4, -3, v => v, v => Map.Write(v), (v, k) => Map.Write(v, k), (o, v, k) => Map.WriteAt(o, v, k),
                () => Map.ReadInt32(), k => Map.ReadInt32(k), (o, k) => Map.ReadInt32At(o, k));
            RoundTrip(8, -4L << 40, v => v, v => Map.Write(v), (v, k) => Map.Write(v, k), (o, v, k) => Map.WriteAt(o, v, k),
                () => Map.ReadInt64(), k => Map.ReadInt64(k), (o, k) => Map.ReadInt64At(o, k));
            RoundTrip<ushort>(2, 0xFFFE, v => v, v => Map.Write(v), (v, k) => Map.Write(v, k), (o, v, k) => Map.WriteAt(o, v, k),
                () => Map.ReadUInt16(), k => Map.ReadUInt16(k), (o, k) => Map.ReadUInt16At(o, k));
            RoundTrip(4, 0xFFFFFFFDu, v => v, v => Map.Write(v), (v, k) => Map.Write(v, k), (o, v, k) => Map.WriteAt(o, v, k),
                () => Map.ReadUInt32(), k => Map.ReadUInt32(k), (o, k) => Map.ReadUInt32At(o, k));
            RoundTrip(8, ulong.MaxValue - 4, v => v, v => Map.Write(v), (v, k) => Map.Write(v, k), (o, v, k) => Map.WriteAt(o, v, k),
                () => Map.ReadUInt64(), k => Map.ReadUInt64(k), (o, k) => Map.ReadUInt64At(o, k));
            // The bitmask's key repacks its bits into bytes, so 0x81, 0x40 must come back as
            // "81-40".
            RoundTrip(2, new Bitmask(new byte[] { 0x81, 0x40 }), v => BitConverter.ToString(Bitmask.ConvertToByteArray(v.Bits)),
                v => Map.Write(v), (v, k) => Map.Write(v, k), (o, v, k) => Map.WriteAt(o, v, k),
                () => Map.ReadBitmask(2), k => Map.ReadBitmask(2, k), (o, k) => Map.ReadBitmaskAt(o, 2, k));
            RoundTrip(2, new Enum((short)-7), v => v.ByteCountLength + ":" + v.Value, v => Map.Write(v), (v, k) => Map.Write(v, k), (o, v, k) => Map.WriteAt(o, v, k),
                () => Map.ReadEnum(2), k => Map.ReadEnum(2, k), (o, k) => Map.ReadEnumAt(o, 2, k));
            // The class is given as stored, "dpib", and must read back as "bipd" with ID 42 across
            // 8 bytes.
            RoundTrip(8, new Dependancy { Class = "dpib".ToCharArray(), ID = 42 }, v => v.ClassString + ":" + v.ID,
                v => Map.Write(v), (v, k) => Map.Write(v, k), (o, v, k) => Map.WriteAt(o, v, k),
                () => Map.ReadDependancy(), k => Map.ReadDependancy(k), (o, k) => Map.ReadDependancyAt(o, k));
            // A null reference, all 0xFF, is written back with a null class by each form.
            foreach (Action<Dependancy> write in new Action<Dependancy>[] { v => Map.Write(v), v => Map.Write(v, false), v => Map.WriteAt(At, v, false) })
            {
                // Each pass refills the eight bytes with 0xFF before writing, so one pass's result
                // cannot satisfy the next pass's check.
                Map.WriteAt(At, Enumerable.Repeat((byte)0xFF, 8).ToArray(), false);
                Dependancy none = Map.ReadDependancyAt(At, false);
                Map.Position = At;
                write(none);
                Assert.Equal("00-00-00-00-FF-FF-FF-FF", BitConverter.ToString(Map.ReadBytesAt(At, 8, false)));
            }
            // A string id takes 4 bytes in the file, and "walk" must read back by name. The map's
            // string id table holds "walk" as its second entry.
            RoundTrip(4, new StringID("walk"), v => v.ToString(), v => Map.Write(v), (v, k) => Map.Write(v, k), (o, v, k) => Map.WriteAt(o, v, k),
                () => Map.ReadStringID(), k => Map.ReadStringID(k), (o, k) => Map.ReadStringIDAt(o, k));
            // The key compares all 32 chars with the null padding, not just "rifle".
            RoundTrip(32, new String(Length.Short, "rifle".ToCharArray()), v => new string(v.ToCharArray()),
                v => Map.Write(v), (v, k) => Map.Write(v, k), (o, v, k) => Map.WriteAt(o, v, k),
                () => Map.ReadFixedLengthString(Length.Short, false), k => Map.ReadFixedLengthString(Length.Short, false, k),
                (o, k) => Map.ReadFixedLengthStringAt(o, Length.Short, false, k));
            // With false as the third argument the nulls come back as part of the string, as the
            // key "ab\0\0" requires.
            RoundTrip(4, "ab\0\0", v => v, v => Map.Write(v), (v, k) => Map.Write(v, k), (o, v, k) => Map.WriteAt(o, v, k),
                () => Map.ReadString(4, false), k => Map.ReadString(4, false, k), (o, k) => Map.ReadStringAt(o, 4, false, k));
            RoundTrip(4, "bipd", v => v, v => Map.WriteReverseString(v), (v, k) => Map.WriteReverseString(v, k), (o, v, k) => Map.WriteReverseStringAt(o, v, k),
                () => Map.ReadReverseString(4, true), k => Map.ReadReverseString(4, true, k), (o, k) => Map.ReadReverseStringAt(o, 4, true, k));
            // WriteReverseString stores the chars reversed, so the plain read of the same bytes
            // gives "dpib".
            Assert.Equal("dpib", Map.ReadStringAt(At, 4, false, true));

            // Both buffers hold "name", a null and one more char. The Unicode one is 12 bytes and
            // the ASCII one is 6.
            byte[] unicode = Encoding.Unicode.GetBytes("name\0x"), ascii = Encoding.ASCII.GetBytes("name\0x");
            foreach (bool keep in new[] { false, true })
            {
                Map.WriteAt(At, unicode, false);
                Map.Position = At;
                // The Unicode read consumes all 12 bytes it was given but returns only the text
                // before the null.
                Assert.Equal("name", Map.ReadUnicodeString(unicode.Length, keep));
                Assert.Equal(keep ? At : At + unicode.Length, Map.Position);
                Map.Position = 5;
                Assert.Equal("name", Map.ReadUnicodeStringAt(At, unicode.Length, keep));
                Assert.Equal(keep ? 5 : At + unicode.Length, Map.Position);
                Map.WriteAt(At, ascii, false);
                Map.Position = At;
                // The null-terminated read stops after the null, so it advances 5 bytes and leaves
                // the final "x" unread.
                Assert.Equal("name", Map.ReadNullTerminatedString(keep));
                Assert.Equal(keep ? At : At + 5, Map.Position);
                Map.Position = 5;
                Assert.Equal("name", Map.ReadNullTerminatedStringAt(At, keep));
                Assert.Equal(keep ? 5 : At + 5, Map.Position);
            }
            // The forms without a keep argument advance the position, as keep = false does.
            Map.WriteAt(At, unicode, false);
            Map.Position = At;
            Assert.Equal("name", Map.ReadUnicodeString(unicode.Length));
            Assert.Equal(At + unicode.Length, Map.Position);
            Map.WriteAt(At, ascii, false);
            Map.Position = At;
            Assert.Equal("name", Map.ReadNullTerminatedString());
            Assert.Equal(At + 5, Map.Position);
        }

        /// <summary>
        /// The field order gives the byte layout. The 96-byte total bears out these sizes:
        /// reflexive 8, byte 1, short 2, ushort 2, int 4, uint 4, long 8, ulong 8, float 4, short
        /// string 32, bitmask 2, enum 2, reference 8, string id 4, three raw bytes and four chars.
        /// </summary>
        public class Weapon
        {
            public Part[] Parts;
            public byte B;
            public short S;
            public ushort US;
            public int I;
            public uint UI;
            public long L;
            public ulong UL;
            public float F;
            public String Name = new String(Length.Short, new char[0]);
            public Bitmask Flags = new Bitmask(new byte[2]);
            public Enum Kind = new Enum((short)0);
            public Dependancy Model;
            public StringID Label;
            public byte[] Raw = new byte[3];
            public char[] Code = new char[4];

            /// <summary>
            /// A part takes 6 bytes (int and short), since the second part's Value is read at At +
            /// 100 + 6. The private start-offset field takes no bytes.
            /// </summary>
            public class Part
            {
                private int __StartOffset__;
                public int Value;
                public short Other;
            }
        }

        // Job 7: read and write structures
        [Fact]
        public void AStructureWrittenBackReadsBackChangedWithItsElementsInPlace()
        {
            // Turns the first 8 bytes into the Parts reflexive: 2 elements at At + 100, pointed to
            // with the secondary magic.
            Map.WriteAt(At, 2, true);
            Map.WriteAt(At + 4, At + 100 + MapBuilder.SecondaryMagic, true);
            // The first flag false reads pointers with the secondary magic, and true for the last
            // one keeps the position.
            Weapon w = Map.ReadDataBlockAt<Weapon>(At, false, true);
            Assert.Equal(2, w.Parts.Length);

            w.Parts[0].Value = 7; w.Parts[1].Value = 8; w.Parts[1].Other = -9;
            w.B = 1; w.S = -2; w.US = 3; w.I = -4; w.UI = 5; w.L = -6; w.UL = 7; w.F = 0.5f;
            w.Name = new String(Length.Short, "rifle".ToCharArray());
            // Bit 9 is bit 1 of the second byte, so the flags must come back as 0, 2.
            w.Flags.Bits[9] = true;
            w.Kind.Value = 3;
            w.Model = new Dependancy { Class = "ihev".ToCharArray(), ID = 12 };
            w.Label = new StringID("run_fast");
            w.Raw = new byte[] { 9, 8, 7 };
            w.Code = "code".ToCharArray();
            Map.Position = At;
            // The write ends just past the 96 inline bytes. The parts go to their own block at At
            // + 100, not after the structure.
            Map.Write(typeof(Weapon), w, false);
            Assert.Equal(At + 96, Map.Position);

            Map.Position = At;
            Weapon r = Map.ReadDataBlock<Weapon>(false, false);
            Assert.Equal(At + 96, Map.Position);
            Assert.Equal(new[] { 7, 8 }, Array.ConvertAll(r.Parts, p => p.Value));
            Assert.Equal(-9, r.Parts[1].Other);
            Assert.Equal(8, Map.ReadInt32At(At + 100 + 6, true));
            Assert.Equal(new object[] { (byte)1, (short)-2, (ushort)3, -4, 5u, -6L, 7ul, 0.5f }, new object[] { r.B, r.S, r.US, r.I, r.UI, r.L, r.UL, r.F });
            Assert.Equal("rifle", r.Name.ToString());
            Assert.Equal(new byte[] { 0, 2 }, Bitmask.ConvertToByteArray(r.Flags.Bits));
            Assert.Equal(3, r.Kind.Value);
            // The class is set as stored, "ihev", so it reads back as "vehi".
            Assert.Equal("vehi", r.Model.ClassString);
            Assert.Equal(12, r.Model.ID);
            Assert.Equal("run_fast", r.Label.ToString());
            Assert.Equal(new byte[] { 9, 8, 7 }, r.Raw);
            Assert.Equal("code", new string(r.Code));

            // A structure BSP's pointers carry the primary magic.
            Map.Position = At;
            // Writing the same structure with true changes only the magic on the reflexive
            // pointer, from secondary to primary.
            Map.Write(typeof(Weapon), r, true);
            Assert.Equal(At + 100 + MapBuilder.PrimaryMagic, Map.ReadInt32At(At + 4, true));
            Map.Position = 5;
            // Reading with true takes the primary-magic pointer back to the same parts, and the
            // position stays at 5.
            Assert.Equal(new[] { 7, 8 }, Array.ConvertAll(Map.ReadDataBlockAt<Weapon>(At, true, true).Parts, p => p.Value));
            Assert.Equal(5, Map.Position);
        }

        // Job 11: reflexives
        [Fact]
        public void AReflexiveMovesToItsBlockAndGivesItsCount()
        {
            // This is the scenario's reflexive that MapBuilder patched. It has count 1 and a
            // pointer to the record 8 bytes further on, so reading moves to count + 8.
            int count = Builder["scnr"].Offset + 0x210;
            Map.Position = count;
            Assert.Equal(1, Map.ReadReflexive());
            Assert.Equal(count + 8, Map.Position);
            Map.Position = count;
            Assert.Equal(1, Map.ReadReflexive(false));
            Assert.Equal(count + 8, Map.Position);
            Assert.Equal(1, Map.ReadReflexiveAt(count));
            Assert.Equal(count + 8, Map.Position);

            // A reflexive with 3 elements at At + 40 under the primary magic, read with true.
            Map.WriteAt(At, 3, true);
            Map.WriteAt(At + 4, At + 40 + MapBuilder.PrimaryMagic, true);
            Map.Position = At;
            Assert.Equal(3, Map.ReadReflexive(true));
            Assert.Equal(At + 40, Map.Position);
            Assert.Equal(3, Map.ReadReflexiveAt(At, true));
            Assert.Equal(At + 40, Map.Position);
        }

        [Fact]
        public void AReflexiveWithNoCountOrABlockBeforeTheMetaDoesNotMove()
        {
            // For a count of 0 or below, each form returns the count and moves past the count
            // alone, to At + 4, without reading the pointer.
            foreach (int count in new[] { 0, -2 })
            {
                Map.WriteAt(At, count, true);
                Map.Position = At;
                Assert.Equal(count, Map.ReadReflexive());
                Assert.Equal(At + 4, Map.Position);
                Map.Position = At;
                Assert.Equal(count, Map.ReadReflexive(true));
                Assert.Equal(At + 4, Map.Position);
                Assert.Equal(count, Map.ReadReflexiveAt(At));
                Assert.Equal(At + 4, Map.Position);
            }

            // The pointer here is MetaStart with the secondary magic. The plain form returns 0 and
            // stops after the pointer, while ReadReflexiveAt returns 2 and moves to MetaStart.
            Map.WriteAt(At, 2, true);
            Map.WriteAt(At + 4, Builder.MetaStart + MapBuilder.SecondaryMagic, true);
            Map.Position = At;
            Assert.Equal(0, Map.ReadReflexive());
            Assert.Equal(At + 8, Map.Position);
            Assert.Equal(2, Map.ReadReflexiveAt(At));
            Assert.Equal(Builder.MetaStart, Map.Position);
            // The same results are required with the primary magic and the true forms.
            Map.WriteAt(At + 4, Builder.MetaStart + MapBuilder.PrimaryMagic, true);
            Map.Position = At;
            Assert.Equal(0, Map.ReadReflexive(true));
            Assert.Equal(At + 8, Map.Position);
            Assert.Equal(2, Map.ReadReflexiveAt(At, true));
            Assert.Equal(Builder.MetaStart, Map.Position);
        }

        [Fact]
        public void BitmasksAndEnumsOfEachSizeWriteBackTheBytesTheyCameFrom()
        {
            // Eight distinct bytes at At + 64 serve as the source, so any byte written out of
            // place shows up.
            byte[] source = { 0xA5, 0x3C, 0xFF, 0x80, 0x01, 0x7E, 0x00, 0xC3 };
            int from = At + 64;
            Map.WriteAt(from, source, true);
            // A bitmask read from 1, 2 or 4 bytes must write back exactly those bytes and leave
            // the zeroed rest of the 8 untouched.
            foreach (int size in new[] { 1, 2, 4 })
            {
                Bitmask mask = Map.ReadBitmaskAt(from, size, true);
                Assert.Equal(size, mask.ByteCountLength);
                Map.WriteAt(At, new byte[8], true);
                Map.WriteAt(At, mask, true);
                Assert.Equal(source.Take(size), Map.ReadBytesAt(At, size, true));
                Assert.Equal(new byte[8 - size], Map.ReadBytesAt(At + size, 8 - size, true));
            }
            // Enums do the same for 1, 2, 4 and 8 bytes, sign included, since 0xA5 starts the
            // source.
            foreach (int size in new[] { 1, 2, 4, 8 })
            {
                Enum en = Map.ReadEnumAt(from, size, true);
                Assert.Equal(size, en.ByteCountLength);
                Map.WriteAt(At, new byte[8], true);
                Map.WriteAt(At, en, true);
                Assert.Equal(source.Take(size), Map.ReadBytesAt(At, size, true));
                Assert.Equal(new byte[8 - size], Map.ReadBytesAt(At + size, 8 - size, true));
            }
            Map.Position = from;
            // There is no 3-byte enum, so both forms return null and the position does not move.
            Assert.Null(Map.ReadEnum(3));
            Assert.Equal(from, Map.Position);
            Assert.Null(Map.ReadEnumAt(from, 3, true));
        }

        /// <summary>
        /// Writes and reads one value through each of its forms on cleared bytes: the plain forms
        /// leave the position just after the value, each RetainCurrentPosition form where it was.
        /// </summary>
        private void RoundTrip<T>(int size, T value, Func<T, object> key,
            Action<T> write, Action<T, bool> writeKeep, Action<int, T, bool> writeAt,
            Func<T> read, Func<bool, T> readKeep, Func<int, bool, T> readAt)
        {
            foreach (bool keep in new[] { false, true })
            {
                // The bytes are cleared first so a value left by an earlier call cannot pass the
                // check.
                Map.WriteAt(At, new byte[size], true);
                Map.Position = At;
                if (keep) writeKeep(value, true); else write(value);
                Assert.Equal(keep ? At : At + size, Map.Position);
                Map.Position = At;
                Assert.Equal(key(value), key(keep ? readKeep(true) : read()));
                Assert.Equal(keep ? At : At + size, Map.Position);
                Map.Position = At;
                // readKeep(false) must advance in both passes, whichever form wrote the value.
                Assert.Equal(key(value), key(readKeep(false)));
                Assert.Equal(At + size, Map.Position);

                Map.WriteAt(At, new byte[size], true);
                // The position is moved to 5, away from At, to show that the offset forms seek on
                // their own and, with keep, return to 5.
                Map.Position = 5;
                writeAt(At, value, keep);
                Assert.Equal(keep ? 5 : At + size, Map.Position);
                Map.Position = 5;
                Assert.Equal(key(value), key(readAt(At, keep)));
                Assert.Equal(keep ? 5 : At + size, Map.Position);
            }
        }
    }
}
