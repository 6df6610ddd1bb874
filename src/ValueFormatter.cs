/*
 * Turns arbitrary values into short one-line text for display and renders readable type names.
 * Describe chooses a summary by pattern order and falls back to DescribeOther, which formats with
 * the invariant culture. Clean escapes control characters and truncates long text, and GetTypeName
 * writes generic types in C#-like form.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GBX.NET;
using GBX.NET.Engines.MwFoundations;
using GBX.NET.Serialization.Chunking;

namespace GbxCLI;

internal static class ValueFormatter
{
    public const int TextLimit = 240;

    /// <summary>
    /// Order matters here. string and byte[] are matched before ICollection and IEnumerable, which
    /// they also implement, and null or embedded node references come before the general NodeRef
    /// case. A 40-byte array shows its count, then the hex of its first 32 bytes, then " ...".
    /// </summary>
    public static string Describe(object? value) => value switch
    {
        null => "(null)",
        string text => text.Length == 0 ? "\"\"" : text,
        byte[] bytes when bytes.Length == 0 => "0 bytes",
        byte[] bytes => $"{bytes.Length:N0} bytes (hex): {Convert.ToHexString(bytes.AsSpan(0, Math.Min(bytes.Length, 32)))}{(bytes.Length > 32 ? " ..." : "")}",
        NodeRef { Kind: NodeRefKind.Null } => "(null)",
        NodeRef { Kind: NodeRefKind.Embedded } => "Embedded node",
        NodeRef reference => $"{reference.Kind}, {reference.State}: {reference.Descriptor}",
        CMwNod node => node.GetType().Name,
        IChunk chunk => $"0x{chunk.Id:X8} ({chunk.GetType().Name}){(chunk is IVersionable vChunk ? $", version {vChunk.Version}" : "")}",
        ICollection collection => $"{collection.Count:N0} items",
        System.Collections.IEnumerable => "Collection",
        Exception exception => exception.Message,
        _ => DescribeOther(value)
    };

    private static string DescribeOther(object value)
    {
        var type = value.GetType();

        if (HasReferenceView(type))
        {
            return GetNestedTypeName(type);
        }

        // The current culture is switched as well, so ToString overrides that ignore the provider
        // still format invariantly. The finally block restores it even when formatting throws.
        var previousCulture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        try
        {
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            // Text equal to the type's full name is treated as the default object ToString and
            // replaced by the shorter type name.
            return text is null || text == type.ToString() ? GetNestedTypeName(type) : text is "" ? "\"\"" : text;
        }
        finally
        {
            CultureInfo.CurrentCulture = previousCulture;
        }
    }

    [UnconditionalSuppressMessage("Trimming", "IL2070", Justification = "GBX.NET is rooted with TrimmerRootAssembly, so the metadata of its members is kept.")]
    private static bool HasReferenceView(Type type) =>
        type.GetProperty("References", BindingFlags.Public | BindingFlags.Instance)?.PropertyType?.Name == "NodeRefView";

    private static string GetNestedTypeName(Type type) =>
        type.IsNested ? GetTypeName(type.DeclaringType!) + "." + GetTypeName(type) : GetTypeName(type);

    /// <summary>
    /// The limit applies after escaping, so a 300-character result becomes its first 240 characters
    /// plus " ... (300 characters)".
    /// </summary>
    public static string Clean(string text, int limit = TextLimit) => (text
        .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t").Replace("\u001b", "\\u001b")) switch
    {
        var line when line.Length > limit => $"{line[..limit]} ... ({line.Length:N0} characters)",
        var line => line
    };

    public static string GetTypeName(Type type)
    {
        // For List<int> the name is List`1, so the part before the backtick gets its arguments
        // appended, giving List<Int32>.
        var index = type.Name.IndexOf('`');

        if (type.IsGenericType && index >= 0)
        {
            var name = new System.Text.StringBuilder(type.Name[..index]);
            name.Append('<').AppendJoin(", ", type.GetGenericArguments().Select(GetTypeName)).Append('>');
            return name.ToString();
        }

        return type.Name;
    }
}
