namespace GbxCLI.Commands;

internal static class PackCommand
{
    public static async Task RunAsync(IEnumerator<string> args, CliContext context)
    {
        // A subcommand is required. The remaining arguments go to that subcommand's own parser.
        if (!args.MoveNext())
        {
            throw new ArgumentException("Missing command for pack: list, extract or verify. Use gbx pack --help for usage.");
        }
        var argument = args.Current;
        switch (argument)
        {
            case "-h" or "--help":
                await CliHelp.WriteCommandAsync(context.Console, "pack");
                break;
            case "list":
                await PackListCommand.RunAsync(args, context);
                break;
            case "extract":
                await PackExtractCommand.RunAsync(args, context);
                break;
            case "verify":
                await VerifyCommand.RunAsync(args, context);
                break;
            default:
                throw ArgumentExtensions.Unexpected("pack", argument);
        }
    }
}
