using System.IO.Compression;

namespace GbxCLI;

internal static class ZipArchiveExtensions
{
    /// <summary>
    /// Directory entries, whose names end in '/', are skipped. Results are ordered by normalized
    /// path. An exact match wins, and only when there is none does a suffix match apply.
    /// </summary>
    public static IEnumerable<ZipArchiveEntry> Select(this ZipArchive archive, string? pattern)
    {
        var entries = archive.Entries
            .Where(static (entry) => !entry.FullName.EndsWith('/'))
            .OrderBy(static (entry) => PathPattern.Normalize(entry.FullName), StringComparer.Ordinal);

        if (pattern is null)
        {
            return entries;
        }

        if (PathPattern.HasWildcard(pattern))
        {
            return entries.Where((entry) => PathPattern.Matches(pattern, entry.FullName));
        }

        var exactMatches = entries
            .Where((entry) => PathPattern.Equal(entry.FullName, pattern))
            .ToArray();

        return exactMatches.Length > 0
            ? exactMatches
            : entries.Where((entry) => PathPattern.EndsWith(entry.FullName, pattern));
    }

    /// <summary>
    /// Splits a path into an entry inside the zip and a path within that entry. For example,
    /// "a/b.zip/x/y" is tried as "a/b.zip/x/y" first, then "a/b.zip/x", then "a/b.zip", until
    /// exactly one entry matches.
    /// </summary>
    public static (ZipArchiveEntry Entry, string? InnerPath)? Find(this ZipArchive archive, string path, bool requireInnerPath = false)
    {
        var normalized = PathPattern.Normalize(path).Trim('/');
        var firstWildcard = normalized.AsSpan().IndexOfAny('*', '?');
        // The entry part must end before the first wildcard, at the last '/' preceding it.
        var entryEnd = firstWildcard < 0 ? normalized.Length : normalized.LastIndexOf('/', firstWildcard);

        if (requireInnerPath && entryEnd == normalized.Length)
        {
            // When an inner path is required, the whole path cannot be the entry, so the search
            // starts at the parent.
            entryEnd = normalized.LastIndexOf('/');
        }

        while (entryEnd > 0)
        {
            var archivePath = normalized[..entryEnd];
            // Taking 11 is enough to report ambiguity while listing up to 10 names.
            var matches = archive.Select(archivePath).Take(11).ToArray();

            if (matches.Length > 1)
            {
                throw Ambiguous(archivePath, matches);
            }
            if (matches.Length == 1)
            {
                return (matches[0], entryEnd < normalized.Length ? normalized[(entryEnd + 1)..] : null);
            }

            entryEnd = normalized.LastIndexOf('/', entryEnd - 1);
        }

        return null;
    }

    public static InvalidDataException Ambiguous(string pattern, IReadOnlyCollection<ZipArchiveEntry> matches)
    {
        return new InvalidDataException($"ZIP entry '{pattern}' is ambiguous. Specify a full path. Matches include: {string.Join(", ", matches.Take(10).Select(static (entry) => entry.FullName))}");
    }
}
