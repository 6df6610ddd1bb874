/*
 * Writes text that carries $ format codes, turning the codes into ANSI colours when the target is
 * an unredirected console that accepts them, and stripping them otherwise.
 */
namespace GbxCLI;

internal sealed class CliConsole {
    public const string Label = "$888";
    public const string Heading = "$o$0cf";
    public const string Written = "$4c4";
    public const string Error = "$f44";
    public const string Reset = "$z";
    // The browser's names for the same colours.
    public const string Dim = Label;
    public const string Muted = Label;
    public const string Header = Heading;
    public const string Accent = Heading;
    public const string ErrorColor = Error;

    public CliConsole(TextWriter writer, bool colors) {
        Writer = writer;
        Colors = colors;
    }

    public TextWriter Writer { get; }
    public bool Colors { get; }

    public static CliConsole Create(TextWriter writer) {
        var error = ReferenceEquals(writer, Console.Error);
        // Colours need three things: the matching standard stream must not be redirected, NO_COLOR
        // must be unset or empty, and virtual terminal mode must be enabled. Any other writer gets
        // no colours. Because the checks short-circuit, terminal mode is only touched after the
        // first two pass.
        var colors = (error
                ? !Console.IsErrorRedirected
                : ReferenceEquals(writer, Console.Out) && !Console.IsOutputRedirected) &&
                     string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NO_COLOR")) &&
                     ConsoleMode.TryEnableVirtualTerminal(error);

        return new(writer, colors);
    }

    /// <summary>
    /// Doubling each $ makes the text appear literally after formatting, for example "a$b" becomes
    /// "a$$b".
    /// </summary>
    public static string Escape(string text) => text.Replace("$", "$$");

    public string Formatted(string text) => Colors ? text : Escape(text);

    public Task WriteLineAsync(string text) => Writer.WriteLineAsync(Format(text));

    public Task WriteAsync(string text) => Writer.WriteAsync(Format(text));

    public string Format(string text) {
        if (!Colors) {
            return TmEssentials.TextFormatter.Deformat(text);
        }

        // Malformed codes fall back to plain deformatted text instead of failing the write.
        try {
            return TmEssentials.TextFormatter.FormatAnsi(text);
        } catch (FormatException) {
            return TmEssentials.TextFormatter.Deformat(text);
        }
    }
}
