using System.Collections;
using System.Runtime.CompilerServices;
using GBX.NET;
using GBX.NET.Components;
using GBX.NET.Serialization.Chunking;

namespace GbxCLI;

/// <summary>
/// Walks two object graphs in parallel and reports only the first difference as a path such as
/// "Node.Chunks[0x03043002].Name from a to b", or null when none is found.
/// </summary>
internal sealed class GbxPropertyComparer
{
    private readonly bool hasExternalReferences;
    private readonly CancellationToken cancellationToken;

    /// <summary>
    /// Pairs are keyed by reference identity, not by Equals, so cyclic or shared node graphs are
    /// compared once per pair and recursion terminates.
    /// </summary>
    private readonly HashSet<(object Left, object Right)> visited =
        new(EqualityComparer<(object Left, object Right)>.Create(
            (a, b) => ReferenceEquals(a.Left, b.Left) && ReferenceEquals(a.Right, b.Right),
            pair => HashCode.Combine(RuntimeHelpers.GetHashCode(pair.Left), RuntimeHelpers.GetHashCode(pair.Right))));

    public GbxPropertyComparer(bool hasExternalReferences, CancellationToken cancellationToken)
    {
        this.hasExternalReferences = hasExternalReferences;
        this.cancellationToken = cancellationToken;
    }

    /// <summary>
    /// Order matters: class ID first, then header user data, then the node, so the earliest
    /// structural mismatch is the one reported.
    /// </summary>
    public static string? FindDifference(Gbx original, Gbx reparsed, CancellationToken cancellationToken)
    {
        // One flag covering both files is passed down so both sides expose the same member set and
        // the member zip stays aligned.
        var comparer = new GbxPropertyComparer(
            ValueInspector.HasExternalReferences(original) || ValueInspector.HasExternalReferences(reparsed),
            cancellationToken);

        var difference = comparer.Compare(
            original.Header.ClassId,
            reparsed.Header.ClassId,
            "Header.ClassId");

        return difference
            ?? comparer.Compare(
                (original.Header as GbxHeaderUnknown)?.UserData,
                (reparsed.Header as GbxHeaderUnknown)?.UserData,
                "Header.UserData")
            ?? comparer.Compare(original.Node, reparsed.Node, "Node");
    }

    private string? Compare(object? left, object? right, string path)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Covers both-null and the same instance, so the checks below can assume at least one
        // non-null side.
        if (ReferenceEquals(left, right))
        {
            return null;
        }

        // A type mismatch is reported as a change of the whole value rather than descending into
        // incompatible members.
        if (left is null || right is null || left.GetType() != right.GetType())
        {
            return Changed(path, left, right);
        }

        if (left is byte[] leftBytes && right is byte[] rightBytes)
        {
            // For example, left {1,2,3} and right {1,2} share prefix 2, which equals the shorter
            // length, so the lengths are compared; {1,9} against {1,2} reports index 1.
            var index = leftBytes.AsSpan().CommonPrefixLength(rightBytes);
            return index >= Math.Min(leftBytes.Length, rightBytes.Length)
                ? Compare(leftBytes.Length, rightBytes.Length, path + ".Length")
                : Changed($"{path}[{index}]", leftBytes[index], rightBytes[index]);
        }

        if (left is ITuple leftTuple && right is ITuple rightTuple)
        {
            // Same runtime type is already established, so both tuples have equal arity.
            for (var index = 0; index < leftTuple.Length; index++)
            {
                var item = Compare(leftTuple[index], rightTuple[index], $"{path}.Item{index + 1}");
                if (item is not null)
                {
                    return item;
                }
            }

            return null;
        }

        // Strings are enumerable, so they must be caught here as whole values before the
        // collection branches.
        if (left is string or System.Net.IPAddress || left is not IEnumerable && ValueInspector.IsScalar(left))
        {
            return left.Equals(right) ? null : Changed(path, left, right);
        }

        // Value types are copied on boxing, so identity tracking is meaningless for them; only
        // reference types enter the visited set.
        if (left.GetType().IsValueType)
        {
            if (left is IEnumerable && left.Equals(right))
            {
                return null;
            }
        }
        else if (!visited.Add((left, right)))
        {
            // A pair already on the path or already compared counts as equal; any difference there
            // is reported by the first visit.
            return null;
        }

        // Order of cases matters: dictionaries and the specific reference types must match before
        // the general IEnumerable case.
        var result = left switch
        {
            NodeRef leftReference when right is NodeRef rightReference =>
                Compare(leftReference.Kind, rightReference.Kind, path + ".Kind")
                    ?? (leftReference.Kind == NodeRefKind.Node
                        ? Compare(leftReference.Node, rightReference.Node, path)
                        : Compare(leftReference.Descriptor, rightReference.Descriptor, path)),
            GbxRefTableFile leftFile when right is GbxRefTableFile rightFile =>
                Compare(
                    leftFile.FilePath.Replace('\\', '/'),
                    rightFile.FilePath.Replace('\\', '/'),
                    path + ".FilePath")
                    ?? Compare(
                        leftFile.RefTable.AncestorLevel,
                        rightFile.RefTable.AncestorLevel,
                        path + ".AncestorLevel")
                    ?? CompareDescriptor(leftFile, rightFile, path),
            GbxRefTableResource leftResource when right is GbxRefTableResource rightResource =>
                Compare(leftResource.ResourceIndex, rightResource.ResourceIndex, path + ".ResourceIndex")
                    ?? CompareDescriptor(leftResource, rightResource, path),
            IDictionary leftDictionary when right is IDictionary rightDictionary =>
                CompareDictionary(leftDictionary, rightDictionary, path),
            Exception leftException when right is Exception rightException =>
                Compare(leftException.Message, rightException.Message, path + ".Message"),
            IEnumerable leftCollection when right is IEnumerable rightCollection =>
                CompareItems(leftCollection, rightCollection, path),
            _ => CompareMembers(left, right, path),
        };

        return result;
    }

    private string? CompareDescriptor(
        GbxRefTableNode left,
        GbxRefTableNode right,
        string path)
        => Compare(left.Flags, right.Flags, path + ".Flags")
            ?? Compare(left.UseFile, right.UseFile, path + ".UseFile");

    private string? CompareDictionary(IDictionary left, IDictionary right, string path)
    {
        if (left.Count != right.Count)
        {
            return Changed(path + ".Count", left.Count, right.Count);
        }

        // Counts are equal, so checking every left key against right is enough to detect a missing
        // key.
        foreach (DictionaryEntry entry in left)
        {
            var entryPath = path + "[" + ValueFormatter.Describe(entry.Key) + "]";
            if (!right.Contains(entry.Key))
            {
                return entryPath + " (key missing after save).";
            }

            var difference = Compare(entry.Value, right[entry.Key], entryPath);
            if (difference is not null)
            {
                return difference;
            }
        }

        return null;
    }

    private string? CompareItems(IEnumerable left, IEnumerable right, string path)
    {
        using var leftItems = GetItems(left).GetEnumerator();
        using var rightItems = GetItems(right).GetEnumerator();

        var index = 0;
        while (true)
        {
            var hasLeft = leftItems.MoveNext();
            var hasRight = rightItems.MoveNext();
            // One sequence ended before the other; the index is the first position present on only
            // one side.
            if (hasLeft != hasRight)
            {
                return $"{path} (collection length differs at index {index}).";
            }

            if (!hasLeft)
            {
                return null;
            }

            // Chunks are labelled by ID because they are sorted by ID, so a positional index would
            // not match the file's order.
            var itemPath = leftItems.Current is IChunk chunk
                ? $"{path}[0x{chunk.Id:X8}]"
                : $"{path}[{index}]";

            var difference = Compare(leftItems.Current, rightItems.Current, itemPath);
            if (difference is not null)
            {
                return difference;
            }

            index++;
        }
    }

    private static IEnumerable<object?> GetItems(IEnumerable collection)
        => collection switch
        {
            INodeRefList references => references.EnumerateReferences(),
            IEnumerable<IChunk> chunks => chunks.OrderBy(chunk => chunk.Id),
            _ => collection.Cast<object?>(),
        };

    private string? CompareMembers(object left, object right, string path)
    {
        var leftMembers = ValueInspector.GetMembers(left, true, hasExternalReferences);
        var rightMembers = ValueInspector.GetMembers(right, true, hasExternalReferences);

        // Zip stops at the shorter list; both lists come from the same type and flags, so they are
        // expected to line up.
        foreach (var (expected, actual) in leftMembers.Zip(rightMembers))
        {
            var memberPath = path + "." + expected.Name;
            // A getter that throws on one side only is a difference; when both throw, the values
            // are skipped.
            if (expected.Error != actual.Error)
            {
                return Changed(memberPath + " (getter error)", expected.Error, actual.Error);
            }

            if (expected.Error is null)
            {
                var difference = Compare(expected.Value, actual.Value, memberPath);
                if (difference is not null)
                {
                    return difference;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Each side is cut to 240 characters so large values keep the message readable.
    /// </summary>
    private static string Changed(string path, object? left, object? right)
        => $"{path} from {ValueFormatter.Clean(ValueFormatter.Describe(left), 240)} to {ValueFormatter.Clean(ValueFormatter.Describe(right), 240)}.";
}
