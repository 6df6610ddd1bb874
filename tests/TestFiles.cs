/*
 * Writes test inputs into a temporary folder that Dispose removes, builds map, PAK and ZIP bytes
 * in memory, and runs the program with captured text writers. Map and Pak write every string
 * through Text as a u32 byte count followed by UTF-8.
 */
using System.IO.Compression;
using System.Text;

namespace GbxCLI.Tests;

/// <summary>Builds Gbx, PAK and ZIP files in the layouts written at the top of the stand-ins.</summary>
internal sealed class TestFiles : IDisposable
{
    /// <summary>
    /// Each instance gets its own uniquely named temporary folder, so tests share no files.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("gbx-tests-").FullName;

    public string this[string name] => Path.Combine(Folder, name);

    public string Write(string name, byte[] data)
    {
        // Parent folders are created first so that nested names like in/a.Map.Gbx work. The
        // indexer only combines paths, which is why it can name outputs a job should create.
        Directory.CreateDirectory(Path.GetDirectoryName(this[name])!);
        File.WriteAllBytes(this[name], data);
        return this[name];
    }

    /// <summary>An uncompressed map with one header chunk, the name chunk and one raw chunk.</summary>
    public static byte[] Map(string name, string author = "me", bool cutShort = false)
    {
        var body = new MemoryStream();
        var writer = new BinaryWriter(body);
        // The name chunk holds a version int of 1, then the name and author, and its byte length
        // is written before it.
        var chunk = Concat(BitConverter.GetBytes(1), Text(name), Text(author));
        writer.Write(0x03043002u); writer.Write(chunk.Length); writer.Write(chunk);
        // CGameCtnChallenge has no chunk class for this id, so the chunk stays as its three raw
        // bytes.
        writer.Write(0x03043099u); writer.Write(3); writer.Write("xyz"u8);
        writer.Write(0xFACADE01u);
        // cutShort keeps six bytes, the first chunk id and half of its length, so the body ends
        // inside the first chunk header.
        var bodyBytes = cutShort ? body.ToArray()[..6] : body.ToArray();

        // One header chunk: a count of 1, id 0x03043003, size 4, then its four bytes.
        var userData = Concat(BitConverter.GetBytes(1), BitConverter.GetBytes(0x03043003), BitConverter.GetBytes(4), "abcd"u8.ToArray());
        return Concat("GBX"u8.ToArray(), BitConverter.GetBytes((ushort)6), "BUUR"u8.ToArray(), BitConverter.GetBytes(0x03043000),
            BitConverter.GetBytes(userData.Length), userData, BitConverter.GetBytes(3), new byte[8], bodyBytes);
    }

    /// <summary>A version 6 PAK with a title id; each entry's data is stored as it is.</summary>
    public static byte[] Pak(params (string Name, byte[] Data)[] entries)
    {
        var header = Concat("NadeoPak"u8.ToArray(), BitConverter.GetBytes(6), [0], Text("Title"), BitConverter.GetBytes(entries.Length));
        // Data starts after the table, and each entry takes 4 plus its name bytes plus 13 (offset,
        // two sizes, flag). For Maps\One.Map.Gbx (16 bytes) and Media\a.txt (11 bytes), the
        // 26-byte header plus 33 and 28 puts the first data at 87.
        var offset = header.Length + entries.Sum(entry => 4 + Encoding.UTF8.GetByteCount(entry.Name) + 13);
        var table = new List<byte>();
        foreach (var (name, data) in entries)
        {
            table.AddRange(Concat(Text(name), BitConverter.GetBytes(offset), BitConverter.GetBytes(data.Length), BitConverter.GetBytes(data.Length), [0]));
            offset += data.Length;
        }
        return Concat([header, table.ToArray(), .. entries.Select(entry => entry.Data)]);
    }

    public static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        var memory = new MemoryStream();
        // leaveOpen keeps memory readable after disposing the archive, which writes its directory.
        // Each entry stream is closed before the next entry is created.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, data) in entries)
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(data);
            }
        }
        return memory.ToArray();
    }

    /// <summary>Runs gbx as the program does, with the given input lines.</summary>
    public static async Task<(int Code, string Output, string Error)> RunAsync(string input, bool interactive, params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var code = await Cli.RunAsync(args, new StringReader(input), output, error, interactive);
        // Only output is normalized to \n, so assertions can compare it on any platform.
        return (code, output.ToString().ReplaceLineEndings("\n"), error.ToString());
    }

    public static Task<(int Code, string Output, string Error)> RunAsync(params string[] args) => RunAsync("", false, args);

    private static byte[] Text(string value) => Concat(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(value)), Encoding.UTF8.GetBytes(value));

    private static byte[] Concat(params byte[][] parts) => [.. parts.SelectMany(part => part)];

    public void Dispose() => Directory.Delete(Folder, true);
}
