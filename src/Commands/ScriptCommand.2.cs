namespace GbxCLI.Commands;

internal static class ScriptCommand
{
    public static async Task RunAsync(IEnumerator<string> args, CliContext context)
    {
        string? scriptPath = null;
        var arguments = new List<string>();

        while (args.MoveNext()) switch (args.Current)
        {
            // This case comes first, so once the script path is known every later token, including
            // "-h" and "--", goes to the script as an argument.
            case { } argument when scriptPath is not null:
                arguments.Add(argument);
                break;
            case "-h" or "--help":
                await CliHelp.WriteCommandAsync(context.Console, "script");
                return;
            // "--" makes the next token the script path even if it starts with "-".
            case "--":
                scriptPath = args.NextValue(args.Current);
                break;
            case { } unexpected when unexpected.StartsWith('-'):
                throw ArgumentExtensions.Unexpected("script", unexpected);
            default:
                scriptPath = args.Current;
                break;
        }

        if (string.IsNullOrWhiteSpace(scriptPath))
            throw new ArgumentException("Missing C# script file for script.");

        // The full path is passed to the session, presumably so the script's location does not
        // depend on the working directory.
        var fullPath = Path.GetFullPath(scriptPath);
        var source = await File.ReadAllTextAsync(fullPath, context.CancellationToken);
        var session = new CSharpSession(new ScriptGlobals([.. arguments], context.Output), fullPath);
        await session.EvaluateAsync(source, context.CancellationToken);
    }
}
