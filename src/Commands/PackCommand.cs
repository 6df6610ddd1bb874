/*
 * Reads the first argument as the pack subcommand and hands the same enumerator to the list,
 * extract or verify handler, which reads the remaining arguments. Help is available here, and
 * anything else throws.
 */
using GBX.NET.PAK;

namespace GbxCLI.Commands;

internal static class PackCommand
{
    public static async Task RunAsync(IEnumerator<string> args, CliContext context)
    {
        // With no subcommand at all, the command throws rather than showing help.
        if (!args.MoveNext())
        {
            throw new ArgumentException("Missing command for pack: list, extract or verify. Use gbx pack --help for usage.");
        }

        switch (args.Current)
        {
            case "-h" or "--help":
                await CliHelp.WriteCommandAsync(context.Console, "pack");
                return;
            case "list":
                await PackListCommand.RunAsync(args, context);
                return;
            case "extract":
                await PackExtractCommand.RunAsync(args, context);
                return;
            case "verify":
                await VerifyCommand.RunAsync(args, context);
                return;
            default:
                throw ArgumentExtensions.Unexpected("pack", args.Current);
        }
    }
}
