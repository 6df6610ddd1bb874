/*
 * Runs the program in process through TestFiles.RunAsync, one job per test, and checks its exit
 * code, output, error text and the files it leaves in a temporary folder. Most tests write a small
 * map with Map, run a job on it, then run eval on the result to read the map name back from a
 * fresh parse.
 */
using System.Security.Cryptography;
using System.Text;
using static GbxCLI.Tests.TestFiles;

namespace GbxCLI.Tests;

/// <summary>One run per job, through Cli as the program starts it.</summary>
public class JobTests
{
    [Fact]
    public async Task HelpAndVersionPrint()
    {
        Assert.Contains("pack extract <archive>", (await RunAsync("-h")).Output);
        Assert.StartsWith("gbx ", (await RunAsync("-v")).Output);
    }

    /// <summary>
    /// A bare path is inspected. 0x03043003 is the header chunk Map writes, listed as an
    /// UnknownChunk, while MapName comes from body chunk 0x03043002.
    /// </summary>
    [Fact]
    public async Task InspectPrintsTheSectionedSummary()
    {
        using var files = new TestFiles();
        var (code, output, _) = await RunAsync(files.Write("x.Map.Gbx", Map("Old")));

        Assert.Equal(0, code);
        Assert.Contains("Class ID: 0x03043000", output);
        Assert.Contains("Body compression: Uncompressed", output);
        Assert.Contains("0x03043003 (UnknownChunk)", output);
        Assert.Contains("MapName: Old", output);
    }

    /// <summary>
    /// Each expression prints on its own line, in argument order. "me" is Map's default author, and
    /// a null result prints as (null).
    /// </summary>
    [Fact]
    public async Task EvalPrintsEachResult()
    {
        using var files = new TestFiles();
        var (_, output, _) = await RunAsync("eval", files.Write("x.Map.Gbx", Map("Old")), "Node.MapName", "Node.Author", "1+1", "null");

        Assert.Equal("Old\nme\n2\n(null)\n", output);
    }

    /// <summary>
    /// -w rewrites the file and keeps the original beside it with a .bak suffix, which the last
    /// line reads back.
    /// </summary>
    [Fact]
    public async Task EvalWriteListsTheChangeAndKeepsABackup()
    {
        using var files = new TestFiles();
        var path = files.Write("x.Map.Gbx", Map("Old"));

        var (_, output, _) = await RunAsync("eval", path, "-w", "Node.MapName = \"New\"");

        Assert.Contains("Node.MapName: Old -> New", output);
        Assert.Equal("New\n", (await RunAsync("eval", path, "Node.MapName")).Output);
        Assert.Equal("Old\n", (await RunAsync("eval", path + ".bak", "Node.MapName")).Output);
    }

    /// <summary>
    /// -n evaluates the assignment but must leave every byte as Map wrote it.
    /// </summary>
    [Fact]
    public async Task EvalDryRunWritesNothing()
    {
        using var files = new TestFiles();
        var path = files.Write("x.Map.Gbx", Map("Old"));

        await RunAsync("eval", path, "-n", "Node.MapName = \"New\"");

        Assert.Equal(Map("Old"), File.ReadAllBytes(path));
    }

    /// <summary>
    /// The trailing slash marks -o as a folder. Both maps change, and each keeps its relative name
    /// under that folder.
    /// </summary>
    [Fact]
    public async Task EvalOnAFolderWritesEachChangedFileToTheOutputFolder()
    {
        using var files = new TestFiles();
        files.Write("in/a.Map.Gbx", Map("A"));
        files.Write("in/b.Map.Gbx", Map("B"));

        var (code, output, _) = await RunAsync("eval", files["in"], "-o", files["out"] + "/", "Node.MapName = \"Batch\"");

        Assert.Equal(0, code);
        Assert.Contains("Changed 2 Gbx files", output);
        Assert.Equal("Batch\n", (await RunAsync("eval", files["out/b.Map.Gbx"], "Node.MapName")).Output);
    }

    /// <summary>
    /// A variable declared on the first line is still in scope on later lines, so the prompt keeps
    /// state between lines; save then writes to a new path before q.
    /// </summary>
    [Fact]
    public async Task EvalPromptKeepsStateAndSaves()
    {
        using var files = new TestFiles();
        var path = files.Write("x.Map.Gbx", Map("Old"));

        var (_, output, _) = await RunAsync($"var name = Node.MapName + \"!\";\nname\nNode.MapName = name;\nsave {files["y.Map.Gbx"]}\nq\n", true, "eval", "-i", path);

        Assert.Contains("Old!", output);
        Assert.Equal("Old!\n", (await RunAsync("eval", files["y.Map.Gbx"], "Node.MapName")).Output);
    }

    /// <summary>
    /// Args holds the arguments after the script path, in order. The script renames the folder's
    /// one map and saves it to the second argument.
    /// </summary>
    [Fact]
    public async Task ScriptGetsItsArgumentsAndSaves()
    {
        using var files = new TestFiles();
        files.Write("in/a.Map.Gbx", Map("A"));
        var script = files.Write("s.csx", Encoding.UTF8.GetBytes("""
            Print(string.Join(",", Args));
            var path = GetGbxFiles(Args[0]).Single();
            var gbx = await GBX.NET.Gbx.ParseAsync(File.OpenRead(path));
            ((GBX.NET.Engines.Game.CGameCtnChallenge)gbx.Node!).MapName = "Scripted";
            await SaveAsync(gbx, Args[1]);
            """));

        var (code, output, _) = await RunAsync("script", script, files["in"], files["out.Map.Gbx"]);

        Assert.Equal(0, code);
        Assert.StartsWith($"{files["in"]},{files["out.Map.Gbx"]}\n", output);
        Assert.Equal("Scripted\n", (await RunAsync("eval", files["out.Map.Gbx"], "Node.MapName")).Output);
    }

    /// <summary>
    /// The folder holds one good map, one whose body is cut to six bytes, and a text file. The text
    /// file counts as skipped rather than failed, and --strict turns the one failure into exit code
    /// 1.
    /// </summary>
    [Fact]
    public async Task VerifyCountsAFolderAndFailsWhenStrict()
    {
        using var files = new TestFiles();
        files.Write("a.Map.Gbx", Map("A"));
        files.Write("broken.Map.Gbx", Map("B", cutShort: true));
        files.Write("note.txt", "hi"u8.ToArray());

        var (code, output, error) = await RunAsync("verify", files.Folder, "--roundtrip", "-g", "TMF", "--strict");

        Assert.Equal(1, code);
        Assert.Contains("Parsed 1 Gbx files; 1 failed; 1 non-Gbx files skipped.", output);
        Assert.Contains("gbx:", error);
    }

    /// <summary>
    /// Table names use backslashes and hashes, and the listing uses forward slashes. The test
    /// expects the Grass.dds hash to be shown as its path and the other hash to stay as it is, one
    /// under each option.
    /// </summary>
    [Fact]
    public async Task PackListResolvesKnownHashesAndSplitsThem()
    {
        using var files = new TestFiles();
        var pak = files.Write("a.pak", Pak(
            ("Maps\\One.Map.Gbx", Map("One")),
            ("Media\\" + Hash("Texture\\Image\\Grass.dds"), "dds"u8.ToArray()),
            ("Media\\" + Hash("Not\\Known.dds"), "?"u8.ToArray())));

        Assert.Equal("Maps/One.Map.Gbx\nMedia/Texture/Image/Grass.dds\n", (await RunAsync("pack", "list", pak, "--resolved")).Output);
        Assert.Equal($"Media/{Hash("Not\\Known.dds")}\n", (await RunAsync("pack", "list", pak, "--unresolved")).Output);
    }

    /// <summary>
    /// A second extract into the same folder must fail rather than overwrite. A pattern after the
    /// archive path extracts only the Media entry, which keeps its folder.
    /// </summary>
    [Fact]
    public async Task PackExtractWritesEntriesAndRefusesToOverwrite()
    {
        using var files = new TestFiles();
        var pak = files.Write("a.pak", Pak(("Maps\\One.Map.Gbx", Map("One")), ("Media\\a.txt", "a"u8.ToArray())));

        Assert.Equal(0, (await RunAsync("pack", "extract", pak, "-o", files["out"])).Code);
        Assert.Equal("a"u8.ToArray(), File.ReadAllBytes(files["out/Media/a.txt"]));
        Assert.Equal(1, (await RunAsync("pack", "extract", pak, "-o", files["out"])).Code);
        Assert.Contains("2 existing files skipped", (await RunAsync("pack", "extract", pak, "-o", files["out"], "--skip-existing")).Output);

        await RunAsync("pack", "extract", pak + "/Media/*", "-o", files["media"]);
        Assert.Equal([files["media/Media/a.txt"]], Directory.GetFiles(files["media"], "*", SearchOption.AllDirectories));
    }

    /// <summary>
    /// --no-backup leaves no .bak. Decompressing to a new path must give back exactly Map's bytes.
    /// </summary>
    [Fact]
    public async Task CompressAndDecompressRoundTrip()
    {
        using var files = new TestFiles();
        var path = files.Write("x.Map.Gbx", Map("Old"));

        await RunAsync("compress", path, "--no-backup");
        Assert.Contains("Compressed size:", (await RunAsync("inspect", path)).Output);
        Assert.False(File.Exists(path + ".bak"));

        await RunAsync("decompress", path, "-o", files["y.Map.Gbx"]);
        Assert.Equal(Map("Old"), File.ReadAllBytes(files["y.Map.Gbx"]));
    }

    /// <summary>
    /// A path inside an archive is written as the archive path, a slash and the entry name.
    /// </summary>
    [Fact]
    public async Task InspectArchivesAndTheirEntries()
    {
        using var files = new TestFiles();
        var zip = files.Write("a.zip", Zip(("Maps/x.Gbx", Map("Zipped")), ("doc/readme.txt", "hi"u8.ToArray())));
        var pak = files.Write("a.pak", Pak(("Maps\\One.Map.Gbx", Map("One"))));

        Assert.Contains("MapName: Zipped", (await RunAsync("inspect", zip + "/Maps/x.Gbx")).Output);
        Assert.Contains("Files: 1", (await RunAsync("inspect", pak)).Output);
    }

    [Fact]
    public async Task BrowserSetsAndSavesAs()
    {
        using var files = new TestFiles();
        var path = files.Write("x.Map.Gbx", Map("Old"));

        // The input lines are read in order. The test expects set to report the change, a chunk
        // list showing the version 1 that Map writes, and the saved copy to hold the new name.
        var (_, output, _) = await RunAsync($"set 2 Browsed\n3\n..\nsave as {files["y.Map.Gbx"]}\nq\n", true, path);

        Assert.Contains("Node.MapName: Old -> Browsed", output);
        Assert.Contains("[0]: 0x03043002 (Chunk03043002), version 1", output);
        Assert.Equal("Browsed\n", (await RunAsync("eval", files["y.Map.Gbx"], "Node.MapName")).Output);
    }

    [Fact]
    public async Task StartMenuOpensADroppedPathAndAsksAgainAfterAWrongOne()
    {
        using var files = new TestFiles();
        var path = files.Write("a b/x.Map.Gbx", Map("Dropped"));

        // With no arguments the program asks for a path. The first answer names a missing file, so
        // it must ask again; the second uses the & '...' form a terminal adds for a dropped file,
        // around a folder name with a space.
        var (code, output, _) = await RunAsync($"{files["nope.Gbx"]}\n& '{path}'\nq\n\n", true);

        Assert.Equal(0, code);
        Assert.Contains("was not found", output);
        Assert.Contains("MapName: Dropped", output);
    }

    /// <summary>
    /// A missing file, an unknown option and eval with nothing to evaluate must each exit with code
    /// 1 and an error starting with gbx:.
    /// </summary>
    [Theory]
    [InlineData("inspect", "/no/such.Gbx")]
    [InlineData("inspect", "--bogus")]
    [InlineData("eval")]
    public async Task WrongInputEndsWithTheErrorLine(params string[] args)
    {
        var (code, _, error) = await RunAsync(args);

        Assert.Equal(1, code);
        Assert.StartsWith("gbx: ", error);
    }

    /// <summary>
    /// Takes the MD5 of the lowercased UTF-8 path, then appends one byte that XORs its 16 bytes
    /// together. That gives 17 bytes, or 136 bits, as 34 uppercase hex digits.
    /// </summary>
    private static string Hash(string path)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant()));
        return Convert.ToHexString([.. hash, hash.Aggregate((byte)0, (a, b) => (byte)(a ^ b))]);
    }
}
