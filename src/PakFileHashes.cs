/*
 * Resolves PAK entry names that are stored as hashes. A stored name, or its end after a readable
 * folder prefix, can be MD5.Compute136 of a backslash path; the known paths come from the
 * PakFileNames.txt resource, one path a line.
 */
using System.Text.RegularExpressions;
using GBX.NET.Crypto;

namespace GbxCLI;

internal static partial class PakFileHashes
{
    private static readonly Lazy<Dictionary<string, string>> known = new(LoadKnown);

    /// <summary>Whether the last part of the path is a hash.</summary>
    public static bool IsHash(string path) => HashPattern().IsMatch(LastPart(path));

    /// <summary>The known path of a hashed name, or the name as it is.</summary>
    public static string ResolvePath(string stored)
    {
        var name = LastPart(stored);
        return IsHash(stored) && known.Value.TryGetValue(name, out var path)
            ? PathPattern.Normalize(stored[..^name.Length] + path)
            : stored;
    }

    private static string LastPart(string path) => path[(PathPattern.Normalize(path).LastIndexOf('/') + 1)..];

    /// <summary>Every known path and each of its ends after a folder, by hash.</summary>
    private static Dictionary<string, string> LoadKnown()
    {
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var stream = typeof(PakFileHashes).Assembly.GetManifestResourceStream("PakFileNames.txt");
        using var reader = new StreamReader(stream!);

        while (reader.ReadLine() is { } line)
        {
            var path = line.Trim().Replace('/', '\\');
            for (var start = 0; path.Length > 0; start = path.IndexOf('\\', start) + 1)
            {
                hashes.TryAdd(MD5.Compute136(path[start..]), path[start..]);
                if (path.IndexOf('\\', start) < 0)
                {
                    break;
                }
            }
        }

        return hashes;
    }

    [GeneratedRegex("^[0-9A-Fa-f]{34}$")]
    private static partial Regex HashPattern();
}
