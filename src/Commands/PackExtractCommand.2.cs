using System.IO.Compression;
using GBX.NET;
using GBX.NET.PAK;

namespace GbxCLI.Commands;

internal static class PackExtractCommand
{
    private static readonly char[] invalidFileNameChars = Path.GetInvalidFileNameChars();

    /// <summary>
    /// Linux file systems are normally case-sensitive, so "A.txt" and "a.txt" are different files
    /// there and may both be extracted; elsewhere they collide and are treated as duplicates.
    /// </summary>
    private static StringComparer PathComparer => OperatingSystem.IsLinux()
        ? StringComparer.Ordinal
        : StringComparer.OrdinalIgnoreCase;

    public static async Task RunAsync(IEnumerator<string> args, CliContext context)
    {
        string? archivePath = null;
        string? directoryPath = null;
        string? filePattern = null;
        var existingFiles = ExistingFiles.Fail;

        while (args.MoveNext()) switch (args.Current)
        {
            case "-h" or "--help":
                await CliHelp.WriteCommandAsync(context.Console, "pack");
                return;
            case "-f" or "--file":
                filePattern = args.NextValue(args.Current);
                break;
            case "-o" or "--out":
                directoryPath = args.NextValue(args.Current);
                break;
            case "--overwrite":
                // Repeating the same option is allowed; only combining the two opposing ones is
                // rejected.
                if (existingFiles is ExistingFiles.Skip) throw ConflictingExistingOptions();
                existingFiles = ExistingFiles.Overwrite;
                break;
            case "--skip-existing":
                if (existingFiles is ExistingFiles.Overwrite) throw ConflictingExistingOptions();
                existingFiles = ExistingFiles.Skip;
                break;
            case { } unexpected when unexpected.StartsWith('-'):
                throw ArgumentExtensions.Unexpected("pack extract", unexpected);
            default:
                if (archivePath is not null) throw ArgumentExtensions.Unexpected("pack extract", args.Current);
                archivePath = args.Current;
                break;
        }

        if (String.IsNullOrWhiteSpace(archivePath))
            throw ArgumentExtensions.MissingInput("pack extract");

        var file = await FileObject.OpenArchiveAsync(archivePath, context.CancellationToken);
        await using (file)
        {
            var unstored = 0;
            IEnumerable<ExtractEntry> entries;
            switch (file.Value)
            {
                case ZipArchive zip:
                    entries = zip.Select(filePattern).Select(entry =>
                        new ExtractEntry(entry.FullName, (destination, cancellationToken) =>
                            CopyZipEntryAsync(entry, destination, cancellationToken)));
                    break;

                case Pak pak:
                    var pakEntries = pak.Select(filePattern).ToArray();
                    // Unstored entries have no data to copy. They are counted only so the summary
                    // can report them, and they never reach path validation.
                    unstored = pakEntries.Count(entry => entry.IsUnstored);
                    entries = pakEntries.Where(entry => !entry.IsUnstored).Select(entry =>
                        new ExtractEntry(entry.Path, (destination, cancellationToken) =>
                            CopyPakEntryAsync(pak, entry, destination, cancellationToken)));
                    break;

                default:
                    throw new InvalidOperationException("Unexpected archive type.");
            }

            directoryPath ??= GetDefaultDirectoryName(file);

            // Validation is deliberately front-loaded so a bad path or existing file cannot leave
            // a half-extracted directory behind.
            var entryArray = entries.ToArray();
            var destinations = GetDestinations(directoryPath, entryArray, existingFiles);

            var extracted = 0;
            var failed = 0;
            var skipped = 0;
            for (var index = 0; index < entryArray.Length; index++)
            {
                context.CancellationToken.ThrowIfCancellationRequested();

                var entry = entryArray[index];
                var (destinationPath, destinationExists) = destinations[index];
                // Existence was recorded during validation, not now, so a file created afterwards
                // is overwritten even with --skip-existing.
                if (destinationExists && existingFiles is ExistingFiles.Skip) { skipped++; continue; }

                try
                {
                    var directory = Path.GetDirectoryName(destinationPath);
                    if (directory is not null) Directory.CreateDirectory(directory);

                    await using var destination = File.Create(destinationPath);
                    await entry.CopyAsync(destination, context.CancellationToken);
                    // Closing before counting makes a flush failure fall into the catch as a
                    // failed entry rather than being reported as extracted. The later dispose from
                    // await using does nothing more.
                    destination.Close();
                    extracted++;
                    await context.Output.WriteLineAsync($" {PathPattern.ToDisplay(entry.Path)}");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    failed++;
                    await context.Output.WriteLineAsync($" Failed: {PathPattern.ToDisplay(entry.Path)} - {ex.Message}");
                }
            }

            await context.Output.WriteLineAsync(GetSummary(directoryPath, extracted, failed, skipped, unstored));
        }
    }

    private static ArgumentException ConflictingExistingOptions() =>
        new("--overwrite and --skip-existing cannot be used together.");

    private static string GetSummary(string directoryPath, int extracted, int failed, int skipped, int unstored)
    {
        var text = $"Extracted {extracted} files to {directoryPath}";
        if (failed > 0) text += $"; {failed} failed";
        if (skipped > 0) text += $"; {skipped} existing files skipped";
        if (unstored > 0) text += $"; {unstored} entries without stored data skipped";
        return text + ".";
    }

    private static string GetDefaultDirectoryName(FileObject file)
    {
        // The title id is used as a folder name only when it is a single valid name component, so
        // it cannot be a path or a relative step.
        if (file.Value is Pak6 pak6 && pak6.TitleId is { } titleId && !String.IsNullOrWhiteSpace(titleId)
            && titleId.IndexOfAny(invalidFileNameChars) < 0 && titleId is not "." and not "..")
        {
            return titleId;
        }

        // The search starts at index 1, so a leading dot as in ".hidden.pak" is kept.
        // "Maps.Title.pak" gives "Maps", because the name is cut at the first later dot and not
        // the last.
        var dotIndex = file.Name.IndexOf('.', 1);
        return dotIndex > 0 ? file.Name[..dotIndex] : file.Name;
    }

    private sealed record ExtractEntry(
        string Path,
        Func<Stream, CancellationToken, Task> CopyAsync);

    // Paths are resolved before extracting anything so one invalid name, duplicate or clash cannot
    // leave a partial output directory. The root separator prevents /output-other from passing as a
    // child of /output.
    private static (string Path, bool Exists)[] GetDestinations(
        string directoryPath, IReadOnlyList<ExtractEntry> entries, ExistingFiles existing)
    {
        // Appending one separator after trimming keeps the prefix check exact: "/output/" matches
        // "/output/a" but not "/output-other/a". A root of "out/" becomes "out/" again rather than
        // "out//".
        var root = Path.TrimEndingDirectorySeparator(directoryPath) + Path.DirectorySeparatorChar;
        var destinations = new (string Path, bool Exists)[entries.Count];
        var destinationEntries = new Dictionary<string, string>(PathComparer);
        var directories = new HashSet<string>(PathComparer);

        for (var index = 0; index < entries.Count; index++)
        {
            var entryPath = entries[index].Path;
            var destination = GetDestination(root, entryPath);

            if (!destinationEntries.TryAdd(destination, entryPath))
                throw new InvalidDataException($"Entries '{destinationEntries[destination]}' and '{entryPath}' would both be extracted to '{destination}'.");

            if (Directory.Exists(destination)) throw new IOException($"'{destination}' already exists as a folder.");
            var exists = File.Exists(destination);
            if (exists && existing is ExistingFiles.Fail)
                throw new IOException($"'{destination}' already exists. Use --overwrite or --skip-existing.");

            // Each parent folder is checked once: HashSet.Add returns false for a folder already
            // seen, which ends the walk early. The walk stops below the root, so a file beside the
            // output folder is never checked.
            for (var parent = Path.GetDirectoryName(destination);
                parent is not null && parent.Length >= root.Length && directories.Add(parent);
                parent = Path.GetDirectoryName(parent))
            {
                if (File.Exists(parent)) throw new IOException($"'{parent}' already exists as a file.");
            }

            destinations[index] = (destination, exists);
        }

        // This runs after the loop because a file entry and a folder that needs the same path can
        // arrive in either order; for example, "a" and then "a/b" make "a" both a file and a
        // folder.
        var file = destinationEntries.Keys.FirstOrDefault(directories.Contains);
        if (file is not null) throw new InvalidDataException($"Entry '{destinationEntries[file]}' would be extracted to '{file}', which other entries need as a folder.");

        return destinations;
    }

    private static string GetDestination(string root, string entryPath)
    {
        var parts = PathPattern.Normalize(entryPath).Split('/');
        // Empty parts come from paths such as "a//b" or a trailing slash. "." and ".." are refused
        // outright, so escaping the root depends on this check and not only on GetFullPath.
        if (Path.IsPathRooted(entryPath) || parts.Any(part =>
            part is "" or "." or ".." || part.IndexOfAny(invalidFileNameChars) >= 0))
        {
            throw Unsafe(entryPath);
        }

        var destination = Path.GetFullPath(Path.Join([root, .. parts]));
        // A second check after GetFullPath normalizes the path. It ignores case even on Linux, so
        // it only rejects paths that are outside the root in every casing.
        if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw Unsafe(entryPath);
        return destination;
    }

    private static InvalidDataException Unsafe(string entryPath) =>
        new("Entry '" + entryPath + "' is not a safe relative file path.");

    private static async Task CopyZipEntryAsync(
        ZipArchiveEntry entry, Stream destination, CancellationToken cancellationToken)
    {
        await using var source = entry.Open();
        await source.CopyToAsync(destination, cancellationToken);
    }

    private static async Task CopyPakEntryAsync(
        Pak pak, PakEntry entry, Stream destination, CancellationToken cancellationToken)
    {
        // A successfully rebuilt GBX is Gbx.Save's canonical form. Leaving its node chunks as raw
        // data would preserve the input instead of saving the current parsed model.
        byte[]? normalized = null;
        if (await pak.CheckFileIsGbxAsync(entry.File, cancellationToken))
        {
            normalized = await TrySaveGbxAsync(pak, entry, cancellationToken);
        }

        if (normalized is not null)
        {
            await destination.WriteAsync(normalized, cancellationToken);
            return;
        }

        // The whole entry is buffered using its declared size. ReadExactlyAsync throws if the
        // stream ends before that many bytes are read, and the entry is then counted as failed.
        var data = new byte[entry.File.UncompressedSize];
        await using (var source = await pak.OpenFileAsync(entry.File, cancellationToken))
        {
            await source.ReadExactlyAsync(data, cancellationToken);
        }

        await destination.WriteAsync(data, cancellationToken);
    }

    private static async Task<byte[]?> TrySaveGbxAsync(
        Pak pak, PakEntry entry, CancellationToken cancellationToken)
    {
        try
        {
            var gbx = await pak.OpenGbxFileAsync(entry.File, cancellationToken: cancellationToken);
            // A missing node or a body that failed to parse means a save would lose data, so null
            // makes the caller copy the raw bytes instead.
            if (gbx.Node is null || gbx.Body.Exception is not null) return null;

            using var buffer = new MemoryStream();
            gbx.Save(buffer);
            return buffer.ToArray();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    private enum ExistingFiles { Fail, Overwrite, Skip }
}
