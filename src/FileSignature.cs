/*
 * Classifies a stream by its leading bytes, then rewinds it so the parser reads from byte 0; the
 * stream must be seekable.
 */
namespace GbxCLI;

internal static class FileSignature
{
    public static async Task<FileKind> ReadAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var signature = new byte[/* NadeoPak */ 8];
        // Short files are not an error: a 2-byte file yields a 2-byte span, which matches no
        // signature and gives Unknown.
        var length = await stream.ReadAtLeastAsync(signature, signature.Length, throwOnEndOfStream: false, cancellationToken);

        stream.Position = 0;

        return Detect(signature.AsSpan(0, length));
    }

    /// <summary>The format of a Gbx, a NadeoPak (PAK) or a ZIP archive (signature PK\x03\x04, PK\x05\x06 or PK\x07\x08), else Unknown.</summary>
    public static FileKind Detect(ReadOnlySpan<byte> signature) => signature switch
    {
        var s when s.StartsWith("GBX"u8) => FileKind.Gbx,
        var s when s.StartsWith("NadeoPak"u8) => FileKind.Pak,
        var s when s.StartsWith("PK\x03\x04"u8) || s.StartsWith("PK\x05\x06"u8) || s.StartsWith("PK\x07\x08"u8) => FileKind.Zip,
        _ => FileKind.Unknown,
    };
}
