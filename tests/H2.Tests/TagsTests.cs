using System;
using H2.Sections;
using Xunit;

namespace H2.Tests
{
    public class TagsTests : IDisposable
    {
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
                TagStructures.scnr.StructureBSP bsp = Assert.Single(s.StructureBSPs);
                Assert.Equal(Builder.BspOffset, bsp.MetaOffset);
                Assert.Equal(Builder.BspSize, bsp.MetaSize);
                Assert.Equal("sbsp", bsp.Sbsp.ClassString);
                Assert.Equal(Builder["sbsp"].ID, bsp.Sbsp.ID);
                Assert.Equal(Builder["ltmp"].ID, bsp.LightMap.ID);
            }
            Assert.Null(map.Tags.LoadTag("bipd", Builder["bipd"].Path));
            Assert.Null(map.Tags.LoadTag(3, Tags.SearchType.Index));
            Assert.Null(map.Tags.LoadTag(Builder["bipd"].ID, Tags.SearchType.ID));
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
            map.MoveToTag(1, Tags.SearchType.Index);
            Assert.Equal(Builder.BspOffset, map.Position);

            int scnr = Builder["scnr"].Offset;
            Assert.Equal(1, map.Sbsp.BSPCount);
            Assert.Equal(scnr + 0x218, map.Sbsp.BSPTransReflx);
            map.Sbsp.BSPCount = 2;
            map.Sbsp.BSPTransReflx = scnr + 0x100;
            Assert.Equal(2, map.ReadInt32At(scnr + 0x210, true));
            Assert.Equal(scnr + 0x100 + MapBuilder.SecondaryMagic, map.ReadInt32At(scnr + 0x214, true));
            Assert.Equal(2, map.Sbsp.BSPCount);
            Assert.Equal(scnr + 0x100, map.Sbsp.BSPTransReflx);
            map.Close();
        }
    }
}
