/*
 * One batch entry: display, relative and optional disk paths, plus an opener that returns a parsed
 * Gbx or null.
 */
using GBX.NET;

namespace GbxCLI;

internal sealed record GbxBatchItem(
    string DisplayPath,
    string RelativePath,
    string? FilePath,
    Func<CancellationToken, Task<Gbx?>> OpenAsync);
