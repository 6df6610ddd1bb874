/*
 * Entry point of the command-line app. It fixes the invariant culture, hooks Ctrl+C to
 * cancellation, registers the LZO and ZLib codecs, builds a CliContext and dispatches the first
 * argument to a command or to the inspect path. Any exception is written to the error writer as
 * one formatted line and gives exit code 1, while success gives 0. With no arguments, an
 * interactive console gets a menu that reads paths in a loop, and a non-interactive run gets the
 * help.
 */
using System.Globalization;
using System.Reflection;
using GBX.NET;
using GbxCLI.Commands;

namespace GbxCLI;

internal static partial class Cli {
    /// <summary>
    /// This overload reads from TextReader.Null and forces a non-interactive run, so the menu and
    /// the pause before closing never ask for input.
    /// </summary>
    public static Task<int> RunAsync(string[] args, TextWriter output, TextWriter error) {
        return RunAsync(args, TextReader.Null, output, error, interactive: false);
    }

    /// <summary>
    /// When interactive is null, it is true only if the reader and writers are the real,
    /// unredirected console streams.
    /// </summary>
    public static async Task<int> RunAsync(
        string[] args,
        TextReader input,
        TextWriter output,
        TextWriter error,
        bool? interactive = null
    ) {
        // With the process culture set to invariant, number and text formatting in the output does
        // not depend on the machine's locale.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;

        // This token is the run-wide one given to the context. Cancelling it ends the whole run,
        // not just one operation.
        using var cancellationTokenSource = new CancellationTokenSource();
        CliContext? context = null;
        ConsoleCancelEventHandler cancelEvent = (_, e) => {
            // Ctrl+C interrupts the current operation. Press it again when idle to leave the app.
            if (context?.TryCancelOperation() == true) {
                e.Cancel = true;
                return;
            }

            // When idle, the first press sees IsCancellationRequested false, so e.Cancel is true:
            // the process stays alive and the run unwinds through the token. A second press finds
            // the token already cancelled, sets e.Cancel to false and lets the process terminate.
            e.Cancel = !cancellationTokenSource.IsCancellationRequested;
            cancellationTokenSource.Cancel();
        };

        // The handler is removed in finally, so repeated RunAsync calls in one process don't stack
        // handlers that hold disposed token sources.
        Console.CancelKeyPress += cancelEvent;

        try {
            // The codecs are static on Gbx, so they are set once before any command runs.
            Gbx.LZO = new GBX.NET.LZO.Lzo();
            Gbx.ZLib = new GBX.NET.ZLib.ZLib();
            // The context is assigned before the command runs so the cancel handler and the catch
            // block can reach it. If construction throws, it stays null and no pause happens.
            context = new(
                input,
                output,
                interactive ?? IsConsole(input, output),
                cancellationTokenSource.Token
            );
            await RunCoreAsync(args, context);
            return 0;
        } catch (Exception ex) {
            // The message is escaped so that a $ in it is shown as is and not read as a format
            // code.
            await CliConsole.Create(error).WriteLineAsync($"$f44gbx:$z {CliConsole.Escape(ex.Message)}");

            // A shortcut or menu launch owns the console; keep the message visible in that case.
            if (context is not null && context.PauseOnError) {
                await WaitForEnterToCloseAsync(context);
            }

            return 1;
        } finally {
            Console.CancelKeyPress -= cancelEvent;
        }
    }

    /// <summary>
    /// Each command gets the same enumerator, still positioned on the command name, and reads its
    /// own remaining arguments from it.
    /// </summary>
    private static async Task RunCoreAsync(string[] args, CliContext context) {
        using var argsEnumerator = ((IEnumerable<string>)args).GetEnumerator();
        if (!argsEnumerator.MoveNext()) {
            // The shortcut runs with no arguments, so own the parent console before the menu writes.
            context.PauseOnError = context.IsInteractive && ConsoleMode.OwnsConsoleWindow();
            await RunWithoutArgumentsAsync(context);
            return;
        }

        var command = argsEnumerator.Current;

        switch (command) {
            case "-h":
            case "--help":
                await CliHelp.WriteAsync(context.Console);
                break;
            case "-v" or "--version":
                // Distribution comes from assembly metadata, so it is escaped in case it contains
                // a $.
                await context.Console.WriteLineAsync(
                    $"gbx {CliConsole.Escape("8c839df")} $888({CliConsole.Escape(Distribution)})$z"
                );
                break;
            case "inspect" or "parse":
                await InspectCommand.RunAsync(argsEnumerator, context);
                break;
            case "eval":
                await EvalCommand.RunAsync(argsEnumerator, context);
                break;
            case "script":
                await ScriptCommand.RunAsync(argsEnumerator, context);
                break;
            case "verify":
                await VerifyCommand.RunAsync(argsEnumerator, context);
                break;
            case "pack":
                await PackCommand.RunAsync(argsEnumerator, context);
                break;
            case "compress":
                await CompressionCommand.RunAsync(argsEnumerator, context, compress: true);
                break;
            case "decompress":
                await CompressionCommand.RunAsync(argsEnumerator, context, compress: false);
                break;
            default:
                // Shortcuts and files dragged onto the app use the same inspect path.
                if (FileObject.TrySplit(command, out _, out _)) {
                    // As in the no-argument case, a window that owns its console is paused on
                    // error.
                    context.PauseOnError = context.IsInteractive && ConsoleMode.OwnsConsoleWindow();
                    // The command name is itself the path, so it is passed explicitly because no
                    // inspect keyword comes before it.
                    await InspectCommand.RunAsync(argsEnumerator, context, command);
                    break;
                }

                throw new ArgumentException($"Unknown command: {command}. Use --help for usage.");
        }
    }

    /// <summary>
    /// Normalises a typed or dropped path. For example, "  &amp; 'My Map.Gbx' " is trimmed to
    /// "&amp; 'My Map.Gbx'", loses the "&amp; " prefix to become "'My Map.Gbx'", and then loses its
    /// quotes to become My Map.Gbx. A null input gives null, and a whitespace-only input gives "".
    /// </summary>
    internal static string? CleanPath(string? line) {
        if (line is null) {
            return null;
        }

        var value = line.Trim();

        if (value.StartsWith("& ")) {
            value = value[2..].TrimStart();
        }

        // Quotes are removed only when both ends match, so "a' is kept as is. A single quote
        // character on its own is also kept, since it needs a length of 2.
        if (value.Length >= 2 && value[0] is '"' or '\'' && value[^1] == value[0]) {
            value = value[1..^1];
        }

        return value;
    }

    /// <summary>
    /// The start menu of a run without arguments: each line is a path to open as gbx &lt;path&gt;
    /// does, until an empty line or end of input. Without a console there is nothing to ask, so the
    /// help is written instead.
    /// </summary>
    private static async Task RunWithoutArgumentsAsync(CliContext context) {
        if (!context.IsInteractive) {
            await CliHelp.WriteAsync(context.Console);
            return;
        }

        while (true) {
            await context.Console.WriteAsync("$888Drop or enter the path of a Gbx, PAK or ZIP file, or an empty line to quit:$z ");
            // End of input gives null and an empty line gives "", and both end the menu.
            var path = CleanPath(await context.Input.ReadLineAsync(context.CancellationToken));

            if (string.IsNullOrEmpty(path)) {
                return;
            }

            // A wrong path is reported and asked again, so the menu window stays useful.
            try {
                // An empty enumerator passes no options, and the path is given explicitly.
                await InspectCommand.RunAsync(Enumerable.Empty<string>().GetEnumerator(), context, path);
            } catch (Exception ex) when (ex is not OperationCanceledException) {
                await context.Console.WriteLineAsync($"$f44gbx:$z {CliConsole.Escape(ex.Message)}");
            }
        }
    }

    private static async Task WaitForEnterToCloseAsync(CliContext context) {
        await context.Console.WriteAsync("\n$888Press Enter to close this window.$z");

        // A reader other than the real console, or redirected input, is waited on by reading a
        // single line.
        if (!ReferenceEquals(context.Input, Console.In) || Console.IsInputRedirected) {
            try {
                await context.Input.ReadLineAsync(context.CancellationToken);
            } catch (OperationCanceledException) {
                // Closing is complete.
            }
        } else {
            // On the real console, keys are polled every 50 ms so that a cancelled token can end
            // the wait. Console.ReadKey alone would block until a key is pressed.
            while (!context.CancellationToken.IsCancellationRequested) {
                if (!Console.KeyAvailable) {
                    await Task.Delay(50);
                    continue;
                }

                // Keys other than Enter are read without echo and ignored, and the wait goes on.
                if (Console.ReadKey(intercept: true).Key == ConsoleKey.Enter) {
                    break;
                }
            }
        }

        // This ends the prompt line, which was written without a newline.
        await context.Console.WriteLineAsync(string.Empty);
    }

    private static bool IsConsole(TextReader input, TextWriter output)
        => ReferenceEquals(input, Console.In) &&
           ReferenceEquals(output, Console.Out) &&
           !Console.IsInputRedirected &&
           !Console.IsOutputRedirected;

    /// <summary>
    /// The value is read once from the CliDistribution assembly metadata. If that attribute is
    /// missing or its value is null, it is "standalone".
    /// </summary>
    public static string Distribution { get; } = (typeof(Cli).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(attribute => attribute.Key == "CliDistribution")
        ?.Value) ?? "standalone";
}
