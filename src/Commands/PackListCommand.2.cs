using System.IO.Compression;
using GBX.NET;
using GBX.NET.PAK;

namespace GbxCLI.Commands;

internal static class PackListCommand
{
    public static async Task RunAsync(IEnumerator<string> args, CliContext context)
    {
        string? archivePath = null;
        bool? resolved = null;

        while (args.MoveNext()) switch (args.Current)
        {
            case "-h" or "--help":
                await CliHelp.WriteCommandAsync(context.Console, "pack");
                return;
            case "--resolved" or "--unresolved":
                var requestedResolved = args.Current is "--resolved";
                if (resolved is { } previousResolved && previousResolved != requestedResolved) throw new ArgumentException("The --resolved and --unresolved options cannot be combined.");
                resolved = requestedResolved;
                break;
            default:
                if (archivePath is not null) throw ArgumentExtensions.Unexpected("pack list", args.Current);
                archivePath = args.Current;
                break;
        }

        if (string.IsNullOrWhiteSpace(archivePath))
            throw ArgumentExtensions.MissingInput("pack list");

        var file = await FileObject.OpenArchiveAsync(archivePath, context.CancellationToken);
        await using (file)
        {
            // Both archive types expose a display path and logical resolution status. No raw entry
            // data is opened or parsed here.
            var entries = file.Value switch
            {
                ZipArchive zip => zip.Select(file.EntryPattern).Select(entry => (entry.FullName, true)),
                Pak pak => pak.Select(file.EntryPattern).Select(entry => (entry.Path, entry.IsResolved)),
                _ => throw new InvalidOperationException("Unexpected archive type."),
            };

            var matched = false;
            foreach (var (path, entryResolved) in entries)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                // The flag is set before the resolved filter on purpose. Entries that matched the
                // pattern but were filtered out by --resolved do not cause a "not found" error.
                matched = true;
                if (resolved is { } wanted && entryResolved != wanted) continue;
                await context.Output.WriteLineAsync(PathPattern.ToDisplay(path));
            }

            // The error is raised only when a pattern was given. An empty archive listed without a
            // pattern prints nothing and succeeds.
            if (file.EntryPattern is not null && !matched)
                throw new FileNotFoundException($"No files matching '{file.EntryPattern}' were found in '{file.Name}'.");
        }
    }
}
