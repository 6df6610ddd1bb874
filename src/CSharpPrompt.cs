/*
 * Runs an interactive loop over one opened file. Each input line either leaves the prompt (q or
 * end of input), saves the file with optional flags, or is evaluated as C# in a session that keeps
 * earlier declarations. Results are printed through ConsoleValueWriter. Compile errors and runtime
 * exceptions are printed and the loop continues; only cancellation escapes it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis.Scripting;

namespace GbxCLI;

internal static class CSharpPrompt
{
    public static async Task RunAsync(CSharpSession session, FileObject file, CliContext context)
    {
        var console = context.Console;

        await console.WriteLineAsync("$888" + "C# prompt for " + CliConsole.Escape(file.InputPath) +
            ". Members of the opened " + ValueFormatter.GetTypeName(file.Value.GetType()) +
            " can be used directly. Enter save [path] to write a Gbx, or q to quit." + "$z");

        while (true)
        {
            await console.WriteAsync("$888>$z ");
            var line = await context.Input.ReadLineAsync(context.CancellationToken);

            // A null line means input has ended, and it ends the prompt the same way q does.
            if (line is null || line.Trim() == "q")
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            if (line.Trim() is "save" || line.Trim().StartsWith("save ", StringComparison.Ordinal))
            {
                // Slicing off the four letters of save leaves the rest, such as " --force
                // out.Gbx", or an empty string for a bare save.
                await SaveAsync(file, line.Trim()[4..], context);
                continue;
            }

            try
            {
                var result = await session.EvaluateAsync(line, context.CancellationToken);

                // A statement has no result (GBX.NET's Set* methods return void), but C# may report null
                // for an expression that does return a value, e.g. a null ref.Node.
                if (result is not null || !line.TrimEnd().EndsWith(';'))
                {
                    await new ConsoleValueWriter(console) { HasExternalReferences = ValueInspector.HasExternalReferences(file.Value) }.WriteResultAsync(result);
                }
            }
            catch (CompilationErrorException ex)
            {
                foreach (var error in ex.Diagnostics)
                {
                    await console.WriteLineAsync("$f44" + CliConsole.Escape(error.ToString()) + "$z");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                await console.WriteLineAsync("$f44" + ex.GetType().Name + ":" + "$z" + " " + CliConsole.Escape(ex.Message));
            }
        }
    }

    private static async Task SaveAsync(FileObject file, string arguments, CliContext context)
    {
        string? path = null;
        var backup = true;
        var force = false;

        var remaining = arguments.Trim();
        // Leading --force and --no-backup flags are consumed in any order until a word is neither
        // of them. For "--no-backup --force out.Gbx", backup becomes false, force becomes true and
        // the remaining text is "out.Gbx".
        while (remaining.Split(' ', 2) is [var argument, ..] option && argument is "--force" or "--no-backup")
        {
            switch (argument)
            {
                case "--force": force = true; break;
                case "--no-backup": backup = false; break;
            }

            remaining = option.Length == 2 ? option[1].TrimStart() : "";
        }

        path = Cli.CleanPath(remaining);
        // An empty path becomes null, so the file is written back to its input path.
        path = path is null or { Length: 0 } ? null : path;

        try
        {
            await CheckedGbxWriter.WriteAsync(file.GetWritableGbx(path), path ?? file.InputPath, context.Console, backup, force, context.CancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await context.Console.WriteLineAsync("$f44" + "error:" + "$z" + " " + CliConsole.Escape(ex.Message));
        }
    }
}
