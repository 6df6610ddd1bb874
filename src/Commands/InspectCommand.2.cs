namespace GbxCLI.Commands;

internal static class InspectCommand
{
    public static async Task RunAsync(IEnumerator<string> args, CliContext context, string? inputPath = null)
    {
        // A preset input path starts the command in interactive mode.
        var interactive = inputPath is not null;

        while (args.MoveNext())
        {
            var argument = args.Current;
            switch (argument)
            {
                case "-h" or "--help":
                    await CliHelp.WriteCommandAsync(context.Console, "inspect");
                    return;
                case "-i" or "--interactive":
                    interactive = true;
                    break;
                default:
                    if (inputPath is null)
                    {
                        inputPath = argument;
                    }
                    else
                    {
                        throw ArgumentExtensions.Unexpected("inspect", argument);
                    }
                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(inputPath))
        {
            throw ArgumentExtensions.MissingInput("inspect");
        }
        // The browser is used only when the console is interactive. Otherwise the command falls
        // back to printing the summary.
        if (interactive && context.IsInteractive)
        {
            await GbxCLI.Browsing.Browser.RunAsync(inputPath, context);
            return;
        }

        await using var file = await FileObject.OpenAsync(inputPath, context.CancellationToken);
        await file.WriteSummaryAsync(context.Console);
    }
}
