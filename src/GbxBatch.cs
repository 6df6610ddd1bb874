/*
 * Turns a path into a sequence of game files that are opened and parsed only on demand. Folders
 * and wildcard patterns are expanded by walking the disk recursively, keeping only names ending in
 * .gbx. Paths that split into an archive plus an entry pattern open that package or zip once and
 * yield its matching entries. Each item carries a delegate, so nothing is read until it is called,
 * and non-Gbx content then yields null.
 */
using GBX.NET;
using GBX.NET.PAK;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GbxCLI;

internal static class GbxBatch
{
    /// <summary>
    /// An existing file is never a batch, even if its name contains a wildcard character.
    /// </summary>
    public static bool IsBatch(string path) => !File.Exists(path) && (Directory.Exists(path) || PathPattern.HasWildcard(path));
    public static bool IsInArchive(string path) => FileObject.TrySplit(path, out _, out var archive) && archive is not null;

    public static IReadOnlyList<DiskFile> FindDiskFiles(string path)
    {
        string directory;
        string? pattern = null;

        if (Directory.Exists(path))
        {
            directory = path;
        }
        else
        {
            var normalizedPattern = PathPattern.Normalize(path);
            var wildcard = normalizedPattern.AsSpan().IndexOfAny('*', '?');
            var separator = wildcard < 0 ? -1 : normalizedPattern.LastIndexOf('/', wildcard);
            directory = separator < 0 ? "." : separator == 0 ? "/" : normalizedPattern[..separator];
            pattern = normalizedPattern[(separator + 1)..];

            // A path that is neither a folder nor a wildcard pattern also lands here, because it
            // has no wildcard.
            if (wildcard < 0 || !Directory.Exists(directory))
            {
                throw new DirectoryNotFoundException($"Folder '{directory}' was not found.");
            }
        }

        var files = new List<DiskFile>();
        // The pattern is matched against each file's path relative to the searched folder, and
        // results are sorted by full path, ignoring case.
        files.AddRange(
            Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                .Select(file => new DiskFile(Path.GetFullPath(file), Path.GetRelativePath(directory, file)))
                .Where(file => pattern is null || PathPattern.Matches(pattern, file.RelativePath))
                .OrderBy(file => file.FullPath, StringComparer.OrdinalIgnoreCase));
        return files.AsReadOnly();
    }

    public static async IAsyncEnumerable<GbxBatchItem> EnumerateAsync(
        string path,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (!IsInArchive(path))
        {
            // Only disk files are filtered by extension; archive entries are judged by their
            // content when opened.
            foreach (var file in FindDiskFiles(path).Where(file =>
                file.RelativePath.EndsWith(".gbx", StringComparison.OrdinalIgnoreCase)))
            {
                yield return new GbxBatchItem(file.RelativePath, file.RelativePath, file.FullPath,
                    token => OpenFileAsync(file.FullPath, token));
            }

            yield break;
        }

        // The archive stays open only until this enumeration finishes or is disposed, so each
        // item's opener must run before then.
        await using var archive = await FileObject.OpenArchiveAsync(path, cancellationToken);
        var archivePath = GetArchivePath(path, archive);

        if (archive.Value is Pak pak)
        {
            foreach (var entry in pak.Select(archive.EntryPattern))
            {
                yield return new GbxBatchItem(Path.Combine(archivePath, PathPattern.ToDisplay(entry.Path)), entry.Path, null,
                    token => OpenPakEntryAsync(pak, entry, token));
            }

            yield break;
        }

        if (archive.Value is ZipArchive zip)
        {
            foreach (var entry in zip.Select(archive.EntryPattern))
            {
                yield return new GbxBatchItem(Path.Combine(archivePath, PathPattern.ToDisplay(entry.FullName)), entry.FullName, null,
                    token => OpenZipEntryAsync(entry, token));
            }
        }
    }

    private static string GetArchivePath(string path, FileObject archive)
    {
        var normalized = PathPattern.Normalize(path).TrimEnd('/');
        var pattern = archive.EntryPattern;

        return pattern is not null && normalized.EndsWith("/" + PathPattern.Normalize(pattern), StringComparison.Ordinal)
            ? PathPattern.ToDisplay(normalized[..^(pattern.Length + 1)])
            : PathPattern.ToDisplay(normalized);
    }

    private static async Task<Gbx?> OpenFileAsync(string path, CancellationToken cancellationToken)
    {
        // Read sharing lets other readers open the same file meanwhile.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
        return await ParseGbxAsync(stream, cancellationToken);
    }

    /// <summary>
    /// Unstored entries, and entries that fail the package's own Gbx check, yield null instead of
    /// being parsed.
    /// </summary>
    private static async Task<Gbx?> OpenPakEntryAsync(Pak pak, PakEntry entry, CancellationToken cancellationToken) =>
        !entry.IsUnstored && await pak.CheckFileIsGbxAsync(entry.File, cancellationToken)
            ? await pak.OpenGbxFileAsync(entry.File, cancellationToken: cancellationToken)
            : null;

    private static async Task<Gbx?> OpenZipEntryAsync(ZipArchiveEntry entry, CancellationToken cancellationToken)
    {
        // The entry is buffered first because ParseGbxAsync rewinds the stream after reading the
        // signature.
        await using var data = await FileObject.BufferAsync(entry, cancellationToken);
        return await ParseGbxAsync(data, cancellationToken);
    }

    private static async Task<Gbx?> ParseGbxAsync(Stream stream, CancellationToken cancellationToken)
    {
        if (await FileSignature.ReadAsync(stream, cancellationToken) is not FileKind.Gbx)
        {
            return null;
        }

        // Reading the signature advanced the stream, and parsing must start from the first byte.
        stream.Position = 0;
        return await Gbx.ParseAsync(stream, cancellationToken: cancellationToken);
    }
}
