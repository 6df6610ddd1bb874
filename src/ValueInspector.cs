/*
 * Reports the members of a loaded object as name/value pairs. Scalar values yield nothing,
 * collections yield "[i]" items, and other objects yield their public properties and fields sorted
 * by name. Whether a struct is scalar is decided by a recursive reflection walk whose result is
 * cached per type in a shared concurrent dictionary. When an object has a References property,
 * members with the same name are read from that view, and where external references exist some
 * computed members show a placeholder instead of being evaluated.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using GBX.NET;
using GBX.NET.Attributes;
using GBX.NET.Components;
using GBX.NET.Engines.MwFoundations;

namespace GbxCLI;

/// <summary>Enumerates members of live GBX.NET objects.</summary>
internal static class ValueInspector
{
    private const string RootedJustification =
        "GBX.NET, GBX.NET.PAK and TmEssentials are rooted with TrimmerRootAssembly, so the metadata of their members is kept.";

    /// <summary>
    /// Caches IsScalarType per struct type so that the reflection walk usually runs once per type.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, bool> scalarStructs = new();

    /// <summary>
    /// Strings and byte arrays count as scalar, and other reference types never do. A boxed
    /// KeyValuePair&lt;string, object&gt; is not scalar because its Value member has type object.
    /// </summary>
    public static bool IsScalar(object value)
        => value is string or byte[] || value.GetType() is { IsValueType: true } type && IsScalarStruct(type);

    private static bool IsScalarStruct(Type type)
        => scalarStructs.GetOrAdd(type, static a => IsScalarType(a, []));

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

        // A reference-typed member makes the struct non-scalar. A value type already in visiting
        // is answered true, which stops a struct whose property returns its own type from
        // recursing forever.
        if (!type.IsValueType || !visiting.Add(type))
        {
            return type.IsValueType;
        }

        // A struct with public float fields X, Y and Z has only primitive members, so it is
        // scalar. A struct with no public members is scalar too, because All over an empty
        // sequence is true.
        return type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(static property => property.GetIndexParameters().Length == 0).Select(static property => property.PropertyType)
            .Concat(type.GetFields(BindingFlags.Instance | BindingFlags.Public).Select(static field => field.FieldType))
            .All(memberType => IsScalarType(memberType, visiting));
    }

    public static IEnumerable<InspectorMember> GetMembers(object value, bool useStoredReferences = true, bool hasExternalReferences = true)
    {
        if (IsScalar(value))
        {
            return [];
        }
        if (value is IEnumerable collection)
        {
            // Node reference lists are enumerated by their stored references only when
            // useStoredReferences is set.
            return GetItems(useStoredReferences && collection is INodeRefList refs ? refs.EnumerateReferences() : collection);
        }

        return GetObjectMembers(value, useStoredReferences, hasExternalReferences);
    }

    /// <summary>
    /// A Gbx reports true only when its RefTable holds at least one file or resource, and any
    /// non-Gbx object reports true.
    /// </summary>
    public static bool HasExternalReferences(object file) => file is Gbx gbx
        ? gbx.RefTable is { } refTable && (refTable.Files.Count > 0 || refTable.Resources.Count > 0)
        : true;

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
        var members = new Dictionary<string, MemberInfo>(StringComparer.Ordinal);

        // Walking from the runtime type towards object and using TryAdd keeps the first name seen,
        // so a derived member hides a base member with the same name.
        for (var type = value.GetType(); type is not null; type = type.BaseType)
        {
            foreach (var property in type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public))
            {
                if (property.GetMethod?.IsPublic == true && property.GetIndexParameters().Length == 0)
                {
                    members.TryAdd(property.Name, property);
                }
            }

            foreach (var field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public))
            {
                members.TryAdd(field.Name, field);
            }
        }

        // The getter of the view runs outside the per-member try, so an exception from it ends the
        // enumeration.
        var referenceView = useStoredReferences && members.TryGetValue("References", out var references) && references is PropertyInfo referencesProperty
            ? referencesProperty.GetValue(value)
            : null;

        foreach (var member in members.Values.OrderBy(static member => member.Name, StringComparer.Ordinal))
        {
            if (referenceView is not null && member.Name == "References")
            {
                continue;
            }

            var referenceViewProperty = referenceView?.GetType().GetProperty(member.Name);
            var memberType = member is PropertyInfo accessorProperty ? accessorProperty.PropertyType : ((FieldInfo)member).FieldType;

            // A node-typed or read-only property can become a placeholder only when external
            // references exist and the view has no property of the same name.
            if (hasExternalReferences && referenceView is not null && referenceViewProperty is null)
            {
                if (member is PropertyInfo sourceProperty)
                {
                    if (typeof(CMwNod).IsAssignableFrom(memberType) || sourceProperty.SetMethod is null)
                    {
                        // Chunks and GameVersion break out of the switch and are read normally.
                        // Other non-auto properties get the placeholder without their getter
                        // running, while auto-properties fall through and are read.
                        switch (member.Name)
                        {
                            case "Chunks" or "GameVersion":
                                break;
                            case var name when !IsAutoProperty(sourceProperty):
                                yield return new InspectorMember(member.Name, "(computed; inspect with gbx eval)");
                                continue;
                        }
                    }
                }
            }

            object? memberValue = null;
            string? error = null;

            try
            {
                memberValue = referenceViewProperty is null
                    ? member is PropertyInfo sourceProperty ? sourceProperty.GetValue(value) : ((FieldInfo)member).GetValue(value)
                    : referenceViewProperty.GetValue(referenceView);
            }
            catch (Exception e)
            {
                // Getter failures arrive wrapped in TargetInvocationException, so the inner
                // message is kept, and the member is still yielded with a null value.
                error = e is TargetInvocationException { InnerException: { Message: var reason } } ? reason : e.Message;
            }

            yield return new InspectorMember(
                member.Name,
                memberValue,
                error,
                member.IsDefined(typeof(SupportsFormattingAttribute), true));
        }
    }

    /// <summary>
    /// The property counts as auto-implemented when its declaring type has a non-public instance
    /// field named &lt;Name&gt;k__BackingField.
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2075", Justification = RootedJustification)]
    private static bool IsAutoProperty(PropertyInfo property)
        => property.DeclaringType?.GetField($"<{property.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic) is not null;
}
