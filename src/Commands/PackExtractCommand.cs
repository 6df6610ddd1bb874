/*
 * Holds the pieces that extract archive entries to disk: it chooses a default output folder name
 * and checks every planned destination path against the other destinations and against files and
 * folders already on disk. It also copies one entry's data from a zip or pak archive.
 * GetDestinations throws on the first conflict it finds, so a clash is reported before its array
 * is returned. Pak entries that parse as Gbx are written from a re-save of the parsed file, and
 * all other pak entries are written from their raw bytes.
 */
using System.IO.Compression;
using GBX.NET;
using GBX.NET.PAK;

namespace GbxCLI.Commands;

internal static class PackExtractCommand
{
	/// <summary>
	/// Read once and reused, so each call to GetDefaultDirectoryName can reject a TitleId that
	/// cannot be a single folder name.
	/// </summary>
	private static readonly char[] invalidFileNameChars = Path.GetInvalidFileNameChars();

	private enum ExistingFiles
	{
		Fail,
		Overwrite,
		Skip,
	}

	/// <summary>
	/// GetDestinations dereferences Path with no null check, so every entry passed to it must have
	/// a path.
	/// </summary>
	private sealed record ExtractEntry(string? Path, Func<Stream, CancellationToken, Task> CopyAsync);

	/// <summary>
	/// Linux compares paths case-sensitively; elsewhere "A.gbx" and "a.gbx" count as the same
	/// destination and are reported as a collision.
	/// </summary>
	private static StringComparer PathComparer =>
		OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

	public static async Task RunAsync(IEnumerator<string> args, CliContext context)
	{
		string? archivePath = null;
		string? directoryPath = null;
		string? filePattern = null;
		var existingFiles = ExistingFiles.Fail;

		while (args.MoveNext()) switch (args.Current)
		{
			case "-h" or "--help":
				await CliHelp.WriteCommandAsync(context.Console, "pack");
				return;
			case "-f" or "--file":
				filePattern = args.NextValue(args.Current);
				break;
			case "-o" or "--output":
				directoryPath = args.NextValue(args.Current);
				break;
			case "--overwrite":
				// Repeating the same option is allowed; only combining the two opposing ones is
				// rejected.
				if (existingFiles is ExistingFiles.Skip) throw ConflictingExistingOptions();
				existingFiles = ExistingFiles.Overwrite;
				break;
			case "--skip-existing":
				if (existingFiles is ExistingFiles.Overwrite) throw ConflictingExistingOptions();
				existingFiles = ExistingFiles.Skip;
				break;
			case { } unexpected when unexpected.StartsWith('-'):
				throw ArgumentExtensions.Unexpected("pack extract", unexpected);
			default:
				if (archivePath is not null) throw ArgumentExtensions.Unexpected("pack extract", args.Current);
				archivePath = args.Current;
				break;
		}

		if (String.IsNullOrWhiteSpace(archivePath))
			throw ArgumentExtensions.MissingInput("pack extract");

		var file = await FileObject.OpenArchiveAsync(archivePath, context.CancellationToken);
		await using (file)
		{
			// An entry pattern in the archive path, such as A.pak/Media/*, selects like -f does.
			filePattern ??= file.EntryPattern;
			var unstored = 0;
			IEnumerable<ExtractEntry> entries;
			switch (file.Value)
			{
				case ZipArchive zip:
					entries = zip.Select(filePattern).Select(entry =>
						new ExtractEntry(entry.FullName, (destination, cancellationToken) =>
							CopyZipEntryAsync(entry, destination, cancellationToken)));
					break;

				case Pak pak:
					var pakEntries = pak.Select(filePattern).ToArray();
					// Unstored entries have no data to copy. They are counted only so the summary
					// can report them, and they never reach path validation.
					unstored = pakEntries.Count(entry => entry.IsUnstored);
					entries = pakEntries.Where(entry => !entry.IsUnstored).Select(entry =>
						new ExtractEntry(entry.Path, (destination, cancellationToken) =>
							CopyPakEntryAsync(pak, entry, destination, cancellationToken)));
					break;

				default:
					throw new InvalidOperationException("Unexpected archive type.");
			}

			directoryPath ??= GetDefaultDirectoryName(file);

			// Validation is deliberately front-loaded so a bad path or existing file cannot leave
			// a half-extracted directory behind.
			var entryArray = entries.ToArray();
			var destinations = GetDestinations(directoryPath, entryArray, existingFiles);

			var extracted = 0;
			var failed = 0;
			var skipped = 0;
			for (var index = 0; index < entryArray.Length; index++)
			{
				context.CancellationToken.ThrowIfCancellationRequested();

				var entry = entryArray[index];
				var (destinationPath, destinationExists) = destinations[index];
				// Existence was recorded during validation, not now, so a file created afterwards
				// is overwritten even with --skip-existing.
				if (destinationExists && existingFiles is ExistingFiles.Skip) { skipped++; continue; }

				try
				{
					var directory = Path.GetDirectoryName(destinationPath);
					if (directory is not null) Directory.CreateDirectory(directory);

					await using var destination = File.Create(destinationPath);
					await entry.CopyAsync(destination, context.CancellationToken);
					// Closing before counting makes a flush failure fall into the catch as a
					// failed entry rather than being reported as extracted. The later dispose from
					// await using does nothing more.
					destination.Close();
					extracted++;
					await context.Output.WriteLineAsync($" {PathPattern.ToDisplay(entry.Path)}");
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (Exception ex)
				{
					failed++;
					await context.Output.WriteLineAsync($" Failed: {PathPattern.ToDisplay(entry.Path)} - {ex.Message}");
				}
			}

			await context.Output.WriteLineAsync(GetSummary(directoryPath, extracted, failed, skipped, unstored));
		}
	}

	private static ArgumentException ConflictingExistingOptions() =>
		new("--overwrite and --skip-existing cannot be used together.");

	/// <summary>
	/// Only nonzero counts get a clause, for example (out, 3, 0, 2, 0) gives "Extracted 3 files to
	/// out; 2 existing files skipped.".
	/// </summary>
	private static string GetSummary(string directoryPath, int extracted, int failed, int skipped, int unstored)
	{
		var text = $"Extracted {extracted} files to {directoryPath}";
		if (failed > 0)
		{
			text += $"; {failed} failed";
		}

		if (skipped > 0)
		{
			text += $"; {skipped} existing files skipped";
		}

		if (unstored > 0)
		{
			text += $"; {unstored} entries without stored data skipped";
		}

		return text + ".";
	}

	/// <summary>
	/// A TitleId is used only when it is a non-blank, valid single name other than "." or "..".
	/// Otherwise the file name is cut at the first dot after its first character: "Maps.pak" gives
	/// "Maps", ".x.pak" gives ".x", and a name with no dot is kept whole.
	/// </summary>
	private static string GetDefaultDirectoryName(FileObject file)
	{
		if (file.Value is GBX.NET.PAK.Pak6 { TitleId: { } titleId } &&
			!string.IsNullOrWhiteSpace(titleId) &&
			titleId.IndexOfAny(invalidFileNameChars) < 0 &&
			titleId is not "." and not "..")
		{
			return titleId;
		}

		var index = file.Name.IndexOf('.', 1);
		return index <= 0 ? file.Name : file.Name[..index];
	}

	/// <summary>
	/// For each entry, in input order, returns its destination and whether a file already exists
	/// there.
	/// </summary>
	private static (string Path, bool Existing)[] GetDestinations(
		string directoryPath,
		IReadOnlyList<ExtractEntry> entries,
		ExistingFiles existing)
	{
		var root = OutputFile.GetRoot(directoryPath);
		var destinations = new (string Path, bool Existing)[entries.Count];
		var seen = new Dictionary<string, string>(PathComparer);
		var directories = new HashSet<string>(PathComparer);

		for (var i = 0; i < entries.Count; i++)
		{
			var path = entries[i].Path!;
			var destinationPath = OutputFile.GetDestination(root, path);
			// Two entries resolving to the same destination, such as case variants off Linux, are
			// rejected with both names.
			if (!seen.TryAdd(destinationPath, path))
			{
				throw new InvalidDataException(
					$"Entries '{seen[destinationPath]}' and '{path}' would both be extracted to '{destinationPath}'.");
			}

			if (Directory.Exists(destinationPath))
			{
				throw new IOException($"'{destinationPath}' already exists as a folder.");
			}

			var existingFile = File.Exists(destinationPath);
			if (existingFile && existing == ExistingFiles.Fail)
			{
				throw new IOException(
					$"'{destinationPath}' already exists. Use --overwrite or --skip-existing.");
			}

			// Walks parent folders up to the root, and HashSet.Add stops the walk at a folder
			// already checked for an earlier entry. This keeps each ancestor from being tested
			// twice, and a parent that exists as a file is an error.
			for (var directory = Path.GetDirectoryName(destinationPath);
				directory is not null && directory.Length >= root.Length && directories.Add(directory);
				directory = Path.GetDirectoryName(directory))
			{
				if (File.Exists(directory))
				{
					throw new IOException($"'{directory}' already exists as a file.");
				}
			}

			destinations[i] = (destinationPath, existingFile);
		}

		// Checked after the loop so the order does not matter: entries "a" and "a/b" fail
		// whichever comes first.
		var folderAndFile = seen.Keys.FirstOrDefault(directories.Contains);
		if (folderAndFile is not null)
		{
			throw new InvalidDataException(
				$"Entry '{seen[folderAndFile]}' would be extracted to '{folderAndFile}', which other entries need as a folder.");
		}

		return destinations;
	}

	private static async Task CopyZipEntryAsync(
		ZipArchiveEntry entry,
		Stream destination,
		CancellationToken cancellationToken)
	{
		await using var source = entry.Open();
		await source.CopyToAsync(destination, cancellationToken);
	}

	private static async Task CopyPakEntryAsync(
		GBX.NET.PAK.Pak pak,
		PakEntry entry,
		Stream destination,
		CancellationToken cancellationToken)
	{
		byte[]? saved = default;
		// Gbx entries are written from a successful re-save. If the check fails or TrySaveGbxAsync
		// returns null, the raw stored bytes are copied instead.
		if (await pak.CheckFileIsGbxAsync(entry.File, cancellationToken) &&
			(saved = await TrySaveGbxAsync(pak, entry, cancellationToken)) is not null)
		{
			await destination.WriteAsync(saved, cancellationToken);
			return;
		}

		// The buffer is sized from UncompressedSize, and ReadExactlyAsync throws if the stream
		// ends before filling it.
		var bytes = new byte[entry.File.UncompressedSize];
		await using (var source = await pak.OpenFileAsync(entry.File, cancellationToken))
		{
			await source.ReadExactlyAsync(bytes, cancellationToken);
		}

		await destination.WriteAsync(bytes, cancellationToken);
	}

	private static async Task<byte[]?> TrySaveGbxAsync(
		GBX.NET.PAK.Pak pak,
		PakEntry entry,
		CancellationToken cancellationToken)
	{
		try
		{
			var gbx = await pak.OpenGbxFileAsync(entry.File, cancellationToken: cancellationToken);
			// A missing node or a body that failed to parse returns null, so a partly parsed file
			// falls back to the raw copy.
			if (gbx.Node is null || gbx.Body.Exception is not null)
			{
				return default;
			}

			using var saved = new MemoryStream();
			gbx.Save(saved);
			return saved.ToArray();
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			return default;
		}
	}
}
