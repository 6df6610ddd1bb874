/*
 * Runs an edit over each Gbx file that GbxBatch enumerates from a path, one at a time, printing a
 * line per file and then a summary. RunAsync checks the output options and opens each item. Items
 * that open as null are skipped, and exceptions other than cancellation count as failures without
 * stopping the batch. ProcessAsync either reports the edit's text or, with write options, decides
 * whether the file changed, saves it and writes it. The counters feed GetSummary.
 */
using System.IO;

namespace GbxCLI;

/// <summary>
/// Drives a set of selected Gbx files through an edit function, evaluating each and optionally
/// writing the results back. Per-file details and a summary are written as they arise.
///
/// Files are processed one at a time and are never held in memory in bulk.
/// </summary>
internal sealed class GbxBatchRunner(CliContext context, GbxBatchWrite? write)
{
	private readonly CliContext context = context;
	private readonly GbxBatchWrite? write = write;

	private CliConsole Console => context.Console;

	private int evaluated;
	private int changed;
	private int unchanged;
	private int failed;
	private int skipped;

	public async Task RunAsync(string path, Func<GBX.NET.Gbx, CancellationToken, Task<GbxBatchEdit>> edit)
	{
		// Rejected before enumerating, because writing in place would target a file inside the
		// archive; dry runs and runs with -o may still read from archives.
		if (write is { OutputDirectory: null, DryRun: false } && GbxBatch.IsInArchive(path))
		{
			throw new InvalidOperationException("Gbx files inside an archive cannot be written back to the archive. Use -o to write them to a folder.");
		}

		string? root = null;
		if (write?.OutputDirectory is { } directory)
		{
			if (File.Exists(directory))
			{
				throw new IOException($"Cannot write to '{directory}', because it is a file. With a folder or pattern, -o is a folder.");
			}
			root = OutputFile.GetRoot(directory);
		}

		var selected = 0;

		await foreach (var item in GbxBatch.EnumerateAsync(path, context.CancellationToken))
		{
			context.CancellationToken.ThrowIfCancellationRequested();
			selected++;
			try
			{
				var gbx = await item.OpenAsync(context.CancellationToken);

				if (gbx is null)
				{
					skipped++;
					continue;
				}

				await ProcessAsync(item, gbx, edit, root);
			}
			catch (Exception e) when (e is not OperationCanceledException)
			{
				failed++;
				await WriteLineAsync(item, $"$f44{e.GetType().Name}:$z {CliConsole.Escape(e.Message.ReplaceLineEndings(" "))}");
			}
		}
		// selected also counts skipped and failed items, so this fires only when the path matched
		// nothing at all.
		if (selected == 0)
		{
			throw new FileNotFoundException($"No Gbx files were found for '{path}'.", path);
		}

		await Console.WriteLineAsync(CliConsole.Escape(GetSummary()));

		// Thrown only after the summary, so the counts are still printed; cancellation instead
		// propagates out of the loop at once.
		if (failed > 0)
		{
			throw new InvalidDataException($"{failed} Gbx files failed.");
		}
	}

	private async Task ProcessAsync(GbxBatchItem item, GBX.NET.Gbx gbx, Func<GBX.NET.Gbx, CancellationToken, Task<GbxBatchEdit>> edit, string? root)
	{
		// A second, separate read taken before edit runs, because edit may modify gbx in place; it
		// is the baseline for the comparisons below.
		var original = write is { CompareWithOriginal: true } ? await item.OpenAsync(context.CancellationToken) : null;
		var result = await edit(gbx, context.CancellationToken);

		// Interactive runs just evaluate and describe.
		if (write is not { } writeOptions)
		{
			evaluated++;
			await WriteLineAsync(item, CliConsole.Escape(result.Text ?? string.Empty));
			return;
		}

		// The edit's own Changed flag takes precedence; only when it is null is the original
		// compared with the edited gbx.
		var difference = result.Changed ?? GbxPropertyComparer.FindDifference(original!, gbx, context.CancellationToken) is not null;

		if (!difference)
		{
			unchanged++;
			await WriteLineAsync(item, "$888unchanged$z");
			return;
		}

		// Serialized even on dry runs, so a dry run still raises any save exception and reports
		// the Difference warning.
		var saved = await CheckedGbxWriter.SaveAsync(gbx, writeOptions.Force, context.CancellationToken);

		if (!writeOptions.DryRun)
		{
			// Without -o the source file is overwritten; otherwise its relative path is kept under
			// the output root.
			var destination = root is null ? item.FilePath : OutputFile.GetDestination(root, item.RelativePath);
			Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
			await CheckedGbxWriter.WriteDataAsync(saved.Data, destination, writeOptions.Backup, context.CancellationToken);
		}

		changed++;
		var verb = writeOptions.DryRun ? "would change" : "changed";
		var operation = result.Text ?? DescribeChanges(original, saved.Reparsed ?? gbx);
		var description = operation is null ? "" : $" ({operation})";
		var warning = saved.Difference is null ? "" : $"$f44 warning:$z {CliConsole.Escape("writing anyway, although " + saved.Difference)}";
		await WriteLineAsync(item, $"$4c4{verb}$z{CliConsole.Escape(description)}{warning}");
	}

	private string? DescribeChanges(GBX.NET.Gbx? original, GBX.NET.Gbx saved)
	{
		if (original is null)
		{
			return null;
		}

		// Asking for 4 while showing 3 reveals whether more exist: with five differences, four
		// come back, three are listed and ", ..." is appended.
		var differences = GbxPropertyComparer.FindDifferences(original, saved, limit: 4, cancellationToken: context.CancellationToken);

		if (differences.Count is 0)
		{
			return null;
		}

		return string.Join(", ", differences.Take(3)) +
			(differences.Count > 3 ? ", ..." : "");
	}

	private Task WriteLineAsync(GbxBatchItem item, string text) =>
		Console.WriteLineAsync($"{CliConsole.Escape(item.DisplayPath)}: {text}");

	private string GetSummary()
	{
		var details = $"{failed} failed; {skipped} non-Gbx files skipped.";

		// A null write falls to the discard arm, which gives the evaluate-only summary.
		return write switch
		{
			{ DryRun: false } => $"Changed {changed} Gbx files; {unchanged} unchanged; {details}",
			{ DryRun: true } => $"{changed} Gbx files would change; {unchanged} unchanged; {details} Dry run, so nothing was written.",
			_ => $"Evaluated {evaluated} Gbx files; {details}",
		};
	}
}
