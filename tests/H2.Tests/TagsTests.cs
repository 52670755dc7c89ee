/*
 * Each test writes a fresh map with MapBuilder, opens it as a MapStream and works the tag index.
 * The tests cover lookups by class and path, by index and by ID, loading the scenario as a
 * structure, reading and writing the BSP fields, renaming paths and replacing tag records. Tests
 * that write close the stream and open the file again, so their checks read what reached the disk.
 * Several set Position to 77 before an edit to show that the edit puts the stream position back.
 */
using System;
using H2.Sections;
using Xunit;

namespace H2.Tests
{
    public class TagsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so every test
        /// starts from a new builder and no added tags leak between tests.
        /// </summary>
        private readonly MapBuilder Builder = new MapBuilder();

        public void Dispose() { Builder.Dispose(); }

        // Job 6: load a tag as a structure
        [Fact]
        public void LoadTagGivesTheScenarioStructureAndNullForAClassWithNoLayout()
        {
            MapStream map = new MapStream(Builder.Write(), null);
            MapBuilder.Tag scnr = Builder["scnr"];

            TagStructures.scnr byPath = (TagStructures.scnr)map.Tags.LoadTag("scnr", scnr.Path);
            TagStructures.scnr byIndex = (TagStructures.scnr)map.Tags.LoadTag(0, Tags.SearchType.Index);
            TagStructures.scnr byID = (TagStructures.scnr)map.Tags.LoadTag(scnr.ID, Tags.SearchType.ID);

            foreach (TagStructures.scnr s in new[] { byPath, byIndex, byID })
            {
                // The scenario must hold exactly one BSP record, and the path, index and ID
                // lookups must all give the same contents.
                TagStructures.scnr.StructureBSP bsp = Assert.Single(s.StructureBSPs);
                Assert.Equal(Builder.BspOffset, bsp.MetaOffset);
                Assert.Equal(Builder.BspSize, bsp.MetaSize);
                Assert.Equal("sbsp", bsp.Sbsp.ClassString);
                Assert.Equal(Builder["sbsp"].ID, bsp.Sbsp.ID);
                Assert.Equal(Builder["ltmp"].ID, bsp.LightMap.ID);
            }
            // bipd has a tag but no structure layout, so every lookup route for it returns null;
            // index 3 is that same bipd tag.
            Assert.Null(map.Tags.LoadTag("bipd", Builder["bipd"].Path));
            Assert.Null(map.Tags.LoadTag(3, Tags.SearchType.Index));
            Assert.Null(map.Tags.LoadTag(Builder["bipd"].ID, Tags.SearchType.ID));
            // An ID that matches no tag gives null instead of throwing.
            Assert.Null(map.Tags.LoadTag(0x7FFF, Tags.SearchType.ID));
            map.Close();
        }

        // Job 9: BSPs
        [Fact]
        public void TheBspRecordsPlaceTheSbspAndLightmapTags()
        {
            MapStream map = new MapStream(Builder.Write(), null);

            TagInfo sbsp = map.Tags["sbsp", Builder["sbsp"].Path];
            TagInfo ltmp = map.Tags[Builder["ltmp"].ID, Tags.SearchType.ID];
            Assert.Equal(Builder.BspOffset, sbsp.Offset);
            Assert.Equal(Builder.BspSize, sbsp.Size);
            Assert.Equal(Builder.LightMapOffset, ltmp.Offset);
            Assert.Equal(Builder.LightMap.Length, ltmp.Size);
            map.MoveToTag("ltmp", Builder["ltmp"].Path);
            Assert.Equal(Builder.LightMap, map.ReadBytes(ltmp.Size));
            // Index 1 is the sbsp tag, so moving there lands on the BSP offset.
            map.MoveToTag(1, Tags.SearchType.Index);
            Assert.Equal(Builder.BspOffset, map.Position);

            int scnr = Builder["scnr"].Offset;
            Assert.Equal(1, map.Sbsp.BSPCount);
            Assert.Equal(scnr + 0x218, map.Sbsp.BSPTransReflx);
            // BSPTransReflx is stored in the scenario with SecondaryMagic added and the getter
            // removes it. Writing scnr + 0x100 puts scnr + 0x100 + SecondaryMagic on disk and
            // still reads back as scnr + 0x100, while the count is written as a plain value.
            map.Sbsp.BSPCount = 2;
            map.Sbsp.BSPTransReflx = scnr + 0x100;
            Assert.Equal(2, map.ReadInt32At(scnr + 0x210, true));
            Assert.Equal(scnr + 0x100 + MapBuilder.SecondaryMagic, map.ReadInt32At(scnr + 0x214, true));
            Assert.Equal(2, map.Sbsp.BSPCount);
            Assert.Equal(scnr + 0x100, map.Sbsp.BSPTransReflx);
            map.Close();
        }

        // Job 3: find tags
        [Fact]
        public void TagsAreFoundByClassAndPathByIndexAndByID()
        {
            Builder.Tags.Add(new MapBuilder.Tag { Class = "bipd", Path = "objects/characters/elite/elite", Meta = new byte[8] });
            MapStream map = new MapStream(Builder.Write(), null);
            MapBuilder.Tag bipd = Builder["bipd"], elite = Builder.Tags[5];

            // Five built-in tags plus the added elite biped give 6, and the added one lands at
            // index 5.
            Assert.Equal(6, map.Tags.Count);
            Assert.Equal(bipd.ID, map.Tags["bipd", bipd.Path].ID);
            Assert.Equal(bipd.Offset, map.Tags["bipd", bipd.Path].Offset);
            Assert.Equal(bipd.Meta.Length, map.Tags["bipd", bipd.Path].Size);
            Assert.Null(map.Tags["weap", bipd.Path]);
            // Index and ID lookups hand back the same TagInfo object, not separate copies.
            Assert.Same(map.Tags[3, Tags.SearchType.Index], map.Tags[bipd.ID, Tags.SearchType.ID]);
            Assert.Null(map.Tags[0x7FFF, Tags.SearchType.ID]);
            Assert.Equal(elite.Path, map.Tags.GetTagPath(elite.ID, Tags.SearchType.ID));
            // GetTagPath returns an empty string, not null, for an ID no tag has.
            Assert.Equal("", map.Tags.GetTagPath(0x7FFF, Tags.SearchType.ID));
            // Class queries return matches in index order: the bipd at index 3, then elite at
            // index 5.
            Assert.Equal(new[] { bipd.ID, elite.ID }, Array.ConvertAll(map.Tags.GetTagInfoArrayOfClass("bipd"), t => t.ID));
            Assert.Equal(new[] { bipd.Path, elite.Path }, map.Tags.GetStringArrayOfClass("bipd"));
            Assert.Empty(map.Tags.GetStringArrayOfClass("vehi"));
            Assert.True(map.Tags.Contains(elite.Path, "bipd"));
            Assert.False(map.Tags.Contains(elite.Path, "weap"));

            map.MoveToTag("bipd", elite.Path);
            Assert.Equal(elite.Offset, map.Position);
            map.MoveToTag(Builder["weap"].ID, Tags.SearchType.ID);
            Assert.Equal(Builder["weap"].Offset, map.Position);
            map.Close();
        }

        // Job 4: rename a tag
        [Fact]
        public void RenamedPathsKeepTheirLengthAndTheOtherTagsKeepTheirs()
        {
            string path = Builder.Write();
            MapStream map = new MapStream(path, null);
            // Renames write over the old path's bytes in place. A shorter name is padded with
            // spaces to the old length, and a longer one is cut to that length.
            map.Tags.RenameTag(3, Tags.SearchType.Index, "objects/mc");
            map.Tags.RenameTag(Builder["sbsp"].ID, Tags.SearchType.ID, "scenarios/solo/other/other_bsp_that_is_longer");
            map.Position = 77;
            map.Tags.RenameTag(4, Tags.SearchType.Index, "objects/weapons/rifle/rifle");
            Assert.Equal(77, map.Position);
            map.Close();

            map = new MapStream(path, null);
            Assert.Equal("objects/mc".PadRight(Builder.Tags[3].Path.Length), map.Tags.GetTagPath(3, Tags.SearchType.Index));
            // The old sbsp path was 28 characters, so only the first 28 characters of the longer
            // name survive.
            Assert.Equal("scenarios/solo/other/other_b", map.Tags.GetTagPath(1, Tags.SearchType.Index));
            // Renames must not shift or overwrite the paths of the neighbouring records.
            foreach (int i in new[] { 0, 2, 4 })
                Assert.Equal(Builder.Tags[i].Path, map.Tags.GetTagPath(i, Tags.SearchType.Index));
            map.Close();
        }

        // Job 5: replace a tag's info
        [Fact]
        public void AReplacedTagInfoIsWrittenIntoThatTagsRecord()
        {
            string path = Builder.Write();
            MapStream map = new MapStream(path, null);
            TagInfo bipd = new TagInfo { ID = 0x1234, Size = 40 };
            // The two new records swap offsets, bipd taking weap's offset and weap taking bipd's
            // plus 8, so the rewritten values differ from the originals.
            bipd.ChangeOffset(Builder["weap"].Offset, MapBuilder.SecondaryMagic);
            TagInfo weap = new TagInfo { ID = 0x5678, Size = 24 };
            weap.ChangeOffset(Builder["bipd"].Offset + 8, MapBuilder.SecondaryMagic);
            map.Position = 77;
            // Assigning by index or by ID replaces the entry and writes it to the file. weap sits
            // at index 4, so the index-4 lookup afterwards returns the very object that was set by
            // ID.
            map.Tags[3, Tags.SearchType.Index] = bipd;
            map.Tags[Builder["weap"].ID, Tags.SearchType.ID] = weap;
            Assert.Equal(77, map.Position);
            Assert.Same(weap, map.Tags[4, Tags.SearchType.Index]);
            map.Close();

            map = new MapStream(path, null);
            foreach (TagInfo expected in new[] { bipd, weap })
            {
                // The new IDs are written as well, which is why the records can be found by them
                // after reopening.
                TagInfo read = map.Tags[expected.ID, Tags.SearchType.ID];
                Assert.Equal(expected.Offset, read.Offset);
                Assert.Equal(expected.Size, read.Size);
            }
            // Records are 16 bytes apart, so this reads the class of record 3. It still says bipd
            // because the replacement set only ID, size and offset.
            Assert.Equal("bipd", map.ReadReverseStringAt(Builder.TagInfoOffset + 3 * 16, 4, false, true));
            // Record 2, next to the replaced ones, keeps its ID.
            Assert.Equal(Builder.Tags[2].ID, map.Tags[2, Tags.SearchType.Index].ID);
            map.Close();
        }
    }
}
