// A plain stand-in for the game's tag layouts: the full set would outgrow every caller, so this holds
// only the layout the library itself reads, the scenario's structure BSP records. Tags.CreateCache
// maps each nested class, named after its tag class, to that class.
using System;
using H2.DataTypes;

namespace H2
{
    public class TagStructures
    {
        /// <summary>
        /// The scenario: 0x210 bytes, then the reflexive of its structure BSP records
        /// </summary>
        public class scnr
        {
            public byte[] Unknown = new byte[0x210];
            public StructureBSP[] StructureBSPs;

            /// <summary>
            /// A 68-byte structure BSP record
            /// </summary>
            public class StructureBSP
            {
                private int __StartOffset__;
                public int MetaOffset;
                public int MetaSize;
                public int Address;
                public int Unknown;
                public Dependancy Sbsp;
                public Dependancy LightMap;
                public byte[] Unknown2 = new byte[36];
            }
        }
    }
}
