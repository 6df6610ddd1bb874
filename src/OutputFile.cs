namespace GbxCLI;

internal static class OutputFile
{
    /// <summary>
    /// Writes to a unique temporary file first, so a failed write never truncates the existing
    /// file. Returns the backup path, or null when none was made.
    /// </summary>
    public static async Task<string?> WriteAsync(
        string path,
        Func<Stream, CancellationToken, Task> write,
        bool backup = true,
        CancellationToken cancellationToken = default)
    {
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            // CreateNew fails rather than overwrite if the temporary name already exists.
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

            // File.Replace requires an existing destination, so a new file is moved into place
            // instead.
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
            // Any failure removes the partial temporary file, and the original exception is
            // rethrown.
            TryDelete(temporaryPath);
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException) { }
    }
}
