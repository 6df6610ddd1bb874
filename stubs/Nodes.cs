/*
 * Stand-in for the Gbx library's node classes and chunks; the byte layout is at the top of Gbx.cs.
 * A node keeps its body chunks in Chunks; a known chunk reads into and writes from its node's
 * members, any other chunk keeps its bytes. Not the real library.
 */
using GBX.NET.Attributes;
using GBX.NET.Serialization.Chunking;

namespace GBX.NET.Serialization.Chunking
{
    public interface IChunk
    {
        uint Id { get; }
        void Read(Engines.MwFoundations.CMwNod node, BinaryReader reader);
        void Write(Engines.MwFoundations.CMwNod node, BinaryWriter writer);
    }

    /// <summary>A chunk that is not known, kept as its bytes.</summary>
    public sealed class UnknownChunk(uint id) : IChunk
    {
        public uint Id { get; } = id;
        public byte[] Data { get; set; } = [];

        public void Read(Engines.MwFoundations.CMwNod node, BinaryReader reader) =>
            Data = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));

        public void Write(Engines.MwFoundations.CMwNod node, BinaryWriter writer) => writer.Write(Data);
    }
}

namespace GBX.NET.Attributes
{
    /// <summary>Marks text that may hold $-formatting codes.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class SupportsFormattingAttribute : Attribute;
}

namespace GBX.NET.Engines.MwFoundations
{
    public class CMwNod
    {
        public const uint Id = 0x01001000;

        public List<IChunk> Chunks { get; } = [];

        /// <summary>The known chunk for an id, or null to keep the chunk as bytes.</summary>
        public virtual IChunk? CreateChunk(uint id) => null;
    }
}

namespace GBX.NET.Engines.Game
{
    using GBX.NET.Engines.MwFoundations;

    /// <summary>A map.</summary>
    public class CGameCtnChallenge : CMwNod
    {
        public new const uint Id = 0x03043000;

        [SupportsFormatting]
        public string? MapName { get; set; }
        public string? Author { get; set; }

        public override IChunk? CreateChunk(uint id) => id == Chunk03043002.ChunkId ? new Chunk03043002() : null;

        /// <summary>Map name and author: u32 version, string map name, string author.</summary>
        public sealed class Chunk03043002 : IChunk, IVersionable
        {
            public const uint ChunkId = 0x03043002;

            public uint Id => ChunkId;
            public int Version { get; set; }

            public void Read(CMwNod node, BinaryReader reader)
            {
                var map = (CGameCtnChallenge)node;
                Version = reader.ReadInt32();
                map.MapName = Gbx.ReadString(reader);
                map.Author = Gbx.ReadString(reader);
            }

            public void Write(CMwNod node, BinaryWriter writer)
            {
                var map = (CGameCtnChallenge)node;
                writer.Write(Version);
                Gbx.WriteString(writer, map.MapName ?? "");
                Gbx.WriteString(writer, map.Author ?? "");
            }
        }
    }
}
