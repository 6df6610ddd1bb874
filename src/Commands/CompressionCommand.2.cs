namespace GbxCLI.Commands;

internal static class CompressionCommand
{
    public static async Task RunAsync(IEnumerator<string> args, CliContext context, bool compress)
    {
        // The name is used both for the help text and for error messages.
        var commandName = compress ? "compress" : "decompress";

        string? inputPath = null;
        string? outputPath = null;
        // A backup is made unless --no-backup is given.
        var backup = true;

        while (args.MoveNext())
        {
            var argument = args.Current;
            switch (argument)
            {
                case "-h" or "--help":
                    await CliHelp.WriteCommandAsync(context.Console, commandName);
                    return;
                case "-o" or "--output":
                    if (outputPath is not null)
                    {
                        throw new ArgumentException("Output can only be specified once.");
                    }
                    outputPath = args.NextValue("--output");
                    break;
                case "--no-backup":
                    backup = false;
                    break;
                default:
                    if (inputPath is null)
                    {
                        inputPath = argument;
                    }
                    else
                    {
                        throw ArgumentExtensions.Unexpected(commandName, argument);
                    }
                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(inputPath))
        {
            throw ArgumentExtensions.MissingInput(commandName);
        }

        if (outputPath is null)
        {
            // Without -o, the input file is rewritten in place, and a backup of it is kept if
            // backups are enabled.
            outputPath = inputPath;
        }

        // The input is opened inside the write callback, so it is read while the output is being
        // produced. The returned backup path is null when no backup was written.
        var backupPath = await OutputFile.WriteAsync(outputPath, async (destination, cancellationToken) =>
        {
            await using var input = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            if (compress)
            {
                await GBX.NET.Gbx.CompressAsync(input, destination, cancellationToken);
            }
            else
            {
                await GBX.NET.Gbx.DecompressAsync(input, destination, cancellationToken);
            }
        }, backup, context.CancellationToken);

        await context.Console.WriteLineAsync($"$4c4Written:$z {CliConsole.Escape(outputPath)}");
        if (backupPath is not null)
        {
            await context.Console.WriteLineAsync($"$4c4Backup:$z {CliConsole.Escape(backupPath)}");
        }
    }
}
