/*
 * Builds a small map with MapBuilder, opens it as a MapStream and checks that string IDs resolve
 * by index and by name. It also checks that replacing one leaves the stream position alone and
 * that the new name is still there after the file is reopened.
 */
using System;
using H2.DataTypes;
using Xunit;

namespace H2.Tests
{
    public class StringIDsTests : IDisposable
    {
        private readonly MapBuilder Builder = new MapBuilder();

        public void Dispose() { Builder.Dispose(); }

        // Job 8: string ids
        [Fact]
        public void StringIDsAreFoundByNameAndASetNameReadsBackAfterReopening()
        {
            string path = Builder.Write();
            MapStream map = new MapStream(path, null);

            Assert.Equal("walk", map.StringIDs[1].ToString());
            Assert.Equal(2, map.StringIDs.IndexOf("run_fast"));
            Assert.Equal(1, map.StringIDs.IndexOf(new StringID("walk")));
            // A name that is absent also gives 0, the same index as "default", so a result of 0
            // does not by itself mean the name was not found.
            Assert.Equal(0, map.StringIDs.IndexOf("missing"));
            Assert.Equal(0, map.StringIDs.IndexOf(new StringID("missing")));

            map.Position = 77;
            map.StringIDs[2] = new StringID("run");
            Assert.Equal(77, map.Position);
            Assert.Equal(2, map.StringIDs.IndexOf("run"));
            map.Close();

            map = new MapStream(path, null);
            Assert.Equal(new[] { "default", "walk", "run" }, map.StringIDs.ToStringArray());
            map.Close();
        }
    }
}
