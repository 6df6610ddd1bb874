namespace GbxCLI.Commands;

internal static class EvalCommand
{
    public static async Task RunAsync(IEnumerator<string> args, CliContext context)
    {
        string? inputPath = null;
        var expressions = new List<string>();
        var interactive = false;

        while (args.MoveNext())
        {
            var argument = args.Current;
            // Help is recognised only before the input path. After that, "-h" is taken as an
            // expression.
            if (argument is "-h" or "--help" && inputPath is null)
            {
                await CliHelp.WriteCommandAsync(context.Console, "eval");
                return;
            }

            if (argument is "-i" or "--interactive")
            {
                interactive = true;
                continue;
            }

            if (inputPath is null)
            {
                inputPath = argument;
            }
            else
            {
                // Every argument after the input is a separate C# expression, run in order within
                // one session.
                if (string.IsNullOrWhiteSpace(argument))
                {
                    throw new ArgumentException("C# expressions for eval cannot be empty.");
                }
                expressions.Add(argument);
            }
        }

        if (string.IsNullOrWhiteSpace(inputPath))
        {
            throw ArgumentExtensions.MissingInput("eval");
        }

        // Interactive mode may have no expressions. Otherwise at least one is required.
        if (!interactive && expressions.Count == 0)
        {
            throw new ArgumentException("Missing C# expression for eval.");
        }

        await using var file = await FileObject.OpenAsync(inputPath, context.CancellationToken);
        var session = new CSharpSession(file.Value);

        foreach (var expression in expressions)
        {
            var result = await session.EvaluateAsync(expression, context.CancellationToken);
            // Output of node members depends on whether the file references other files.
            await new ConsoleValueWriter(context.Console) { HasExternalReferences = ValueInspector.HasExternalReferences(file.Value) }.WriteResultAsync(result);
        }

        if (interactive)
        {
            // The prompt reuses the same session, so state from the earlier expressions is kept.
            await CSharpPrompt.RunAsync(session, file, context);
        }
    }
}
