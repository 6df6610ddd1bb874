/*
 * Gives scripts their arguments, an output writer and a cancellation token. It also adds helpers
 * to print values, collect Gbx file paths from disk and save a Gbx through CheckedGbxWriter.
 */
using System;
using System.Collections.Generic;
using GBX.NET;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GBX.NET.Engines.Game;

namespace GbxCLI;

public sealed class ScriptGlobals
{
    public ScriptGlobals(string?[] args, TextWriter output, CancellationToken cancellationToken = default)
    {
        Args = args;
        Output = output;
        CancellationToken = cancellationToken;
    }

    public string?[] Args { get; }

    public TextWriter Output { get; }

    public CancellationToken CancellationToken { get; }

    public void Print(object? value)
    {
        Output.WriteLine(value);
    }

    public IReadOnlyList<string> GetGbxFiles(string path)
    {
        // A path that names an existing file is returned in full form, whatever its extension.
        // Otherwise archive paths are refused, and the files found by GbxBatch.FindDiskFiles are
        // kept when their relative path ends with .gbx in any letter case, such as Track.Map.Gbx.
        if (File.Exists(path))
        {
            return new[] { Path.GetFullPath(path) };
        }

        if (GbxBatch.IsInArchive(path))
        {
            throw new NotSupportedException("GetGbxFiles selects files on disk. Open an archive with Pak or ZipArchive instead.");
        }

        var files = new List<string>();
        files.AddRange(GbxBatch.FindDiskFiles(path).Where(file => file.RelativePath.EndsWith(".gbx", StringComparison.OrdinalIgnoreCase)).Select(file => file.FullPath));
        return files;
    }

    public Task SaveAsync(Gbx gbx, string path, bool backup = true, bool force = false)
    {
        return CheckedGbxWriter.WriteAsync(gbx, path, CliConsole.Create(Output), backup, force, CancellationToken);
    }
}
