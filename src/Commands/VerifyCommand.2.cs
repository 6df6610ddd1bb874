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
        var settings = default(GbxReadSettings);
        bool strict = false;
        bool roundTrip = false;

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
                    if (inputPath is not null)
                    {
                        throw ArgumentExtensions.Unexpected("verify", args.Current);
                    }

                    inputPath = args.Current;
                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(inputPath))
        {
            throw ArgumentExtensions.MissingInput("verify");
        }

        VerifyCounts counts = await new VerifyCommand(context, settings, roundTrip).VerifyPathAsync(inputPath);

        await context.Console.WriteLineAsync(counts.ToString());

        // Only strict mode turns failures into an error; the counts are printed either way.
        if (strict && counts.Failed > 0)
        {
            throw new InvalidDataException($"{counts.Failed} files failed verification.");
        }
    }

    internal static GameVersion ParseGameVersion(string value)
    {
        // Enum.TryParse would otherwise accept numbers and comma lists for Flags enums.
        if (!Enum.TryParse(value, ignoreCase: true, out GameVersion result)
         || char.IsAsciiDigit(value.TrimStart()[0])
         || value.TrimStart()[0] is '-'
         || value.Contains(',')
         || !Enum.IsDefined(result))
        {
            throw new ArgumentException($"Unknown game version: {value}. Use one of: {string.Join(", ", Enum.GetNames<GameVersion>())}.");
        }

        return result;
    }

    private async Task<VerifyCounts> VerifyPathAsync(string inputPath)
    {
        // A directory is walked recursively and every file is verified on its own; an archive path
        // with an inner entry is only handled by the non-directory branch below.
        if (Directory.Exists(inputPath))
        {
            var counts = new VerifyCounts();

            // Sorting with OrdinalIgnoreCase makes the report order stable across platforms, since
            // EnumerateFiles returns files in no fixed order.
            foreach (string file in Directory.EnumerateFiles(inputPath, "*", SearchOption.AllDirectories).Order(StringComparer.OrdinalIgnoreCase))
            {
                context.CancellationToken.ThrowIfCancellationRequested();

                await using FileStream stream = File.OpenRead(file);
                // Each file is reported under its path relative to the folder, and a folder file
                // is never treated as an archive entry selector.
                counts += await VerifyAsync(stream, Path.GetRelativePath(inputPath, file), null);
            }

            return counts;
        }

        (string path, string? entryPath) = FileObject.Split(inputPath);

        await using FileStream root = File.OpenRead(path);
        return await VerifyAsync(root, path, entryPath);
    }

    private Task<VerifyCounts> VerifyAsync(Stream stream, string path, string? entryPath) => ReportAsync(path, async () =>
    {
        // Rewinding first lets Parse run twice on the same stream, which the round trip in
        // VerifyGbxAsync relies on after the signature read has moved the position.
        Task<Gbx> Parse()
        {
            stream.Position = 0;
            return Gbx.ParseAsync(stream, settings, context.CancellationToken);
        }

        FileKind kind = await FileSignature.ReadAsync(stream, context.CancellationToken);

        // The entryPath guard comes before the Gbx arm, so naming an entry inside a plain Gbx or
        // unknown file fails instead of verifying the outer file.
        return kind switch
        {
            FileKind.Pak => await VerifyPakAsync(stream, path, entryPath),
            FileKind.Zip => await VerifyZipAsync(stream, path, entryPath),
            _ when entryPath is not null => throw new InvalidDataException($"'{path}' is not a PAK or ZIP archive, so it has no entry '{entryPath}'."),
            FileKind.Gbx => await VerifyGbxAsync(Parse),
            _ => new VerifyCounts(skipped: 1)
        };
    });

    private async Task<VerifyCounts> VerifyPakAsync(Stream stream, string path, string? entryPath)
    {
        (Pak pak, bool trustIndex) = await PakLoader.ParseAsync(stream, path, context.CancellationToken);

        using (pak)
        {
            // The PAK index has to be in place before Select can enumerate entries.
            pak.EnsureIndex(trustIndex);

            var counts = new VerifyCounts();
            bool matched = false;

            foreach (PakEntry entry in pak.Select(entryPath))
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                matched = true;

                // Entries with no stored data are counted in the fourth VerifyCounts slot instead
                // of being parsed or reported as failures.
                if (entry.IsUnstored)
                {
                    counts += new VerifyCounts(0, 0, 0, 1);
                    continue;
                }

                // Each entry gets its own ReportAsync, so one bad entry is counted as failed
                // without stopping the rest of the archive.
                counts += await ReportAsync(Path.Combine(path, PathPattern.ToDisplay(entry.Path)), async () =>
                {
                    if (!await pak.CheckFileIsGbxAsync(entry.File, context.CancellationToken))
                    {
                        return new VerifyCounts(skipped: 1);
                    }

                    // The hash is not trusted here, so a damaged entry surfaces as a parse
                    // failure.
                    return await VerifyGbxAsync(() => pak.OpenGbxFileAsync(entry.File, settings, trustHash: false, cancellationToken: context.CancellationToken));
                });
            }

            // A pattern that selects nothing is an error, while an empty archive without a pattern
            // just yields zero counts.
            if (entryPath is not null && !matched)
            {
                throw new FileNotFoundException($"No files matching '{entryPath}' were found in PAK '{path}'.", path);
            }

            return counts;
        }
    }

    private async Task<VerifyCounts> VerifyZipAsync(Stream stream, string path, string? entryPath)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);

        // An exact entry name wins over pattern matching; the remainder innerPath lets a path
        // reach into an archive nested inside this ZIP.
        if (entryPath is not null && zip.Find(entryPath, ignoreCase: false) is var (named, innerPath))
        {
            return await VerifyZipEntryAsync(named, path, innerPath);
        }

        var counts = new VerifyCounts();
        bool matched = false;

        foreach (ZipArchiveEntry entry in zip.Select(entryPath))
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            matched = true;
            counts += await VerifyZipEntryAsync(entry, path, null);
        }

        if (entryPath is not null && !matched)
        {
            throw new FileNotFoundException($"No files matching '{entryPath}' were found in ZIP '{path}'.", path);
        }

        return counts;
    }

    private Task<VerifyCounts> VerifyZipEntryAsync(ZipArchiveEntry entry, string path, string? innerPath)
    {
        // Zip entries are sequential; buffer the entry once.
        string entryPath = Path.Combine(path, PathPattern.ToDisplay(entry.FullName));

        return ReportAsync(entryPath, async () =>
        {
            // The buffered copy is seekable, which signature detection and the repeated Parse both
            // need.
            using var data = await FileObject.BufferAsync(entry, context.CancellationToken);
            // Recursing through VerifyAsync lets nested PAK or ZIP files inside a ZIP be verified
            // too.
            return await VerifyAsync(data, entryPath, innerPath);
        });
    }

    private async Task<VerifyCounts> VerifyGbxAsync(Func<Task<Gbx>> parse)
    {
        Gbx gbx = await parse();
        var counts = Parsed(gbx);

        if (roundTrip)
        {
            // A second, independent parse is saved so that the first result stays untouched for
            // comparison.
            Gbx toSave = await parse();

            await CheckRoundTripAsync(gbx, toSave, context.CancellationToken);
        }

        return counts;
    }

    private static async Task CheckRoundTripAsync(Gbx original, Gbx toSave, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var reparsedMemory = new MemoryStream();

        toSave.Save(reparsedMemory);
        reparsedMemory.Position = 0;

        var settings = original.ReadSettings;
        // The saved output is compared as written, so the reparse must not apply the decryption
        // used for the source.
        settings.EncryptionInitializer = null;
        Gbx reparsed = await Gbx.ParseAsync(reparsedMemory, settings, cancellationToken);
        string? difference = GbxPropertyComparer.FindDifference(original, reparsed, cancellationToken);

        if (difference is not null)
        {
            throw new InvalidDataException($"Round trip changed {difference}");
        }
    }

    /// <summary>
    /// A Gbx whose root class has no body reader loads with a null Node; that counts as a failure,
    /// not a parse.
    /// </summary>
    private static VerifyCounts Parsed(Gbx gbx) => gbx.Node is not null
        ? new(parsed: 1)
        : throw new NotSupportedException($"Root class 0x{gbx.Header.ClassId:X8} is not supported (its body was not parsed).");

    private async Task<VerifyCounts> ReportAsync(string path, Func<Task<VerifyCounts>> verify)
    {
        try
        {
            return await verify();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The message is put on one line and escaped, so each failure stays a single report
            // line.
            await context.Console.WriteLineAsync(CliConsole.Escape($"{path}: {e.GetType().Name}: {e.Message.ReplaceLineEndings(" ")}"));
            return new(failed: 1);
        }
    }
}
