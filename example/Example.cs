/*
 * Opens the map named by the only argument, printing each status message, then lists the internal
 * name, every string id, every tag with its ID, path, offset and size, and the scenario's
 * structure BSP records. It resigns and closes the map and returns 0, or prints usage and returns
 * 1 for any other argument count.
 */
using System;
using H2;
using H2.Sections;

/// <summary>
/// Opens a map, prints what it holds, then resigns and closes it.
/// </summary>
public static class Example
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: mono Example.exe MAPFILE");
            return 1;
        }

        MapStream map = new MapStream(args[0], status => Console.WriteLine(status));

        Console.WriteLine("Internal name: " + map.Header.InternalName);
        string[] stringIDs = map.StringIDs.ToStringArray();
        for (int i = 0; i < stringIDs.Length; i++)
            Console.WriteLine("String id " + i + ": " + stringIDs[i]);

        for (int i = 0; i < map.Tags.Count; i++)
        {
            TagInfo tag = map.Tags[i, Tags.SearchType.Index];
            Console.WriteLine("Tag " + i + ": ID 0x" + tag.ID.ToString("X8") + ", " + map.Tags.GetTagPath(i, Tags.SearchType.Index)
                + ", offset " + tag.Offset + ", size " + tag.Size);
        }

        // The scenario is found by the ID the index holds, so this lookup must search by ID, not
        // by index.
        TagStructures.scnr scenario = (TagStructures.scnr)map.Tags.LoadTag(map.Index.ScnrID, Tags.SearchType.ID);
        foreach (TagStructures.scnr.StructureBSP bsp in scenario.StructureBSPs)
            Console.WriteLine("Structure BSP: offset " + bsp.MetaOffset + ", size " + bsp.MetaSize
                + ", sbsp ID 0x" + bsp.Sbsp.ID.ToString("X8") + ", lightmap ID 0x" + bsp.LightMap.ID.ToString("X8"));

        map.Resign();
        map.Close();
        return 0;
    }
}
