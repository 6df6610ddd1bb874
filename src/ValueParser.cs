/*
 * Turns command-line text into a value of a requested type. Parse tries the null keyword, strings,
 * enums, booleans and numbers in that order, then a static Parse method on the type. Failing
 * those, it tries a constructor, splitting the text on commas and parsing each piece recursively
 * through Parse. Rejected text is reported as a FormatException built by Invalid, and types that
 * cannot be set from text raise NotSupportedException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;

namespace GbxCLI;

/// <summary>Parses CLI text into the scalar types supported by GBX.NET.</summary>
internal static class ValueParser
{
    private const string RootedJustification =
        "GBX.NET and TmEssentials are rooted with TrimmerRootAssembly, so their constructors and Parse methods are kept.";

    public const string Null = "null";

    public static object? Parse(string text, Type type)
    {
        var underlying = Nullable.GetUnderlyingType(type);
        // The text "null" yields null only for Nullable<T> and for reference types other than
        // string. For string it stays as text, and for a plain int it falls through to number
        // parsing.
        if (text == Null && type != typeof(string) && (type.IsValueType is false || underlying is not null))
        {
            return null;
        }
        type = underlying ?? type;

        if (type == typeof(string)) return text;
        if (type.IsEnum) return ParseEnum(text, type);
        if (type == typeof(bool)) return bool.TryParse(text, out var value) ? value : throw Invalid(text, type, "Use true or false.");
        if (type.IsPrimitive || type == typeof(decimal)) return ParseNumber(text, type);
        // String is IEnumerable, which is why it is returned above, before this check rejects
        // collections.
        if (type.IsAbstract || type.IsArray || type == typeof(object) || typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
        {
            throw new NotSupportedException($"A {ValueFormatter.GetTypeName(type)} cannot be set from text.");
        }

        var parse = FindParseMethod(type);
        return parse is not null ? InvokeParse(parse, text, type) : Construct(text, type);
    }

    private static object ParseEnum(string text, Type type)
    {
        // Non-flags enums must name a defined value, so numeric text such as "42", which
        // Enum.TryParse accepts, is rejected unless 42 is a member. Flags enums accept
        // combinations such as "A, B".
        if (Enum.TryParse(type, text, true, out var value) && (type.IsDefined(typeof(FlagsAttribute), false) || Enum.IsDefined(type, value)))
        {
            return value!;
        }
        throw Invalid(text, type, $"Use one of: {string.Join(", ", Enum.GetNames(type))}.");
    }

    private static object ParseNumber(string text, Type type)
    {
        try
        {
            // Hex text is read as a ulong and then converted: "0xFF" gives 255 as a byte, while
            // "0x1FF" overflows a byte and is reported through Invalid. The char type skips the
            // hex path.
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && type != typeof(char)
                ? Convert.ChangeType(ulong.Parse(text.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
        {
            throw Invalid(text, type, e.Message);
        }
    }

    [UnconditionalSuppressMessage("Trimming", "IL2070", Justification = RootedJustification)]
    private static MethodInfo? FindParseMethod(Type type)
    {
        // Checking the return type means only a Parse method that returns this type is used, and
        // the overload that takes a culture wins over Parse(string).
        var method = type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, [typeof(string), typeof(IFormatProvider)]);
        if (method?.ReturnType == type)
        {
            return method;
        }
        method = type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, [typeof(string)]);
        return method?.ReturnType == type ? method : null;
    }

    private static object? InvokeParse(MethodInfo parse, string text, Type type)
    {
        try
        {
            // Exceptions from the parse method arrive wrapped, and their inner message becomes the
            // hint.
            return parse.Invoke(null, parse.GetParameters().Length == 2 ? [text, CultureInfo.InvariantCulture] : [text]);
        }
        catch (TargetInvocationException e) when (e.InnerException is { Message: var reason })
        {
            throw Invalid(text, type, reason);
        }
    }

    [UnconditionalSuppressMessage("Trimming", "IL2070", Justification = RootedJustification)]
    private static object Construct(string text, Type type)
    {
        var parts = text.Split(',', StringSplitOptions.TrimEntries);
        // Parameterless constructors are left out, and so are constructors with any parameter of
        // the type itself.
        var constructors = type.GetConstructors().Where(constructor => constructor.GetParameters() is { Length: > 0 } parameters
            && parameters.All(parameter => parameter.ParameterType != type)).ToArray();
        // Only constructors whose parameter count equals the piece count are tried, and those
        // whose first parameter is not a string are tried first. For example, "1, 2, 3" tries
        // three-parameter constructors with the pieces "1", "2" and "3".
        var candidates = constructors.Where(constructor => constructor.GetParameters().Length == parts.Length)
            .OrderBy(constructor => constructor.GetParameters()[0].ParameterType == typeof(string) ? 1 : 0)
            .ToList();

        Exception? error = null;
        foreach (var constructor in candidates)
        {
            try
            {
                var args = constructor.GetParameters().Select((parameter, i) => Parse(parts[i], parameter.ParameterType)).ToArray();
                return constructor.Invoke(args)!;
            }
            catch (Exception e) when (e is FormatException or NotSupportedException or TargetInvocationException)
            {
                // The last failure is kept so that its message can be reported if no candidate
                // succeeds.
                error = e is TargetInvocationException { InnerException: { } inner } ? inner : e;
            }
        }

        if (error is not null)
        {
            throw Invalid(text, type, error.Message);
        }
        // Reaching this point means no constructor had the right parameter count. With no usable
        // constructor at all, the type is unsupported; otherwise the hint lists the accepted
        // parameter names, such as "Use x,y,z or x,y".
        if (constructors.Length == 0)
        {
            throw new NotSupportedException($"A {ValueFormatter.GetTypeName(type)} cannot be set from text.");
        }
        var accepted = constructors.Select(constructor => string.Join(",", constructor.GetParameters().Select(parameter => parameter.Name!))).Distinct();
        throw Invalid(text, type, $"Use {string.Join(" or ", accepted)}.");
    }

    private static FormatException Invalid(string text, Type type, string hint)
        => new($"'{text}' is not a valid {ValueFormatter.GetTypeName(type)}. {hint}");
}
