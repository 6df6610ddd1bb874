/*
 * Lists the file categories the program tells apart.
 */
namespace GbxCLI;

internal enum FileKind
{
    /// <summary>
    /// First member, value zero, so default(FileKind) is Unknown.
    /// </summary>
    Unknown,
    Gbx,
    Pak,
    Zip,
}
