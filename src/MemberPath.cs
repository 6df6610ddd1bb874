/*
 * Parses a dotted member path with [n] list indexes into segments, then walks them by reflection
 * over public instance properties and fields to read or assign a value. A Gbx root that lacks the
 * first member name is redirected to its node. Assign recurses to the last segment, parses the
 * text into that member's type and sets it; on the way back up it writes copied structs and cloned
 * records into their parents so the change reaches the root. Both operations build the resolved
 * path text as they go, for error messages and the returned MemberChange.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace GbxCLI;

internal sealed class MemberPath
{
    const string RootedJustification =
        "GBX.NET, GBX.NET.PAK and TmEssentials are rooted with TrimmerRootAssembly, so the metadata of their members is kept.";

    readonly Segment[] segments;

    public string Text { get; }

    MemberPath(string text, Segment[] segments)
    {
        Text = text;
        this.segments = segments;
    }

    /// <summary>
    /// "Blocks[3].Name" parses to a Blocks name, index 3 and a Name name; a path may start with an
    /// index, and a dot before a name after an index is optional, so "a[1]b" is accepted as three
    /// segments.
    /// </summary>
    public static MemberPath Parse(string text)
    {
        List<Segment> segments = [];

        for (var index = 0; index < text.Length;)
        {
            if (text[index] == '[')
            {
                // NumberStyles.None allows digits only, so "[]", "[-1]", "[ 1]", a missing bracket
                // and values above int.MaxValue all throw.
                var closingBracket = text.IndexOf(']', index);
                if (closingBracket < 0 || !int.TryParse(
                    text.AsSpan(index + 1, closingBracket - index - 1),
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var memberIndex))
                {
                    throw new FormatException(
                        $"Member path '{text}' has an invalid index. Use a number, such as Blocks[3].");
                }

                segments.Add(new Segment(null, memberIndex));
                index = closingBracket + 1;
                continue;
            }

            // A dot is only consumed after an earlier segment, so ".a", "a..b" and a trailing "a."
            // reach the empty-name check below and throw.
            if (text[index] == '.' && segments.Count > 0)
            {
                index++;
            }

            var start = index;
            while (index < text.Length && (char.IsLetterOrDigit(text[index]) || text[index] == '_'))
            {
                index++;
            }

            if (index == start)
            {
                throw new FormatException(
                    $"Member path '{text}' is invalid. Use names separated by dots, such as Node.MapName.");
            }

            segments.Add(new Segment(text[start..index]));
        }

        // Only reached with no segments for empty text, because any other input either adds a
        // segment or throws.
        if (segments.Count == 0)
        {
            throw new FormatException("Member path cannot be empty.");
        }

        return new MemberPath(text, [.. segments]);
    }

    public MemberChange Assign(object root, string text)
    {
        var path = new System.Text.StringBuilder();
        root = ResolveRoot(root, path);
        object? oldValue = null;
        object? newValue = null;

        object? AssignAt(object? target, int index)
        {
            var member = Resolve(target, segments[index], path);
            // The text is parsed before SetValue, so a parse failure leaves the member unchanged.
            if (index == segments.Length - 1)
            {
                oldValue = member.GetValue();
                newValue = ValueParser.Parse(text, member.Type);
                member.SetValue(newValue);
                return target;
            }

            var nested = member.GetValue()
                ?? throw new InvalidOperationException($"{path} is null, so it has no members.");
            // A value type arrives as a boxed copy and must be written back; a writable reference
            // that has a record clone method is cloned, changed and written back instead of being
            // mutated, while other references are changed in place.
            var copyOnWrite = nested.GetType().IsValueType;
            if (!copyOnWrite && member.CanWrite)
            {
                var clone = Clone(nested);
                if (clone is not null)
                {
                    nested = clone;
                    copyOnWrite = true;
                }
            }

            // Captured before recursion extends the shared path, so the read-only error names this
            // member rather than a deeper one.
            var changedPath = path.ToString();
            var updatedNested = AssignAt(nested, index + 1);
            if (copyOnWrite)
            {
                // Without the write-back, the change made on the copy would be lost, so a
                // read-only member throws here.
                if (!member.CanWrite)
                {
                    throw new InvalidOperationException(
                        $"{changedPath} is read-only, so its members cannot be changed.");
                }

                member.SetValue(updatedNested);
            }

            return target;
        }

        // The root itself is never replaced; only its members are set.
        AssignAt(root, 0);
        return new MemberChange(path.ToString(), oldValue, newValue);
    }

    public object? GetValue(object root)
    {
        var path = new System.Text.StringBuilder();
        var value = ResolveRoot(root, path);
        foreach (var segment in segments)
        {
            // A null in the middle of the path throws, but a null at the end is returned as the
            // value.
            value = Resolve(value ?? throw new InvalidOperationException($"{path} is null, so it has no members."), segment, path)
                .GetValue();
        }

        return value;
    }

    /// <summary>
    /// Redirects only when the root is a Gbx with a node, the first segment is a name and the Gbx
    /// lacks it; e.g. "MapName" on a Gbx resolves against the node and the path text starts with
    /// "Node".
    /// </summary>
    object ResolveRoot(object root, System.Text.StringBuilder path)
    {
        if (root is GBX.NET.Gbx gbx
            && gbx.Node is { } node
            && segments[0].Name is { } firstName
            && FindMember(root.GetType(), firstName) is null)
        {
            if (FindMember(node.GetType(), firstName) is null)
            {
                throw new InvalidOperationException(
                    $"Neither the Gbx nor its {ValueFormatter.GetTypeName(node.GetType())} node has a member '{firstName}'.");
            }

            _ = path.Append("Node");
            return node;
        }

        return root;
    }

    static Member Resolve(object? target, Segment segment, System.Text.StringBuilder path)
    {
        if (segment.Index is { } index)
        {
            // Taken before the index is appended, so errors name the list rather than the missing
            // item.
            var currentPath = path.ToString();
            _ = path.Append('[').Append(index).Append(']');
            if (target is not System.Collections.IList list)
            {
                throw new InvalidOperationException($"{currentPath} is not a list, so it has no item [{index}].");
            }

            // Negative indexes cannot occur because Parse accepts digits only, so only the upper
            // bound is checked.
            if (index >= list.Count)
            {
                throw new InvalidOperationException($"{currentPath} has {list.Count:N0} items, so it has no item [{index}].");
            }

            return new ListItemMember(list, index, GetItemType(list.GetType()), path.ToString());
        }

        // A segment without an index always has a name from Parse.
        var name = segment.Name!;
        var member = FindMember(target!.GetType(), name)
            ?? throw new InvalidOperationException($"{(path.Length > 0 ? path.ToString() : ValueFormatter.GetTypeName(target.GetType()))} has no member '{name}'.");
        if (path.Length > 0)
        {
            _ = path.Append('.');
        }
        // Appends the member's declared name, so a case-insensitive match such as "mapname" is
        // recorded as "MapName".
        _ = path.Append(member.Name);
        return new PropertyOrFieldMember(target, member, path.ToString());
    }

    [UnconditionalSuppressMessage("Trimming", "IL2070", Justification = RootedJustification)]
    [UnconditionalSuppressMessage("Trimming", "IL2075", Justification = RootedJustification)]
    static MemberInfo? FindMember(Type type, string name)
    {
        List<MemberInfo> members = [];
        for (Type? currentType = type; currentType is not null; currentType = currentType.BaseType)
        {
            members.AddRange(currentType.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance)
                .Where(property => (property.GetMethod?.IsPublic ?? false) && property.GetIndexParameters().Length == 0));
            members.AddRange(currentType.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance));
        }

        var exactMatch = members.FirstOrDefault(member => member.Name == name);
        if (exactMatch is not null)
        {
            return exactMatch;
        }

        var caseInsensitiveMatches = members
            .Where(member => string.Equals(member.Name, name, StringComparison.OrdinalIgnoreCase))
            .DistinctBy(member => member.Name)
            .ToArray();

        return caseInsensitiveMatches.Length switch
        {
            0 => null,
            1 => caseInsensitiveMatches[0],
            _ => throw new InvalidOperationException(
                $"Member '{name}' is ambiguous. Use one of: {string.Join(", ", caseInsensitiveMatches.Select(member => member.Name))}."),
        };
    }

    [UnconditionalSuppressMessage("Trimming", "IL2070", Justification = RootedJustification)]
    static Type GetItemType(Type listType)
    {
        if (listType.IsArray)
        {
            return listType.GetElementType()!;
        }

        return listType.GetInterfaces()
            .FirstOrDefault(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>))
            ?.GetGenericArguments()[0]
            ?? typeof(object);
    }

    [UnconditionalSuppressMessage("Trimming", "IL2075", Justification = RootedJustification)]
    static object? Clone(object value)
    {
        return value.GetType()
            .GetMethod("<Clone>$", BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes)
            ?.Invoke(value, null);
    }

    static Type GetMemberType(MemberInfo member) =>
        member is PropertyInfo property ? property.PropertyType : ((FieldInfo)member).FieldType;

    /// <summary>
    /// Parse sets exactly one of the two fields per segment.
    /// </summary>
    readonly record struct Segment(string? Name = null, int? Index = null);

    /// <summary>
    /// Type is the target type for parsing assigned text, and Path names the member in error
    /// messages.
    /// </summary>
    abstract class Member
    {
        protected Member(Type type, string path)
        {
            Type = type;
            Path = path;
        }

        public Type Type { get; }
        protected string Path { get; }
        public abstract bool CanWrite { get; }

        /// <summary>
        /// Reflection failures are rethrown as InvalidOperationException carrying the member path
        /// and the inner message.
        /// </summary>
        public void SetValue(object? value)
        {
            if (!CanWrite)
            {
                throw new InvalidOperationException($"{Path} is read-only.");
            }

            try
            {
                SetValueCore(value);
            }
            catch (TargetInvocationException exception) when (exception.InnerException is { } inner)
            {
                throw new InvalidOperationException($"{Path} cannot be set: {inner.Message}", inner);
            }
            catch (NotSupportedException exception)
            {
                throw new InvalidOperationException($"{Path} cannot be set: {exception.Message}", exception);
            }
        }

        public abstract object? GetValue();
        protected abstract void SetValueCore(object? value);
    }

    sealed class PropertyOrFieldMember(object target, MemberInfo member, string path) : Member(GetMemberType(member), path)
    {
        /// <summary>
        /// A property needs a public setter; a field counts as writable unless it is a constant.
        /// </summary>
        public override bool CanWrite => member switch
        {
            PropertyInfo property => property.SetMethod?.IsPublic == true,
            FieldInfo fieldInfo => !fieldInfo.IsLiteral,
            _ => false,
        };

        public override object? GetValue()
        {
            try
            {
                return member is PropertyInfo property ? property.GetValue(target) : ((FieldInfo)member).GetValue(target);
            }
            catch (TargetInvocationException exception) when (exception.InnerException is { } inner)
            {
                throw new InvalidOperationException($"{Path} cannot be read: {inner.Message}", inner);
            }
        }

        protected override void SetValueCore(object? value)
        {
            if (member is PropertyInfo property)
            {
                property.SetValue(target, value);
            }
            else
            {
                ((FieldInfo)member).SetValue(target, value);
            }
        }
    }

    sealed class ListItemMember(System.Collections.IList list, int index, Type itemType, string path)
        : Member(itemType, path)
    {
        /// <summary>
        /// Arrays report IsReadOnly as false, so their items can be assigned.
        /// </summary>
        public override bool CanWrite => !list.IsReadOnly;
        public override object? GetValue() => list[index];
        protected override void SetValueCore(object? value) => list[index] = value;
    }
}
