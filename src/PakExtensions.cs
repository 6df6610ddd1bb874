/*
 * Looks up PAK entries by wildcard, exact path or hashed path. Select resolves and sorts every
 * entry, then tries wildcard matching, the exact stored key, the exact resolved path and finally
 * hashed suffixes, in that order. Find builds on Select and rejects multiple matches.
 */
using GBX.NET.Crypto;
using GBX.NET.PAK;

namespace GbxCLI;

internal static class PakExtensions
{
    public static IEnumerable<PakEntry> Select(this Pak pak, string? pattern)
    {
        // Ordinal sorting on resolved path, then stored path, gives a stable order for listings
        // and error messages.
        var entries = pak.Files
            .Select(pair => new PakEntry(pair.Key, PakFileHashes.ResolvePath(pair.Key), pair.Value))
            .OrderBy(entry => entry.Path, StringComparer.Ordinal)
            .ThenBy(entry => entry.StoredPath, StringComparer.Ordinal)
            .ToArray();
        if (pattern is null)
        {
            return entries;
        }

        if (PathPattern.HasWildcard(pattern))
        {
            return entries.Where(entry =>
                PathPattern.Matches(pattern, entry.StoredPath) ||
                PathPattern.Matches(pattern, entry.Path));
        }

        // A stored-key match wins over a resolved-path match. Resolved paths are tried only when
        // no stored key equals the pattern.
        var exact = entries.Where(entry => PathPattern.Equal(entry.StoredPath, pattern)).ToArray();
        if (exact.Length == 0)
        {
            exact = entries.Where(entry => PathPattern.Equal(entry.Path, pattern)).ToArray();
        }

        if (exact.Length > 0)
        {
            return exact;
        }

        var hashes = GetHashedSuffixes(PathPattern.Normalize(pattern));
        return entries.Where(entry => hashes.Contains(entry.StoredPath));
    }

    public static PakEntry? Find(this Pak pak, string pattern)
    {
        // Up to eleven matches are taken. More than one throws, and the message lists at most ten
        // stored paths.
        var matches = pak.Select(pattern).Take(11).ToArray();
        if (matches.Length > 1)
        {
            throw new InvalidDataException(
                $"PAK entry '{pattern}' is ambiguous. Specify a full path or stored hash. Matches include: " +
                string.Join(", ", matches.Take(10).Select(entry => entry.StoredPath)));
        }

        return matches.FirstOrDefault();
    }

    public static void EnsureIndex(this Pak pak, bool hasKey)
    {
        if (pak.IsHeaderPrivate && !hasKey)
        {
            throw new InvalidDataException(
                "The PAK file index is unavailable because the private header requires a matching key.");
        }
    }

    private static HashSet<string> GetHashedSuffixes(string path)
    {
        var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var start = 0;
        while (start < path.Length)
        {
            // Each prefix stays plain and the rest is hashed with backslashes. So 'a/b' yields
            // hash('a\b') and 'a/' + hash('b'), and an empty path yields no hashes.
            hashes.Add(path[..start] + MD5.Compute136(path[start..].Replace('/', '\\')));

            var separator = path.IndexOf('/', start);
            if (separator < 0)
            {
                break;
            }

            start = separator + 1;
        }

        return hashes;
    }
}
