/*
 * Helpers for the command parsers: reading the value that must follow an option from the shared
 * argument enumerator, and building the errors for an unexpected argument or a missing input file.
 */
namespace GbxCLI;

internal static class ArgumentExtensions {
    public static string NextValue(this IEnumerator<string> args, string option) {
        // A blank value counts as missing, so "-o" as the last argument and "-o ''" fail the same
        // way.
        if (!args.MoveNext() || string.IsNullOrWhiteSpace(args.Current)) {
            throw new ArgumentException($"Missing value after {option}.");
        }

        return args.Current;
    }

    public static ArgumentException Unexpected(this string command, string arg)
        => new($"Unexpected argument for {command}: {arg}.");

    public static ArgumentException MissingInput(this string command)
        => new($"Missing input file for {command}.");
}
