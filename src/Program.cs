using System.Text;

internal class Program {
    /// <summary>
    /// The window stays open on errors only when the run owns its console, so the exit code is the
    /// only result a script or pipeline sees.
    /// </summary>
    private static async Task<int> Main(string[] args) {
        try {
            // Scripts write paths, IDs and titles that can use any character, so avoid the Windows ANSI fallback.
            Console.OutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        } catch (IOException) {
            // Some hosts expose a console-like stream that cannot change its encoding.
        }

        return await GbxCLI.Cli.RunAsync(args, Console.In, Console.Out, Console.Error);
    }
}
