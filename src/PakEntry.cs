/*
 * Pairs a PAK file record with its stored key and its resolved path.
 */
using GBX.NET.PAK;

namespace GbxCLI;

internal sealed record PakEntry(string StoredPath, string Path, PakFile File)
{
    public bool IsResolved => !PakFileHashes.IsHash(Path);

    public bool IsUnstored => File.Offset == uint.MaxValue && File.UncompressedSize == 0;
}
