/*
 * Verifies a path of game data files and returns counts of parsed, failed, non-game and unstored
 * files, then prints them as a summary. RunAsync turns arguments into read settings and flags.
 * VerifyPathAsync either expands a folder or wildcard on disk, or splits an archive path from an
 * entry inside it. VerifyAsync detects the file kind by content and dispatches to PAK, ZIP or
 * single-file handling; ZIP entries are buffered and passed back through VerifyAsync, so archives
 * nested in ZIPs recurse. Each unit of work runs inside ReportAsync, which prints its exception
 * and counts one failure, so one bad file doesn't stop the batch.
 */
using System.IO.Compression;
using GBX.NET;
using GBX.NET.PAK;

namespace GbxCLI.Commands;

internal sealed class VerifyCommand
{
    private readonly CliContext context;
    private readonly GbxReadSettings settings;
    private readonly bool roundTrip;

    private VerifyCommand(CliContext context, GbxReadSettings settings, bool roundTrip)
    {
        this.context = context;
        this.settings = settings;
        this.roundTrip = roundTrip;
    }

    public static async Task RunAsync(IEnumerator<string> args, CliContext context)
    {
        string? inputPath = null;
        // Starts from default settings; only GameVersion is ever changed from the command line.
        GbxReadSettings settings = default;
        var strict = false;
        var roundTrip = false;

        while (args.MoveNext())
        {
            switch (args.Current)
            {
                case "-h" or "--help":
                    await CliHelp.WriteCommandAsync(context.Console, "verify");
                    return;
                case "-g" or "--game":
                    settings.GameVersion = ParseGameVersion(args.NextValue("--game"));
                    break;
                case "--strict":
                    strict = true;
                    break;
                case "--roundtrip":
                    roundTrip = true;
                    break;
                default:
                    // Exactly one positional input is accepted; a second one is an error rather
                    // than silently replacing the first.
                    if (inputPath is not null)
                        throw ArgumentExtensions.Unexpected("verify", args.Current);

                    inputPath = args.Current;
                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(inputPath))
            throw ArgumentExtensions.MissingInput("verify");

        var summary = await new VerifyCommand(context, settings, roundTrip).VerifyPathAsync(inputPath);
        await context.Console.WriteLineAsync(summary.ToString());

        // The summary is always printed first; strict mode only turns a nonzero failure count into
        // a thrown error afterwards.
        if (strict && summary.Failed > 0)
            throw new InvalidDataException($"{summary.Failed} files failed verification.");
    }

    // strict name parse, so a numeric game version can't sneak through
    internal static GameVersion ParseGameVersion(string value)
    {
        // Enum.TryParse also accepts numbers and comma-joined flag lists, such as "3" or "A, B".
        // Rejecting a leading digit or '-', or any comma, leaves only single member names, and
        // IsDefined rejects any value that still has no named member.
        if (!Enum.TryParse(value, ignoreCase: true, out GameVersion result)
            || char.IsAsciiDigit(value.TrimStart()[0]) || value.TrimStart()[0] == '-' || value.Contains(',')
            || !Enum.IsDefined(result))
        {
            throw new ArgumentException($"Unknown game version: {value}. Use one of: {string.Join(", ", Enum.GetNames<GameVersion>())}.");
        }

        return result;
    }

    private async Task<VerifyCounts> VerifyPathAsync(string inputPath)
    {
        // A folder or wildcard that doesn't point inside an archive is expanded on disk, and each
        // match is verified on its own.
        if (GbxBatch.IsBatch(inputPath) && !GbxBatch.IsInArchive(inputPath))
        {
            var diskFiles = GbxBatch.FindDiskFiles(inputPath);
            // An existing but empty folder yields zero counts, while a pattern that matches
            // nothing and isn't a folder is an error.
            if (diskFiles.Count == 0 && !Directory.Exists(inputPath))
                throw new FileNotFoundException($"No files matching '{inputPath}' were found.", inputPath);

            VerifyCounts total = default;
            // Each file is reported under its path relative to the folder, and a folder file
            // is never treated as an archive entry selector.
            foreach (var diskFile in diskFiles)
            {
                context.CancellationToken.ThrowIfCancellationRequested();

                await using FileStream stream = File.OpenRead(diskFile.FullPath);
                // Reports use the path relative to the search root, and each file is closed before
                // the next one is opened.
                total += await VerifyAsync(stream, diskFile.RelativePath, entryPath: null);
            }

            return total;
        }

        // The outer file on disk is opened, and the split-off remainder names the entry to look
        // for inside it.
        var (path, entryPath) = FileObject.Split(inputPath);
        await using var fileStream = File.OpenRead(path);
        return await VerifyAsync(fileStream, path, entryPath);
    }

    private Task<VerifyCounts> VerifyAsync(Stream stream, string path, string? entryPath)
    {
        // detect the kind by content
        return ReportAsync(path, async () =>
        {
            // Detection reads from the stream, which is why the single-file branch rewinds before
            // parsing.
            FileKind kind = await FileSignature.ReadAsync(stream, context.CancellationToken);

            // Arm order matters: the entry-path guard sits after the PAK and ZIP arms but before
            // the game-file arm, so a plain file given with an entry path fails instead of being
            // verified. Unknown content with no entry path adds one to the third count.
            return kind switch
            {
                FileKind.Pak => await VerifyPakAsync(stream, path, entryPath),
                FileKind.Zip => await VerifyZipAsync(stream, path, entryPath),
                _ when entryPath is not null => throw new InvalidDataException(
                    $"'{path}' is not a PAK or ZIP archive, so it has no entry '{entryPath}'."),
                FileKind.Gbx => await VerifyGbxAsync(() =>
                {
                    // The parse delegate may run twice during a round trip, so the stream is
                    // rewound on every call.
                    stream.Position = 0;
                    return Gbx.ParseAsync(stream, settings, context.CancellationToken);
                }),
                _ => new VerifyCounts(0, 0, 1, 0)
            };
        });
    }

    private async Task<VerifyCounts> VerifyPakAsync(Stream stream, string path, string? entryPath)
    {
        (Pak pak, var indexRecovered) = await PakLoader.ParseAsync(stream, path, context.CancellationToken);
        using Pak pakToDispose = pak;

        // The PAK index has to be in place before Select can enumerate entries.
        pak.EnsureIndex(indexRecovered);

        VerifyCounts counts = default;
        var matched = false;

        foreach (var entry in pak.Select(entryPath))
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            matched = true;

            // Unstored entries are counted in the fourth slot without being read.
            if (entry.IsUnstored)
            {
                counts += new VerifyCounts(0, 0, 0, 1);
                continue;
            }

            // Each entry gets its own ReportAsync, so a bad entry costs one failure and the loop
            // goes on. Entries that aren't game files add to the third count.
            counts += await ReportAsync(
                Path.Combine(path, PathPattern.ToDisplay(entry.Path)),
                // The hash is not trusted here, so a damaged entry surfaces as a parse
                // failure.
                async () => await pak.CheckFileIsGbxAsync(entry.File, context.CancellationToken)
                    ? await VerifyGbxAsync(() => pak.OpenGbxFileAsync(
                        entry.File, settings, importDifficult: false, null, context.CancellationToken))
                    : new VerifyCounts(0, 0, 1, 0));
        }

        // The matched flag tells an entry filter that found nothing apart from an empty archive;
        // only a filter that matches nothing is an error.
        if (entryPath is not null && !matched)
            throw new FileNotFoundException($"No files matching '{entryPath}' were found in PAK '{path}'.", path);

        return counts;
    }

    private async Task<VerifyCounts> VerifyZipAsync(Stream stream, string path, string? entryPath)
    {
        using ZipArchive zip = new(stream, ZipArchiveMode.Read, leaveOpen: true);

        // An exact lookup is tried first. It can return an inner path that is resolved again
        // inside the buffered entry, which reaches files in an archive nested in this ZIP.
        // Otherwise the entry path is used as a pattern.
        if (entryPath is not null && zip.Find(entryPath, false) is { } found)
        {
            var (zipEntry, innerPath) = found;
            return await VerifyZipEntryAsync(zipEntry, path, innerPath);
        }

        VerifyCounts counts = default;
        var matched = false;

        foreach (ZipArchiveEntry zipEntry in zip.Select(entryPath))
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            matched = true;
            counts += await VerifyZipEntryAsync(zipEntry, path);
        }

        if (entryPath is not null && !matched)
            throw new FileNotFoundException($"No files matching '{entryPath}' were found in ZIP '{path}'.", path);

        return counts;
    }

    private async Task<VerifyCounts> VerifyZipEntryAsync(ZipArchiveEntry entry, string path, string? innerPath = null)
    {
        // This combined path is used in error messages and as the path of any archive nested in
        // the entry.
        var entryPath = Path.Combine(path, PathPattern.ToDisplay(entry.FullName));

        return await ReportAsync(entryPath, async () =>
        {
            // Zip entries are sequential; buffer the entry once.
            using MemoryStream data = await FileObject.BufferAsync(entry, context.CancellationToken);
            // The entry is buffered into memory so VerifyAsync can read its signature and then
            // rewind.
            // Recursing through VerifyAsync lets nested PAK or ZIP files inside a ZIP be verified
            // too.
            return await VerifyAsync(data, entryPath, innerPath);
        });
    }

    /// <summary>
    /// Parsing is passed in as a factory so the round trip can get a second, independent copy.
    /// </summary>
    private async Task<VerifyCounts> VerifyGbxAsync(Func<Task<Gbx>> parse)
    {
        Gbx parsedOnce = await parse();
        // Parsed throws when the body wasn't read, so an unsupported root class counts as a
        // failure through ReportAsync.
        VerifyCounts counts = Parsed(parsedOnce);

        if (roundTrip)
        {
            // The second copy is the one saved, which leaves parsedOnce as an untouched reference
            // for the comparison.
            Gbx reparsed = await parse();
            await CheckRoundTripAsync(parsedOnce, reparsed, context.CancellationToken);
        }

        return counts;
    }

    private static async Task CheckRoundTripAsync(Gbx original, Gbx toSave, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var toWrite = new MemoryStream();
        toSave.Save(toWrite);
        // The buffer is rewound so the reload reads what was just written.
        toWrite.Position = 0;

        // don't decrypt again
        // The saved output is compared as written, so the reparse must not apply the decryption
        // used for the source.
        var loadSettings = original.ReadSettings;
        loadSettings.EncryptionInitializer = null;

        Gbx reloaded = await Gbx.ParseAsync(toWrite, loadSettings, cancellationToken);

        // Only the first difference found is reported, and it becomes the failure message.
        if (GbxPropertyComparer.FindDifference(original, reloaded, cancellationToken) is { } difference)
            throw new InvalidDataException("Round trip changed " + difference);
    }

    /// <summary>
    /// A Gbx whose root class has no body reader loads with a null Node; that counts as a failure,
    /// not a parse.
    /// </summary>
    private static VerifyCounts Parsed(Gbx gbx)
    {
        // The class id prints as eight hex digits, so 0x1234 becomes 0x00001234.
        return gbx.Node is not null
            ? new VerifyCounts(Parsed: 1)
            : throw new NotSupportedException(
                $"Root class 0x{gbx.Header.ClassId:X8} is not supported (its body was not parsed).");
    }

    private async Task<VerifyCounts> ReportAsync(string path, Func<Task<VerifyCounts>> verify)
    {
        // Cancellation is not caught here; it propagates and ends the whole run instead of
        // counting as a failure.
        try
        {
            return await verify();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Line breaks are flattened so each failure takes exactly one output line. With nested
            // ReportAsync calls, the innermost one catches the error, so a failure is counted
            // once.
            await context.Console.WriteLineAsync(CliConsole.Escape(
                $"{path}: {ex.GetType().Name}: {ex.Message.ReplaceLineEndings(" ")}"));
            return new VerifyCounts(Failed: 1);
        }
    }
}
