/*
 * Prints a summary of one Gbx file, or opens the interactive browser on it. A caller that passes
 * inputPath starts in interactive mode, and any further plain argument is then rejected. The
 * browser runs only when the console is interactive; otherwise the summary is printed even with
 * -i.
 */
using GBX.NET;
using GbxCLI.Browsing;

namespace GbxCLI.Commands;

internal static class InspectCommand
{
    public static async Task RunAsync(IEnumerator<string> args, CliContext context, string? inputPath = null)
    {
        bool interactive = inputPath is not null;

        while (args.MoveNext())
        {
            switch (args.Current)
            {
                case "-h" or "--help":
                    await CliHelp.WriteCommandAsync(context.Console, "inspect");
                    return;
                case "-i" or "--interactive":
                    interactive = true;
                    break;
                case string value when inputPath is null:
                    inputPath = value;
                    break;
                case string value:
                    throw ArgumentExtensions.Unexpected("inspect", value);
            }
        }

        if (string.IsNullOrWhiteSpace(inputPath))
        {
            throw ArgumentExtensions.MissingInput("inspect");
        }

        // Falls back to the summary when -i is given but the console cannot be interactive.
        if (interactive && context.IsInteractive)
        {
            await Browser.RunAsync(inputPath, context);
            return;
        }

        await using var file = await FileObject.OpenAsync(inputPath, context.CancellationToken);
        await file.WriteSummaryAsync(context.Console);
    }
}
