/*
 * Picks entries out of a ZIP archive by path. Select filters the archive's file entries by a
 * pattern. Find uses Select to split a path into an entry part and a remaining inner path, trying
 * shorter prefixes until exactly one entry matches.
 */
using System.IO.Compression;

namespace GbxCLI;

/// <summary>ZIP archive selection helpers.</summary>
internal static class ZipArchiveExtensions
{
    public static IEnumerable<ZipArchiveEntry> Select(this ZipArchive archive, string? pattern)
    {
        // Directory entries, whose names end in '/', are excluded, and the results are ordered by
        // normalized name.
        var files = archive.Entries.Where(static entry => !entry.FullName.EndsWith('/'))
            .OrderBy(entry => PathPattern.Normalize(entry.FullName), StringComparer.Ordinal);
        if (pattern is null)
        {
            return files;
        }
        if (PathPattern.HasWildcard(pattern))
        {
            return files.Where(entry => PathPattern.Matches(pattern, entry.FullName));
        }

        var exact = files.Where(entry => PathPattern.Equal(entry.FullName, pattern)).ToArray();
        // An exact match wins, and only without one are entries matched by path suffix, which can
        // return several.
        return exact.Length > 0 ? exact : files.Where(entry => PathPattern.EndsWith(entry.FullName, pattern));
    }

    /// <summary>
    /// Splits a path into an entry inside the zip and a path within that entry. For example,
    /// "a/b.zip/x/y" is tried as "a/b.zip/x/y" first, then "a/b.zip/x", then "a/b.zip", until
    /// exactly one entry matches.
    /// </summary>
    public static (ZipArchiveEntry Entry, string? InnerPath)? Find(this ZipArchive archive, string path, bool requireInnerPath = false)
    {
        var normalized = PathPattern.Normalize(path).Trim('/');
        var wildcard = normalized.AsSpan().IndexOfAny('*', '?');
        // The first prefix tried stops before the segment that holds the first wildcard, and with
        // no wildcard it is the whole path.
        var split = wildcard < 0 ? normalized.Length : normalized.LastIndexOf('/', wildcard);

        // Callers interested in inner data need a second segment.
        if (requireInnerPath && split == normalized.Length)
        {
            // With no wildcard, this moves the split back one segment so that something is left as
            // the inner path.
            split = normalized.LastIndexOf('/');
        }

        while (split > 0)
        {
            var zipPath = normalized[..split];
            // Taking at most 11 entries is enough to detect ambiguity, and Ambiguous lists up to
            // 10 of them.
            var matches = archive.Select(zipPath).Take(11).ToArray();
            if (matches.Length > 1)
            {
                throw Ambiguous(zipPath, matches);
            }
            if (matches.Length == 1)
            {
                return (matches[0], split < normalized.Length ? normalized[(split + 1)..] : null);
            }
            // For example, "Maps/A.Map.Gbx/Chunks" first tries the whole path, then
            // "Maps/A.Map.Gbx", which is returned with the inner path "Chunks".
            split = normalized.LastIndexOf('/', split - 1);
        }
        return null;
    }

    public static InvalidDataException Ambiguous(string pattern, IReadOnlyCollection<ZipArchiveEntry> matches)
        => new($"ZIP entry '{pattern}' is ambiguous. Specify a full path. Matches include: {string.Join(", ", matches.Take(10).Select(entry => entry.FullName))}");
}
