/*
 * Opens a command-line path that may run through archives. Split finds the longest prefix that is
 * an existing file. ParseAsync reads that file's signature and hands it to the Gbx parser,
 * ParsePakAsync or ParseZipAsync. ParseZipAsync copies a matched entry into memory and re-enters
 * ParseAsync with the rest of the path, so archives can nest. Every stream, Pak and ZipArchive
 * made here joins one owned list, which the FileObject keeps and DisposeAsync releases newest
 * first. Archive mode ends at an archive and keeps any leftover path as EntryPattern; Full mode
 * opens whatever the path ends at.
 */
using System.IO.Compression;
using GBX.NET;
using GBX.NET.PAK;

namespace GbxCLI;

/// <summary>
/// A file given on the command line: a Gbx file, a Nadeo PAK file, a ZIP file, or the content behind
/// an archive path, opened from disk or from memory as the value to apply commands to.
/// </summary>
internal sealed class FileObject : IAsyncDisposable
{
    /// <summary>
    /// Chosen by the public OpenAsync or OpenArchiveAsync and passed unchanged down every nested
    /// ParseAsync call.
    /// </summary>
    private enum OpenMode
    {
        /// <summary>An archive path opens the content behind it, a Gbx, PAK or ZIP file.</summary>
        Full,

        /// <summary>An archive path always opens the archive itself.</summary>
        Archive
    }

    /// <summary>
    /// Objects the opened value may still read through, in creation order; the static parse helpers
    /// append to this same list, and it is emptied when released.
    /// </summary>
    private readonly List<object> owned;

    /// <summary>The value opened from the path, a Gbx, <see cref="Pak" /> or <see cref="ZipArchive" />.</summary>
    public object Value { get; }

    /// <summary>The path the file was given on the command line.</summary>
    public string InputPath { get; }

    /// <summary>The name of the file, or of the entry inside an archive, used as the default name.</summary>
    public string Name { get; }

    /// <summary>The size, in bytes, of the source file, or the uncompressed size of the archive entry.</summary>
    public long FileSize { get; }

    /// <summary>Whether a key for the archive is available.</summary>
    public bool HasKey { get; }

    /// <summary>The path inside the archive the opened value was addressed as.</summary>
    public string? EntryPattern { get; }

    /// <summary>Whether <see cref="Value" /> is parsed from an entry inside an archive.</summary>
    public bool IsArchiveEntry { get; }

    private FileObject(string inputPath, bool isArchiveEntry, Opened opened, List<object> owned)
    {
        InputPath = inputPath;
        IsArchiveEntry = isArchiveEntry;
        Value = opened.Value;
        // For a normalized name such as maps/Pack/A.Map.Gbx this gives A.Map.Gbx; trimming a
        // trailing '/' first keeps a name ending in a slash from yielding an empty file name.
        Name = Path.GetFileName(PathPattern.Normalize(opened.Name).TrimEnd('/').Replace('/', Path.DirectorySeparatorChar))!;
        FileSize = opened.FileSize;
        HasKey = opened.HasKey;
        EntryPattern = opened.EntryPattern;
        this.owned = owned;
    }

    /// <returns>The opened file.</returns>
    /// <exception cref="FileNotFoundException">Neither the path nor any ancestor folder of the path is a file, or the asked entry was not found.</exception>
    /// <exception cref="InvalidDataException">The file is not a Gbx, PAK or ZIP file, or the asked entry is not a Gbx.</exception>
    public static Task<FileObject> OpenAsync(string path, CancellationToken cancellationToken = default) =>
            OpenAsync(path, OpenMode.Full, cancellationToken);

    /// <returns>The opened archive, the same as if the path did not end in a path inside the archive.</returns>
    /// <exception cref="FileNotFoundException">Neither the path nor any ancestor folder of the path is a file.</exception>
    /// <exception cref="InvalidDataException">The file is not a PAK or ZIP file.</exception>
    public static Task<FileObject> OpenArchiveAsync(string path, CancellationToken cancellationToken = default) =>
            OpenAsync(path, OpenMode.Archive, cancellationToken);

    private static async Task<FileObject> OpenAsync(string path, OpenMode mode, CancellationToken cancellationToken)
    {
        var (filePath, entryPath) = Split(path);
        var owned = new List<object>();
        try
        {
            // Read access with FileShare.Read lets other readers open the same file while it stays
            // open for an archive.
            var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);

            // Added before parsing so that the catch below closes it if the signature or format is
            // rejected.
            owned.Add(file);

            var opened = await ParseAsync(file, filePath, entryPath, mode, owned, cancellationToken);

            // The file itself was asked, it is not opened through an archive.
            if (entryPath is null && opened.Value is Gbx)
            {
                // A top-level Gbx keeps nothing open, so DisposeAsync later finds an empty list;
                // archives and archive entries keep their streams.
                await DisposeAllAsync(owned);
            }

            // IsArchiveEntry is true whenever an entry path was split off, even in Archive mode
            // where Value is still the archive.
            return new FileObject(path, entryPath is not null, opened, owned);
        }
        catch
        {
            // Releases whatever was collected before the failure; the bare throw keeps the
            // original exception and its stack.
            await DisposeAllAsync(owned);

            throw;
        }
    }

    /// <summary>
    /// Splits a path, possibly ending in a path inside an archive, into the path of the existing file
    /// and the path inside the archive, if any. For example, <c>dir/archive.zip/file.txt</c> splits
    /// into <c>dir/archive.zip</c> and <c>file.txt</c> if <c>dir/archive.zip</c> is an existing file.
    /// </summary>
    /// <exception cref="FileNotFoundException">Neither the path nor any ancestor folder of the path is a file.</exception>
    public static (string FilePath, string? EntryPath) Split(string path)
    {
        if (!TrySplit(path, out var filePath, out var entryPath))
        {
            throw new FileNotFoundException($"File '{path}' was not found.", path);
        }

        return (filePath, entryPath);
    }

    /// <summary>
    /// Splits a path, possibly ending in a path inside an archive, into the path of the existing file
    /// and the path inside the archive, if any.
    /// </summary>
    /// <returns>
    /// Whether an ancestor folder of <paramref name="path" /> is an existing file. The full path is used
    /// if nothing else works.
    /// </returns>
    public static bool TrySplit(string path, out string filePath, out string? entryPath)
    {
        filePath = path;
        entryPath = null;

        if (File.Exists(path))
        {
            return true;
        }

        // Every ancestor folder of the path, right to left.
        for (var i = path.Length - 1; i > 0; i--)
        {
            var c = path[i];

            if (c is not '/' and not '\\')
            {
                continue;
            }

            if (File.Exists(path[..i]))
            {
                filePath = path[..i];
                // A trailing separator leaves no entry: a.zip/ splits into a.zip and null.
                entryPath = i + 1 < path.Length ? path[(i + 1)..] : null;

                return true;
            }
        }

        return false;
    }

    /// <summary>Opens an entry asked on its own, so nested GBX and PAK files are opened too.</summary>
    public async Task<object> OpenEntryAsync(ZipArchiveEntry entry, CancellationToken cancellationToken = default)
    {
        var memory = await BufferAsync(entry, cancellationToken);

        // Kept until DisposeAsync, because a Pak or ZipArchive parsed from this buffer may read it
        // later.
        owned.Add(memory);

        // With no entry path and Full mode, a nested PAK or ZIP opens as the archive itself, and
        // its objects join this instance's owned list.
        var opened = await ParseAsync(memory, entry.FullName, null, OpenMode.Full, owned, cancellationToken);

        return opened.Value;
    }

    /// <summary>Opens a stored Gbx entry of a PAK file.</summary>
    /// <exception cref="InvalidDataException">The entry has no stored data or is not a Gbx.</exception>
    public static async Task<Gbx> OpenEntryAsync(Pak pak, PakEntry entry, CancellationToken cancellationToken = default)
    {
        // Unstored entries are rejected before any read, and CheckFileIsGbxAsync runs before
        // opening, so a non-Gbx entry ends in InvalidDataException.
        if (entry.IsUnstored)
        {
            throw new InvalidDataException($"PAK entry '{entry.Path}' has no stored data.");
        }

        if (!await pak.CheckFileIsGbxAsync(entry.File, cancellationToken))
        {
            throw new InvalidDataException($"PAK entry '{entry.Path}' is not a Gbx file.");
        }

        return await pak.OpenGbxFileAsync(entry.File, default, false, null, cancellationToken);
    }

    public GBX.NET.Gbx GetGbx() => Value as Gbx ??
        throw new InvalidOperationException($"Only a Gbx can be changed and written, not a {ValueFormatter.GetTypeName(Value.GetType())}.");

    /// <summary>The Gbx to apply commands to and optionally save.</summary>
    public GBX.NET.Gbx GetWritableGbx(string? outputPath) =>
        GetGbx() is var gbx && outputPath is null && IsArchiveEntry
            ? throw new InvalidOperationException("A Gbx inside an archive cannot be written back to the archive. Use -o to write it to a file.")
            : gbx;

    /// <summary>
    /// Only a PAK with a private header and no key hides its file count; for a ZIP, the count is
    /// whatever the parameterless Select yields.
    /// </summary>
    public async Task WriteSummaryAsync(CliConsole console)
    {
        await console.WriteLineAsync($"$888File:$z {CliConsole.Escape(InputPath)}");

        switch (Value)
        {
            case Gbx gbx:
                await console.WriteLineAsync($"$888File size:$z {FileSize:N0} bytes");
                await new GbxSummary(console).WriteAsync(gbx);
                break;
            case Pak pak:
                await console.WriteLineAsync("$888Format:$z NadeoPak");
                await console.WriteLineAsync($"$888Version:$z {pak.Version}");
                await console.WriteLineAsync($"$888Header encryption:$z {(pak.IsHeaderEncrypted ? "Encrypted" : "Unencrypted")}");
                await console.WriteLineAsync(pak.IsHeaderPrivate && !HasKey
                    ? "$888Files:$z Unavailable (private header requires a key)."
                    : $"$888Files:$z {pak.Files.Count}");
                break;
            case ZipArchive zip:
                await console.WriteLineAsync("$888Format:$z ZIP");
                await console.WriteLineAsync($"$888Files:$z {zip.Select(null).Count()}");

                break;
        }
    }

    public ValueTask DisposeAsync() => DisposeAllAsync(owned);

    /// <summary>
    /// The stream must be seekable, because the signature read rewinds it and Length becomes
    /// FileSize. A Gbx is rejected if an entry path remains after it or if Archive mode asks for an
    /// archive.
    /// </summary>
    private static async Task<Opened> ParseAsync(Stream stream, string name, string? entryPath, OpenMode mode, List<object> owned, CancellationToken cancellationToken)
    {
        switch (await FileSignature.ReadAsync(stream, cancellationToken))
        {
            case FileKind.Gbx:
                if (entryPath is not null)
                {
                    throw new InvalidDataException($"'{name}' is a Gbx file, so it has no entry '{entryPath}'.");
                }

                if (mode == OpenMode.Archive)
                {
                    throw new InvalidDataException($"'{name}' is a Gbx file, not a PAK (NadeoPak) or ZIP archive.");
                }

                return new Opened(await Gbx.ParseAsync(stream, cancellationToken: cancellationToken), name, stream.Length);
            case FileKind.Pak:
                return await ParsePakAsync(stream, name, entryPath, mode, owned, cancellationToken);
            case FileKind.Zip:
                return await ParseZipAsync(stream, name, entryPath, mode, owned, cancellationToken);
            default:
                throw new InvalidDataException($"'{name}' has an unsupported format. Expected a Gbx (GBX), PAK (NadeoPak) or ZIP file.");
        }
    }

    private static async Task<Opened> ParsePakAsync(Stream stream, string name, string? entryPath, OpenMode mode, List<object> owned, CancellationToken cancellationToken)
    {
        var (pak, hasKey) = await PakLoader.ParseAsync(stream, name, cancellationToken);

        // Owned right away, so a failure in EnsureIndex or Find below still releases the Pak.
        owned.Add(pak);

        if (mode == OpenMode.Archive)
        {
            // In Archive mode the index is built, and the leftover path, possibly null, is
            // returned as EntryPattern for the caller to match.
            pak.EnsureIndex(hasKey);

            return new Opened(pak, name, stream.Length, HasKey: hasKey, EntryPattern: entryPath);
        }

        if (entryPath is null)
        {
            return new Opened(pak, name, stream.Length, HasKey: hasKey);
        }

        pak.EnsureIndex(hasKey);

        var entry = pak.Find(entryPath) ?? throw new FileNotFoundException($"File '{entryPath}' was not found in PAK '{name}'.", name);

        // The Gbx gets the entry's path as its name and its uncompressed size as FileSize; HasKey
        // stays false.
        return new Opened(await OpenEntryAsync(pak, entry, cancellationToken), entry.Path, entry.File.UncompressedSize);
    }

    private static async Task<Opened> ParseZipAsync(Stream stream, string name, string? entryPath, OpenMode mode, List<object> owned, CancellationToken cancellationToken)
    {
        // leaveOpen keeps the ZipArchive from closing a stream that is owned separately; reverse
        // disposal releases the archive first, then the stream.
        var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);

        owned.Add(zip);

        if (entryPath is null)
        {
            return new Opened(zip, name, stream.Length);
        }

        var found = zip.Find(entryPath, requireInnerPath: mode == OpenMode.Archive);

        ZipArchiveEntry entry;
        string? innerPath;

        if (found is not null)
        {
            (entry, innerPath) = found.Value;
        }
        else if (mode == OpenMode.Archive)
        {
            // In Archive mode, a path that Find cannot resolve is handed back as EntryPattern
            // instead of failing.
            return new Opened(zip, name, stream.Length, EntryPattern: entryPath);
        }
        else
        {
            // Falls back to pattern matching, with Take(11) stopping the scan early. No match is a
            // FileNotFoundException, exactly one match is used, and more than one goes to
            // Ambiguous.
            entry = zip.Select(entryPath).Take(11).ToArray() switch
            {
                [] => throw new FileNotFoundException($"File '{entryPath}' was not found in ZIP '{name}'.", name),
                [var only] => only,
                var matches => throw ZipArchiveExtensions.Ambiguous(entryPath, matches),
            };

            innerPath = null;
        }

        // ParseAsync rewinds the stream and reads Length, which an entry stream from ZipArchive
        // does not generally support, so the entry is copied to memory first.
        var memory = await BufferAsync(entry, cancellationToken);

        owned.Add(memory);

        // Recursion resolves nested archives: if the entry is a PAK and innerPath is x.Gbx,
        // ParsePakAsync then looks up x.Gbx inside it.
        return await ParseAsync(memory, entry.FullName, innerPath, mode, owned, cancellationToken);
    }

    /// <summary>A seekable buffer of an entry.</summary>
    public static async Task<MemoryStream> BufferAsync(ZipArchiveEntry entry, CancellationToken cancellationToken = default)
    {
        // Length is the uncompressed size; capping it at Array.MaxLength keeps the int cast from
        // overflowing, and it only sets the starting capacity.
        var memory = new MemoryStream((int)Math.Min(entry.Length, Array.MaxLength));

        var entryStream = entry.Open();
        try
        {
            await entryStream.CopyToAsync(memory, cancellationToken);
        }
        finally
        {
            if (entryStream is not null)
            {
                await entryStream.DisposeAsync();
            }
        }

        memory.Position = 0;

        return memory;
    }

    private static async ValueTask DisposeAllAsync(List<object> owned)
    {
        // Releases newest first, so each archive goes before the stream under it: [file, zip,
        // memory, pak] is released as pak, memory, zip, file.
        for (var i = owned.Count - 1; i >= 0; i--)
        {
            switch (owned[i])
            {
                case IAsyncDisposable asyncDisposable:
                    await asyncDisposable.DisposeAsync();

                    break;
                case IDisposable disposable:
                    disposable.Dispose();

                    break;
            }
        }

        owned.Clear();
    }

    /// <summary>
    /// HasKey and EntryPattern are set only by ParsePakAsync and by the Archive-mode return in
    /// ParseZipAsync.
    /// </summary>
    private sealed record Opened(object Value, string Name, long FileSize, bool HasKey = false, string? EntryPattern = null);
}
