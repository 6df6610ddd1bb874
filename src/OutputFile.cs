/*
 * Writes output atomically and keeps archive entry paths inside an output folder. WriteAsync fills
 * a uniquely named temporary file beside the target, then moves or swaps it in, and deletes it if
 * any step throws. GetDestination expects a root produced by GetRoot.
 */
namespace GbxCLI;

internal static class OutputFile
{
    public static async Task<string?> WriteAsync(
        string path,
        Func<Stream, CancellationToken, Task> write,
        bool backup = true,
        CancellationToken cancellationToken = default)
    {
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            // The stream is disposed before the move so its handle is closed. CreateNew fails
            // rather than overwrite an existing file.
            await using (var destination = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                useAsync: true))
            {
                await write(destination, cancellationToken);
            }

            // With no existing file there is nothing to back up, so null is returned even when
            // backup is true.
            if (!File.Exists(path))
            {
                File.Move(temporaryPath, path);
                return null;
            }

            var backupPath = backup ? path + ".bak" : null;
            File.Replace(temporaryPath, path, backupPath);
            return backupPath;
        }
        catch
        {
            TryDelete(temporaryPath);
            throw;
        }
    }

    private static readonly char[] invalidFileNameChars = Path.GetInvalidFileNameChars();

    /// <summary>
    /// The full path of an output folder with one trailing separator, so the prefix check in
    /// GetDestination is exact: "/output/" matches "/output/a" but not "/output-other/a".
    /// </summary>
    public static string GetRoot(string directoryPath) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(directoryPath)) + Path.DirectorySeparatorChar;

    public static string GetDestination(string root, string entryPath)
    {
        var parts = PathPattern.Normalize(entryPath).Split('/');
        // Rooted paths, empty, '.' or '..' segments, and invalid file-name characters are all
        // rejected, so 'a/../b' fails before any joining.
        if (Path.IsPathRooted(entryPath) || parts.Any(part =>
            part is "" or "." or ".." || part.IndexOfAny(invalidFileNameChars) >= 0))
        {
            throw Unsafe(entryPath);
        }

        var destination = Path.GetFullPath(Path.Join([root, .. parts]));
        // This prefix check is a second guard, applied after GetFullPath has resolved the joined
        // path.
        if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw Unsafe(entryPath);
        return destination;
    }

    private static InvalidDataException Unsafe(string entryPath) =>
        new("Entry '" + entryPath + "' is not a safe relative file path.");

    private static void TryDelete(string path)
    {
        // Only I/O and access errors are swallowed, so a cleanup failure never replaces the
        // exception being rethrown.
        try { File.Delete(path); }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException) { }
    }
}
