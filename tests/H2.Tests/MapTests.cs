using System;
using System.Collections.Generic;
using System.IO;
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

            MapStream map = new MapStream(path, s => status.Add(s));

            Assert.Equal(path, map.FilePath);
            Assert.Equal("testmap", map.Header.InternalName);
            Assert.Equal(0x800, map.Header.StringIDs128Offset);
            Assert.Equal(3, map.Header.StringIDCount);
            Assert.Equal(5, map.Header.FileTableCount);
            Assert.Equal(Builder.IndexOffset - Builder.FileTableOffset, map.Header.FileTableSize);
            Assert.Equal(new[] { "default", "walk", "run_fast" }, map.StringIDs.ToStringArray());
            for (int i = 0; i < Builder.Tags.Count; i++)
                Assert.Equal(Builder.Tags[i].Path, map.Tags.GetTagPath(i, Sections.Tags.SearchType.Index));

            string[] steps = { "Loading Header...", "Loading StringIDs...", "Loading Index...", "Loading File Table...", "Loading Sbsp...", "Ready." };
            Assert.Equal(steps.Length, status.Count);
            for (int i = 0; i < steps.Length; i++)
                Assert.Matches(@"^\d{1,2}:\d{1,2}:\d{1,2} - " + System.Text.RegularExpressions.Regex.Escape(steps[i]) + "$", status[i]);

            map.StatusChanged += s => events.Add(s);
            map.Close();
            Assert.EndsWith(" - Map Closed", events[0]);
        }
    }
}
