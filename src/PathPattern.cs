/*
 * Compares archive entry paths and disk paths written with either separator. A pattern with * or ?
 * matches a whole path or its end at a folder boundary, and * also spans folders, so Media/* matches
 * everything under any Media folder. Comparisons ignore case, as game archives do.
 */
using System.Text.RegularExpressions;

namespace GbxCLI;

internal static class PathPattern
{
    /// <summary>Backslashes become slashes, so the length stays the same.</summary>
    public static string Normalize(string path) => path.Replace('\\', '/');

    public static bool HasWildcard(string pattern) => pattern.AsSpan().IndexOfAny('*', '?') >= 0;

    public static bool Matches(string pattern, string path)
    {
        var expression = Regex.Escape(Normalize(pattern).Trim('/')).Replace(@"\*", ".*").Replace(@"\?", "[^/]");
        return Regex.IsMatch(Normalize(path), $"^(?:.*/)?{expression}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    public static bool Equal(string left, string right) =>
        string.Equals(Normalize(left).Trim('/'), Normalize(right).Trim('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the path is the suffix or ends with it after a slash.</summary>
    public static bool EndsWith(string path, string suffix)
    {
        var normalizedPath = Normalize(path);
        var normalizedSuffix = Normalize(suffix).Trim('/');
        return Equal(normalizedPath, normalizedSuffix) ||
            normalizedPath.EndsWith("/" + normalizedSuffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The path with this system's folder separator.</summary>
    public static string ToDisplay(string path) => Normalize(path).Replace('/', Path.DirectorySeparatorChar);
}
