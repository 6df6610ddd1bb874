/*
 * Opens a PAK and says whether its key is available. This build holds no PAK keys, so a private
 * header opens without its file list; a PAK whose header is not private needs no key.
 */
using GBX.NET.PAK;

namespace GbxCLI;

internal static class PakLoader
{
    public static async Task<(Pak Pak, bool HasKey)> ParseAsync(Stream stream, string name, CancellationToken cancellationToken)
    {
        try
        {
            var pak = await Pak.ParseAsync(stream, key: null, cancellationToken);
            return (pak, !pak.IsHeaderPrivate);
        }
        catch (EndOfStreamException ex)
        {
            throw new InvalidDataException($"PAK '{name}' ends early.", ex);
        }
    }
}
