/*
 * Saves a Gbx the checked way: to memory first, then parsed again and compared with the Gbx that
 * was saved, so a save that would lose or change a value is refused unless forced. Writing goes
 * through OutputFile, which keeps a backup of a replaced file when asked.
 */
using GBX.NET;

namespace GbxCLI;

internal static class CheckedGbxWriter
{
    /// <summary>The saved bytes, the Gbx parsed from them, and the difference a forced save ignored.</summary>
    public sealed record SavedGbx(byte[] Data, Gbx Reparsed, string? Difference);

    /// <exception cref="InvalidDataException">The saved file reads back differently and force is off.</exception>
    public static async Task<SavedGbx> SaveAsync(Gbx gbx, bool force, CancellationToken cancellationToken)
    {
        using var memory = new MemoryStream();
        gbx.Save(memory);
        memory.Position = 0;

        // The saved bytes are not encrypted, so they are read back without decryption.
        var settings = gbx.ReadSettings;
        settings.EncryptionInitializer = null;
        var reparsed = await Gbx.ParseAsync(memory, settings, cancellationToken);

        var difference = GbxPropertyComparer.FindDifference(gbx, reparsed, cancellationToken);
        if (difference is not null && !force)
        {
            throw new InvalidDataException($"Saving would change {difference} Use --force to write anyway.");
        }

        return new SavedGbx(memory.ToArray(), reparsed, difference);
    }

    public static async Task WriteAsync(Gbx gbx, string path, CliConsole console, bool backup, bool force, CancellationToken cancellationToken)
    {
        var saved = await SaveAsync(gbx, force, cancellationToken);
        await WriteSavedAsync(saved, path, console, backup, cancellationToken);
    }

    public static async Task WriteSavedAsync(SavedGbx saved, string path, CliConsole console, bool backup, CancellationToken cancellationToken)
    {
        if (saved.Difference is not null)
        {
            await console.WriteLineAsync($"{CliConsole.Error}warning:{CliConsole.Reset} {CliConsole.Escape("writing anyway, although saving changes " + saved.Difference)}");
        }

        var backupPath = await WriteDataAsync(saved.Data, path, backup, cancellationToken);
        await console.WriteLineAsync($"{CliConsole.Written}Written:{CliConsole.Reset} {CliConsole.Escape(path)}");
        if (backupPath is not null)
        {
            await console.WriteLineAsync($"{CliConsole.Written}Backup:{CliConsole.Reset} {CliConsole.Escape(backupPath)}");
        }
    }

    /// <returns>The backup path, or null when none was made.</returns>
    public static Task<string?> WriteDataAsync(byte[] data, string path, bool backup, CancellationToken cancellationToken) =>
        OutputFile.WriteAsync(path, (destination, token) => destination.WriteAsync(data, token).AsTask(), backup, cancellationToken);
}
