/*
 * Takes a C# script path, collects every later argument for the script, and evaluates the file's
 * text. The arguments, output writer and cancellation token are passed in as the script's globals.
 */
using GBX.NET;

namespace GbxCLI.Commands;

internal static class ScriptCommand
{
	public static async Task RunAsync(IEnumerator<string> args, CliContext context)
	{
		string? scriptPath = null;
		var arguments = new List<string>();

		while (args.MoveNext())
		{
			switch (args.Current)
			{
				// Help and "--" are only options before the script path; after it they are passed
				// to the script unchanged. "--" lets a path starting with '-' be given.
				case "-h" when scriptPath is null:
				case "--help" when scriptPath is null:
					await CliHelp.WriteCommandAsync(context.Console, "script");
					return;
				case "--" when scriptPath is null:
					scriptPath = args.NextValue("--");
					break;
				default:
					if (scriptPath is null)
					{
						if (args.Current.StartsWith('-'))
						{
							throw ArgumentExtensions.Unexpected("script", args.Current);
						}

						scriptPath = args.Current;
					}
					else
					{
						arguments.Add(args.Current);
					}
					break;
			}
		}

		if (string.IsNullOrWhiteSpace(scriptPath))
		{
			throw new ArgumentException("Missing C# script file for script.");
		}

		var fullPath = Path.GetFullPath(scriptPath);
		var code = await File.ReadAllTextAsync(fullPath, context.CancellationToken);
		var session = new CSharpSession(
			new ScriptGlobals(arguments.ToArray(), context.Output, context.CancellationToken),
			fullPath);
		await session.EvaluateAsync(code, context.CancellationToken);
	}
}
