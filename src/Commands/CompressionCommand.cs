/*
 * Rewrites a file in compressed or decompressed form through GBX.NET, in place unless an output
 * path is given. Arguments are parsed first. OutputFile.WriteAsync then hands a destination stream
 * to a callback that streams the input through Gbx.CompressAsync or DecompressAsync, and the
 * written path and any backup path are printed.
 */
namespace GbxCLI.Commands;

/// <summary>Compresses and decompresses Gbx files.</summary>
internal static class CompressionCommand
{
    public static async Task RunAsync(IEnumerator<string> args, CliContext context, bool compress)
    {
        var commandName = compress ? "compress" : "decompress";
        string? inputPath = null;
        string? outputPath = null;
        var createBackup = true;
        while (args.MoveNext())
        {
            switch (args.Current)
            {
                // Help returns at once, so nothing else is done whatever other arguments were
                // given.
                case "-h" or "--help": await CliHelp.WriteCommandAsync(context.Console, commandName); return;
                case "-o" or "--output":
                    if (outputPath is not null)
                    {
                        throw new ArgumentException("Output can only be specified once.");
                    }

                    outputPath = args.NextValue("--output");
                    break;
                case "--no-backup": createBackup = false; break;
                default:
                    // The first bare argument is the input, and a second one is rejected.
                    if (inputPath is null)
                    {
                        inputPath = args.Current;
                    }
                    else
                    {
                        throw commandName.Unexpected(args.Current);
                    }

                    break;
            }
        }
        if (string.IsNullOrWhiteSpace(inputPath)) { throw commandName.MissingInput(); }
        // Without --output, the input path is also the destination.
        outputPath ??= inputPath;

        var backupPath = await OutputFile.WriteAsync(outputPath, async (destination, cancellationToken) =>
        {
            // The input is opened inside the callback, so it is read only once OutputFile has
            // provided the destination.
            await using var input = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);
            if (compress)
            {
                await GBX.NET.Gbx.CompressAsync(input, destination, cancellationToken);
            }
            else
            {
                await GBX.NET.Gbx.DecompressAsync(input, destination, cancellationToken);
            }
        }, createBackup, context.CancellationToken);
        await context.Console.WriteLineAsync($"$4c4Written:$z {CliConsole.Escape(outputPath)}");

        // The createBackup flag is passed to WriteAsync, and a backup line is printed only when
        // WriteAsync returned a path.
        if (backupPath is not null)
        {
            await context.Console.WriteLineAsync($"$4c4Backup:$z {CliConsole.Escape(backupPath)}");
        }
    }
}
