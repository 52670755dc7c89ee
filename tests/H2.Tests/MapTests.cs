/*
 * Tests for a whole map: opening it and its status reports, reading and setting index values,
 * resigning, and flushing, closing and reopening. Each test writes a fresh map through its own
 * MapBuilder and opens it with MapStream. Dispose removes the builder's folder afterwards. The
 * resign test also drives the message box that Resign shows, through a Windows Forms timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace H2.Tests
{
    public class MapTests : IDisposable
    {
        private readonly MapBuilder Builder = new MapBuilder();

        public void Dispose() { Builder.Dispose(); }

        // Job 1: open a map
        [Fact]
        public void OpeningAMapLoadsEverySectionAndReportsEachStep()
        {
            string path = Builder.Write();
            List<string> status = new List<string>(), events = new List<string>();

            // The callback given to the constructor receives the status messages sent while the
            // map opens.
            MapStream map = new MapStream(path, s => status.Add(s));

            Assert.Equal(path, map.FilePath);
            Assert.Equal("testmap", map.Header.InternalName);
            Assert.Equal(0x800, map.Header.StringIDs128Offset);
            Assert.Equal(3, map.Header.StringIDCount);
            Assert.Equal(5, map.Header.FileTableCount);
            // The builder's index follows the file table directly, so this difference is the
            // table's byte length.
            Assert.Equal(Builder.IndexOffset - Builder.FileTableOffset, map.Header.FileTableSize);
            Assert.Equal(new[] { "default", "walk", "run_fast" }, map.StringIDs.ToStringArray());
            for (int i = 0; i < Builder.Tags.Count; i++)
                Assert.Equal(Builder.Tags[i].Path, map.Tags.GetTagPath(i, Sections.Tags.SearchType.Index));

            // Every message is a time of day as h:m:s, then " - ", then the step. The steps must
            // come in this order, exactly six of them.
            string[] steps = { "Loading Header...", "Loading StringIDs...", "Loading Index...", "Loading File Table...", "Loading Sbsp...", "Ready." };
            Assert.Equal(steps.Length, status.Count);
            for (int i = 0; i < steps.Length; i++)
                Assert.Matches(@"^\d{1,2}:\d{1,2}:\d{1,2} - " + System.Text.RegularExpressions.Regex.Escape(steps[i]) + "$", status[i]);

            // After construction, messages come through the StatusChanged event instead, and Close
            // sends "Map Closed".
            map.StatusChanged += s => events.Add(s);
            map.Close();
            Assert.EndsWith(" - Map Closed", events[0]);
        }

        // Job 2: index values
        [Fact]
        public void IndexValuesComeFromTheIndexAndTheSettersWriteTheFile()
        {
            string path = Builder.Write();
            // A null status callback is accepted.
            MapStream map = new MapStream(path, null);

            Assert.Equal(MapBuilder.PrimaryMagic, map.Index.PrimaryMagic);
            Assert.Equal(Builder.TagInfoOffset, map.Index.TagInfoIndexOffset);
            Assert.Equal(Builder["scnr"].ID, map.Index.ScnrID);
            Assert.Equal(MapBuilder.FirstID, map.Index.FirstID);
            Assert.Equal(5, map.Index.TagCount);
            Assert.Equal("sgat", map.Index.Tags);
            Assert.Equal(MapBuilder.SecondaryMagic, map.Index.SecondaryMagic);

            // Each setter writes straight to the file. The values appear in the bytes once the map
            // is closed.
            map.Index.ScnrID = 11;
            map.Index.FirstID = 12;
            map.Index.TagCount = 13;
            map.Index.Tags = "tags";
            map.Index.PrimaryMagicConstant = 14;
            map.Index.TagInfoIndexPointer = 15;
            map.Index.SecondaryMagicConstant = 16;
            // SecondaryMagic follows the constant at once: it is the new constant less the meta
            // start, here 16 - MetaStart. The constant is the first tag info record's meta
            // pointer, and the scenario's meta starts at MetaStart.
            Assert.Equal(16 - Builder.MetaStart, map.Index.SecondaryMagic);
            map.Close();

            byte[] file = File.ReadAllBytes(path);
            int index = Builder.IndexOffset;
            // The fields sit at these offsets from the index start: 0, 8, 12, 16, 24 and 28. The
            // secondary magic constant is at 8 in the first tag info record.
            Assert.Equal(14, BitConverter.ToInt32(file, index));
            Assert.Equal(15, BitConverter.ToInt32(file, index + 8));
            Assert.Equal(11, BitConverter.ToInt32(file, index + 12));
            Assert.Equal(12, BitConverter.ToInt32(file, index + 16));
            Assert.Equal(13, BitConverter.ToInt32(file, index + 24));
            Assert.Equal("tags", System.Text.Encoding.ASCII.GetString(file, index + 28, 4));
            Assert.Equal(16, BitConverter.ToInt32(file, Builder.TagInfoOffset + 8));
        }

        // Job 12: resign
        [Fact]
        public void ResignWritesTheXorOfTheWholeWordsAfterTheHeader()
        {
            // Three trailing bytes make the file length not a multiple of 4. The expected sum
            // leaves them out because the loop takes only whole words after 0x800.
            Builder.Trailing = 3;
            string path = Builder.Write();
            byte[] file = File.ReadAllBytes(path);
            int expected = 0;
            for (int i = 0x800; i + 4 <= file.Length; i += 4)
                expected ^= BitConverter.ToInt32(file, i);
            MapStream map = new MapStream(path, null);
            // An arbitrary position, used to show that Resign puts the position back.
            map.Position = 123;

            // The box runs its own message loop, where this timer's Tick closes it; Mono's box keeps
            // its message in msgbox_text.
            string caption = null, message = null;
            // Resign blocks in the message box until it is closed. Each Tick takes the first open
            // form's caption and its private message field, then closes it so Resign can return.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                {
                    caption = f.Text;
                    message = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                    f.Close();
                    break;
                }
            };
            timer.Start();
            map.Resign();
            timer.Stop();

            Assert.Equal("Resigned", caption);
            Assert.Equal("testmap's New Signature Is " + expected, message);
            Assert.Equal(123, map.Position);
            // Resign updates the in-memory header to the same checksum it writes.
            Assert.Equal(expected, map.Header.Checksum);
            map.Close();
            // After Close the checksum is at 0x2D0 in the file.
            Assert.Equal(expected, BitConverter.ToInt32(File.ReadAllBytes(path), 0x2D0));
        }

        // Job 13: flush, close and reopen
        [Fact]
        public void FlushedChangesReachTheFileAndAClosedMapOpensAgain()
        {
            string path = Builder.Write();
            List<string> status = new List<string>();
            MapStream map = new MapStream(path, null);
            // Drops the time prefix so the messages can be compared as plain text.
            map.StatusChanged += s => status.Add(s.Substring(s.IndexOf(" - ") + 3));
            int at = Builder["bipd"].Offset;

            // Writes at the bipd tag's meta offset; true keeps the current position.
            map.WriteAt(at, 0x5EED, true);
            map.Flush();
            // The map still holds the file open, so the check opens it with ReadWrite sharing. The
            // value must already be there after Flush.
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                f.Position = at;
                Assert.Equal(0x5EED, new BinaryReader(f).ReadInt32());
            }
            map.Close();
            // A closed map's stream is disposed, so any read throws.
            Assert.Throws<ObjectDisposedException>(() => map.ReadInt32At(at, true));

            // ReOpen starts again at position 0, and the flushed value is still read back.
            map.ReOpen();
            Assert.Equal(0L, map.Position);
            Assert.Equal(0x5EED, map.ReadInt32At(at, true));
            map.Close();
            // Flush reports "Saving Changes..." and ReOpen reports "Opening Map...". Close reports
            // "Map Closed" each time.
            Assert.Equal(new[] { "Saving Changes...", "Map Closed", "Opening Map...", "Map Closed" }, status);
        }
    }
}
