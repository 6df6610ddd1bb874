/*
 * Lists the entry paths of a zip or pak archive, optionally keeping only resolved or only
 * unresolved pak entries. Arguments take one input file plus the filter flags. A pattern in the
 * input limits which entries are listed, and throws when it matches nothing.
 */
using System.IO.Compression;

namespace GbxCLI.Commands;

internal static class PackListCommand
{
	public static async Task RunAsync(IEnumerator<string> args, CliContext context)
	{
		string? file = null;
		bool? resolved = null;
		while (args.MoveNext())
		{
			switch (args.Current)
			{
				case "-h":
				case "--help":
					await CliHelp.WriteCommandAsync(context.Console, "pack");
					return;
				case "--resolved":
				case "--unresolved":
					var value = args.Current == "--resolved";
					// Repeating the same flag is allowed; only the opposite flag throws.
					if (resolved is { } current && current != value)
					{
						throw new ArgumentException("The --resolved and --unresolved options cannot be combined.");
					}

					resolved = value;
					break;
				default:
					if (file is null)
					{
						file = args.Current;
					}
					else
					{
						var unexpected = args.Current;
						throw ArgumentExtensions.Unexpected("pack list", unexpected);
					}
					break;
			}
		}

		if (string.IsNullOrWhiteSpace(file))
		{
			throw ArgumentExtensions.MissingInput("pack list");
		}

		await using var archive = await FileObject.OpenArchiveAsync(file, context.CancellationToken);
		var entries = archive.Value switch
		{
			ZipArchive zip => zip.Select(archive.EntryPattern).Select(entry => (entry.FullName, true)),
			GBX.NET.PAK.Pak pak => pak.Select(archive.EntryPattern).Select(entry => (entry.Path, entry.IsResolved)),
			_ => throw new InvalidOperationException("Unexpected archive type."),
		};
		var matched = false;
		foreach (var (path, isResolved) in entries)
		{
			context.CancellationToken.ThrowIfCancellationRequested();
			// Set before the resolved filter, so a pattern whose matches are all filtered out
			// prints nothing rather than throwing.
			matched = true;
			if (resolved is { } requireResolved && isResolved != requireResolved)
			{
				continue;
			}

			await context.Output.WriteLineAsync(PathPattern.ToDisplay(path));
		}

		if (archive.EntryPattern is not null && !matched)
		{
			throw new FileNotFoundException(
				$"No files matching '{archive.EntryPattern}' were found in '{archive.Name}'.");
		}
	}
}
