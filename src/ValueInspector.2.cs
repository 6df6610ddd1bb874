using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using GBX.NET.Engines.MwFoundations;

namespace GbxCLI;

/// <summary>
/// Splits values into scalars, which are printed whole, and composites, which are browsed member by
/// member or item by item.
/// </summary>
internal static class ValueInspector
{
    private const string RootedJustification = "GBX.NET, GBX.NET.PAK and TmEssentials are rooted with TrimmerRootAssembly, so the metadata of their members is kept.";
    private static readonly ConcurrentDictionary<Type, bool> scalarStructs = new();

    public static bool IsScalar(object value)
    {
        return value is string or byte[]
            || (value.GetType() is { IsValueType: true } type && IsScalarStruct(type));
    }

    private static bool IsScalarStruct(Type type)
    {
        // Results are cached per type, because the reflection walk runs again for every value of a
        // struct type.
        return scalarStructs.GetOrAdd(type, static (type) => IsScalarType(type, []));
    }

    [UnconditionalSuppressMessage("Trimming", "IL2070", Justification = RootedJustification)]
    private static bool IsScalarType(Type type, HashSet<Type> visiting)
    {
        // A nullable struct is judged by its underlying type, so int? counts as a scalar just as
        // int does.
        type = Nullable.GetUnderlyingType(type) ?? type;

        if (type.IsPrimitive || type.IsEnum || type.IsByRefLike || type == typeof(string) || type == typeof(byte[]) || type == typeof(decimal))
        {
            return true;
        }

        // A type already on the visiting set is treated as scalar, which ends the recursion on
        // self-referencing structs. A reference type reached through a member makes the whole
        // struct composite.
        if (!type.IsValueType || !visiting.Add(type))
        {
            return type.IsValueType;
        }

        // A struct is scalar only when every public non-indexed property and every public field is
        // scalar too. A struct with no such members is therefore scalar.
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(static (property) => property.GetIndexParameters().Length == 0)
            .Select(static (property) => property.PropertyType)
            .Concat(type.GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Select(static (field) => field.FieldType))
            .All((memberType) => IsScalarType(memberType, visiting));
    }

    /// <summary>
    /// Scalars have no members. Collections are listed as indexed items, and everything else as
    /// named public members.
    /// </summary>
    public static IEnumerable<InspectorMember> GetMembers(object value, bool useStoredReferences = true, bool hasExternalReferences = true)
    {
        if (IsScalar(value))
        {
            return [];
        }

        if (value is IEnumerable collection)
        {
            // For node reference lists, the stored references are listed instead of the resolved
            // nodes, unless the caller asks for resolved values.
            var itemSource = useStoredReferences && value is GBX.NET.INodeRefList nodeRefList
                ? nodeRefList.EnumerateReferences()
                : collection;

            return GetItems(itemSource);
        }

        return GetObjectMembers(value, useStoredReferences, hasExternalReferences);
    }

    /// <summary>
    /// Anything that is not a Gbx counts as possibly having external references. A Gbx counts only
    /// when its reference table lists at least one file or resource.
    /// </summary>
    public static bool HasExternalReferences(object? file)
    {
        return file is not GBX.NET.Gbx gbx
            || gbx.RefTable is { } refTable
                && (refTable.Files.Count > 0 || refTable.Resources.Count > 0);
    }

    private static IEnumerable<InspectorMember> GetItems(IEnumerable collection)
    {
        var index = 0;
        foreach (var item in collection)
        {
            yield return new InspectorMember($"[{index++}]", item);
        }
    }

    [UnconditionalSuppressMessage("Trimming", "IL2075", Justification = RootedJustification)]
    private static IEnumerable<InspectorMember> GetObjectMembers(object value, bool useStoredReferences, bool hasExternalReferences)
    {
        // The ordinal dictionary and TryAdd keep the most derived member when a base type declares
        // the same name.
        var members = new Dictionary<string, MemberInfo>(StringComparer.Ordinal);

        for (var type = value.GetType(); type is not null; type = type.BaseType)
        {
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (property.GetMethod?.IsPublic == true && property.GetIndexParameters().Length == 0)
                {
                    members.TryAdd(property.Name, property);
                }
            }

            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                members.TryAdd(field.Name, field);
            }
        }

        // The value's "References" property, when present, stands in for members of the same name.
        // That way stored references are shown rather than loaded nodes.
        var referenceView = useStoredReferences
            ? members.TryGetValue("References", out var referencesMember) && referencesMember is PropertyInfo referencesProperty
                ? referencesProperty.GetValue(value)
                : null
            : null;

        foreach (var member in members.Values.OrderBy(static (member) => member.Name, StringComparer.Ordinal))
        {
            if (referenceView is not null && member.Name == "References")
            {
                continue;
            }

            var viewProperty = referenceView?.GetType().GetProperty(member.Name);

            var type = member is PropertyInfo property
                ? property.PropertyType
                : ((FieldInfo)member).FieldType;

            // A node-typed or read-only property that is neither stored nor an auto property may
            // resolve external files or do heavy work, so it is labelled instead of read. This
            // only happens when the file has external references.
            if (hasExternalReferences
                && referenceView is not null
                && viewProperty is null
                && member is PropertyInfo propertyInfo
                && (typeof(CMwNod).IsAssignableFrom(type) || propertyInfo.SetMethod is null)
                && member.Name is not ("Chunks" or "GameVersion")
                && !IsAutoProperty(propertyInfo))
            {
                yield return new InspectorMember(
                    member.Name,
                    "(computed; inspect with gbx eval)");
                continue;
            }

            object? memberValue = null;
            string? error = null;

            try
            {
                memberValue = viewProperty is null
                    ? member is PropertyInfo readableProperty
                        ? readableProperty.GetValue(value)
                        : ((FieldInfo)member).GetValue(value)
                    : viewProperty.GetValue(referenceView!);
            }
            catch (Exception ex)
            {
                // Reflection wraps getter exceptions in TargetInvocationException, so the inner
                // message is shown instead. A failing member still yields an entry carrying the
                // error.
                var innerException = ex is TargetInvocationException { InnerException: { } target } ? target : ex;
                error = innerException.Message;
            }

            yield return new InspectorMember(
                member.Name,
                memberValue,
                error,
                member.IsDefined(typeof(GBX.NET.Attributes.SupportsFormattingAttribute), inherit: true));
        }
    }

    [UnconditionalSuppressMessage("Trimming", "IL2075", Justification = RootedJustification)]
    private static bool IsAutoProperty(PropertyInfo property)
    {
        // This relies on the compiler's backing field naming for auto properties. It only looks at
        // the declaring type.
        return property.DeclaringType?.GetField($"<{property.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic) is not null;
    }
}
