/*
 * Applies member=value assignments to one Gbx file or to a batch of files, printing each change.
 * For a single file, a dry run edits a readable copy and still runs the checked save, but writes
 * nothing. Otherwise the result goes to --output or back to the input path.
 */
using GBX.NET;

namespace GbxCLI.Commands;

internal static class SetCommand
{
	public static async Task RunAsync(IEnumerator<string> args, CliContext context)
	{
		string? inputPath = null;
		string? outputPath = null;
		var assignments = new List<(MemberPath Path, string Value)>();
		var dryRun = false;
		// Backups are on unless --no-backup is given.
		var backup = true;
		var force = false;

		while (args.MoveNext())
		{
			switch (args.Current)
			{
				case "-h":
				case "--help":
					await CliHelp.WriteCommandAsync(context.Console, "set");
					return;
				case "-o":
				case "--output":
					if (outputPath is not null)
					{
						throw new ArgumentException("Output can only be specified once.");
					}

					outputPath = args.NextValue("--output");
					break;
				case "-n":
				case "--dry-run":
					dryRun = true;
					break;
				case "--no-backup":
					backup = false;
					break;
				case "--force":
					force = true;
					break;
				default:
					// The first positional argument is the input; every later one must be an
					// assignment.
					if (inputPath is null)
					{
						inputPath = args.Current;
						break;
					}

					var assignment = args.Current;
					// Splits at the first '=', so values may contain '=': "Node.MapName=a=b" sets
					// "a=b". A missing '=' (-1) or empty name (0) is rejected. Only the name is
					// trimmed.
					var separator = assignment.IndexOf('=');
					if (separator <= 0)
					{
						throw new ArgumentException(
							$"Unexpected argument for set: {assignment}. Use <member>=<value>, such as Node.MapName=\"My map\".");
					}

					assignments.Add(
						(MemberPath.Parse(assignment[..separator].Trim()), assignment[(separator + 1)..]));
					break;
			}
		}

		if (string.IsNullOrWhiteSpace(inputPath))
		{
			throw ArgumentExtensions.MissingInput("set");
		}

		if (assignments.Count is 0)
		{
			throw new ArgumentException("Missing <member>=<value> for set.");
		}

		if (GbxBatch.IsBatch(inputPath))
		{
			var options = new GbxBatchWrite(outputPath, dryRun, backup, force, false);
			await new GbxBatchRunner(context, options).RunAsync(inputPath, (gbx, _) =>
				Task.FromResult(Assign(gbx, assignments)));
			return;
		}

		await using var file = await FileObject.OpenAsync(inputPath, context.CancellationToken);
		var gbx = dryRun ? file.GetGbx() : file.GetWritableGbx(outputPath);
		foreach (var (path, value) in assignments)
		{
			var change = path.Assign(gbx, value);
			await context.Console.WriteLineAsync(
				$"{"$888"}{CliConsole.Escape(change.Path)}:{"$z"} {Describe(change.OldValue)} {"$888"}->{"$z"} {Describe(change.NewValue)}");
		}

		if (dryRun)
		{
			// A dry run still goes through the checked save, so save errors surface without
			// touching disk.
			await CheckedGbxWriter.SaveAsync(gbx, force, context.CancellationToken);
			await context.Console.WriteLineAsync("$888Dry run, so nothing was written.$z");
			return;
		}

		// Without --output the input file itself is rewritten.
		await CheckedGbxWriter.WriteAsync(gbx, outputPath ?? file.InputPath, context.Console, backup, force,
			context.CancellationToken);
	}

	/// <summary>
	/// Drops assignments whose old and new values are equal by Equals. The remaining ones are
	/// joined into a summary like "Node.MapName: A -&gt; B", or null when nothing changed.
	/// </summary>
	private static GbxBatchEdit Assign(Gbx gbx, List<(MemberPath Path, string Value)> assignments)
	{
		var changes = assignments
			.Select(assignment => assignment.Path.Assign(gbx, assignment.Value))
			.Where(change => !Equals(change.OldValue, change.NewValue))
			.ToArray();
		return new(changes.Length > 0,
			changes.Length > 0 ? string.Join(", ",
				changes.Select(change => $"{change.Path}: {Format(change.OldValue)} -> {Format(change.NewValue)}")) : null);
	}

	/// <summary>
	/// Format gives the plain text used in batch summaries. Describe also escapes it for console
	/// lines, which use $ colour codes.
	/// </summary>
	private static string Format(object? value) => ValueFormatter.Clean(ValueFormatter.Describe(value), 240);
	private static string Describe(object? value) => CliConsole.Escape(Format(value));
}
