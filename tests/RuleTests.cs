/*
 * Calls Cli.CleanPath, PathPattern.Matches, the ZipArchive Find lookup and GbxPropertyComparer
 * directly, with small inputs built by TestFiles.
 */
using System.IO.Compression;
using GBX.NET;
using static GbxCLI.Tests.TestFiles;

namespace GbxCLI.Tests;

/// <summary>The rules the jobs rest on: dropped paths, path patterns, ZIP lookups and the comparer.</summary>
public class RuleTests
{
    /// <summary>
    /// Both quoting forms come off together with the spaces around them. A double quote closed by a
    /// single quote is left as typed.
    /// </summary>
    [Theory]
    [InlineData("& '/a b/x.Gbx'", "/a b/x.Gbx")]
    [InlineData("  \"/a b/x.Gbx\" ", "/a b/x.Gbx")]
    [InlineData("\"abc'", "\"abc'")]
    public void CleanPathTakesOffWhatATerminalAddsToADroppedPath(string line, string expected) =>
        Assert.Equal(expected, Cli.CleanPath(line));

    [Theory]
    [InlineData("Media/*", "Data/Media/Texture/a.dds", true)]
    [InlineData("*.Gbx", @"Maps\A.Map.Gbx", true)]
    [InlineData("dia/*", "Media/a.dds", false)]
    [InlineData("Maps/?.Gbx", "Maps/A/B.Gbx", false)]
    public void PatternsMatchAWholePathOrItsEndAtAFolder(string pattern, string path, bool expected) =>
        Assert.Equal(expected, PathPattern.Matches(pattern, path));

    /// <summary>
    /// A.Map.Gbx ends two entries, under Maps and Old, so that lookup is ambiguous. With
    /// requireInnerPath, a pattern naming only entries gives null.
    /// </summary>
    [Fact]
    public void ZipFindSplitsTheEntryFromItsInnerPathAndRefusesAnAmbiguousOne()
    {
        using var zip = new ZipArchive(new MemoryStream(Zip(("Maps/A.Map.Gbx", [1]), ("Old/A.Map.Gbx", [2]), ("Maps/B.Map.Gbx", [3]))));

        var (entry, inner) = zip.Find("Maps/B.Map.Gbx/Chunks")!.Value;
        Assert.Equal(("Maps/B.Map.Gbx", "Chunks"), (entry.FullName, inner));
        Assert.Null(zip.Find("Maps/*.Gbx", requireInnerPath: true));
        Assert.Throws<InvalidDataException>(() => zip.Find("A.Map.Gbx"));
    }

    [Fact]
    public async Task ComparerFindsAChangedValueAndChangedChunkData()
    {
        var changed = Map("Other");
        // The last byte of the raw chunk "xyz", just before the four-byte end marker.
        changed[^5] = (byte)'q';

        // The two differences are the map name and the one changed byte in the raw chunk.
        var differences = GbxPropertyComparer.FindDifferences(await ParseAsync(Map("Old")), await ParseAsync(changed));

        Assert.Equal(2, differences.Count);
        Assert.Contains(differences, difference => difference.Path.EndsWith("MapName") && difference.Right.Contains("Other"));
        Assert.Empty(GbxPropertyComparer.FindDifferences(await ParseAsync(Map("Old")), await ParseAsync(Map("Old"))));
    }

    private static Task<Gbx> ParseAsync(byte[] data) => Gbx.ParseAsync(new MemoryStream(data));
}
