using GBX.NET;
using GBX.NET.Components;
using GBX.NET.Serialization.Chunking;
using System.Collections;
using System.Runtime.CompilerServices;

namespace GbxCLI;

/// <summary>
/// A property where two structurally compatible Gbx values differ.
/// </summary>
/// <param name="Path">Readable path from each root, e.g. <c>Node.Vehicle.FuelLevel</c>.</param>
/// <param name="Left">Cleaned value from the first Gbx.</param>
/// <param name="Right">Cleaned value from the second Gbx.</param>
internal sealed record GbxDifference(string Path, string Left, string Right)
{
	public const string Missing = "(missing)";

	/// <summary>
	/// The difference worded as a sentence.
	/// </summary>
	public string ToSentence() => $"{Path} from {Left} to {Right}.";

	public override string ToString() => $"{Path}: {Left} -> {Right}";
}

/// <summary>
/// Finds properties that differ between two Gbx values, with a readable path.
/// </summary>
internal sealed partial class GbxPropertyComparer
{
	private readonly bool hasExternalReferences;
	private readonly int limit;
	private readonly CancellationToken cancellationToken;

	// Two wrapper objects can share one underlying value-type struct through boxing, or participate
	// in a cycle. Comparing each node pair once keeps shared subtrees from causing exponential work.
	private readonly HashSet<(object Left, object Right)> visited = new(EqualityComparer<(object Left, object Right)>.Create(
		static (a, b) => a.Left == b.Left && a.Right == b.Right,
		static pair => HashCode.Combine(RuntimeHelpers.GetHashCode(pair.Left), RuntimeHelpers.GetHashCode(pair.Right))));

	private readonly List<GbxDifference> differences = [];

	private GbxPropertyComparer(bool hasExternalReferences, int limit, CancellationToken cancellationToken)
	{
		this.hasExternalReferences = hasExternalReferences;
		this.limit = limit;
		this.cancellationToken = cancellationToken;
	}

	private bool IsFull => differences.Count >= limit;

	/// <summary>
	/// The first difference between two Gbx, worded as a sentence, or null when they are equal.
	/// </summary>
	public static string? FindDifference(Gbx left, Gbx right, CancellationToken cancellationToken) =>
		FindDifferences(left, right, 1, cancellationToken).FirstOrDefault()?.ToSentence();

	/// <summary>
	/// Up to the first <paramref name="limit"/> differences between two Gbx. Comparison stops there.
	/// </summary>
	public static IReadOnlyList<GbxDifference> FindDifferences(Gbx left, Gbx right, int limit = int.MaxValue, CancellationToken cancellationToken = default)
	{
		var hasExternalReferences = ValueInspector.HasExternalReferences(left) || ValueInspector.HasExternalReferences(right);

		var differencesOrLimited = FindDifferencesOnce(left, right, hasExternalReferences, limit, cancellationToken);

		if (differencesOrLimited is { Count: 0 })
		{
			return differencesOrLimited;
		}

		// When differences were found, read both node trees in full and compare again.
		var touched = new HashSet<object>(ReferenceEqualityComparer.Instance);
		ReadAll(left.Node, hasExternalReferences, touched, cancellationToken);
		ReadAll(right.Node, hasExternalReferences, touched, cancellationToken);

		return FindDifferencesOnce(left, right, hasExternalReferences, limit, cancellationToken);
	}

	private static void ReadAll(object? value, bool hasExternalReferences, HashSet<object> touched, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();

		if (value is null || value is string || (value is not IEnumerable && ValueInspector.IsScalar(value)) || (!value.GetType().IsValueType && !touched.Add(value)))
		{
			return;
		}

		// Only external references are followed to their node.
		if (value is NodeRef reference)
		{
			ReadAll(reference.Kind is NodeRefKind.External ? reference.Node : null, hasExternalReferences, touched, cancellationToken);
			return;
		}

		// Enumerable value types are not walked.
		if (value is IEnumerable && value.GetType().IsValueType)
		{
			return;
		}

		foreach (var member in ValueInspector.GetMembers(value, true, hasExternalReferences))
		{
			ReadAll(member.Value, hasExternalReferences, touched, cancellationToken);
		}
	}

	private static List<GbxDifference> FindDifferencesOnce(Gbx left, Gbx right, bool hasExternalReferences, int limit, CancellationToken cancellationToken)
	{
		var comparer = new GbxPropertyComparer(hasExternalReferences, limit, cancellationToken);

		comparer.Compare(left.Header.ClassId, right.Header.ClassId, "Header.ClassId");
		comparer.Compare((left.Header as GBX.NET.Components.GbxHeaderUnknown)?.UserData, (right.Header as GBX.NET.Components.GbxHeaderUnknown)?.UserData, "Header.UserData");
		comparer.Compare(left.Node, right.Node, nameof(Gbx.Node));

		return comparer.differences;
	}

	/// <summary>
	/// Reports where two values differ, descending into chunks, items, dictionaries, reference
	/// descriptors and members, and stops once the list is full.
	/// </summary>
	private void Compare(object? left, object? right, string path)
	{
		cancellationToken.ThrowIfCancellationRequested();

		// Covers both-null and the same instance, so the checks below can assume at least one
		// non-null side.
		if (IsFull || ReferenceEquals(left, right))
		{
			return;
		}

		// A type mismatch is reported as a change of the whole value rather than descending into
		// incompatible members.
		if (left is null || right is null || left.GetType() != right.GetType())
		{
			Changed(path, left, right);
			return;
		}

		if (left is byte[] leftBytes && right is byte[] rightBytes)
		{
			CompareBytes(leftBytes, rightBytes, path);
			return;
		}

		if (left is ITuple leftTuple && right is ITuple rightTuple)
		{
			// Same runtime type is already established, so both tuples have equal arity.
			for (var index = 0; index < leftTuple.Length; index++)
			{
				Compare(leftTuple[index], rightTuple[index], $"{path}.Item{index + 1}");
			}

			return;
		}

		// Strings are enumerable, so they must be caught here as whole values before the
		// collection branches.
		if (left is string or System.Net.IPAddress || left is not IEnumerable && ValueInspector.IsScalar(left))
		{
			if (!left.Equals(right))
			{
				Changed(path, left, right);
			}

			return;
		}

		// Value types are copied on boxing, so identity tracking is meaningless for them; only
		// reference types enter the visited set.
		if (left.GetType().IsValueType)
		{
			if (left is IEnumerable && left.Equals(right))
			{
				return;
			}
		}
		else if (!visited.Add((left, right)))
		{
			// A pair already on the path or already compared counts as equal; any difference there
			// is reported by the first visit.
			return;
		}

		// Order of cases matters: dictionaries and the specific reference types must match before
		// the general IEnumerable case.
		switch (left, right)
		{
			case (ZlibData leftData, ZlibData rightData):
				CompareZlibData(leftData, rightData, path);
				break;
			case (NodeRef leftReference, NodeRef rightReference):
				Compare(leftReference.Kind, rightReference.Kind, path + ".Kind");
				if (leftReference.Kind == rightReference.Kind)
				{
					Compare(leftReference.Kind == NodeRefKind.Node ? leftReference.Node : leftReference.Descriptor,
						leftReference.Kind == NodeRefKind.Node ? rightReference.Node : rightReference.Descriptor, path);
				}
				break;
			case (GbxRefTableFile leftFile, GbxRefTableFile rightFile):
				Compare(leftFile.FilePath.Replace('\\', '/'), rightFile.FilePath.Replace('\\', '/'), path + ".FilePath");
				Compare(leftFile.RefTable.AncestorLevel, rightFile.RefTable.AncestorLevel, path + ".AncestorLevel");
				CompareDescriptor(leftFile, rightFile, path);
				break;
			case (GbxRefTableResource leftResource, GbxRefTableResource rightResource):
				Compare(leftResource.ResourceIndex, rightResource.ResourceIndex, path + ".ResourceIndex");
				CompareDescriptor(leftResource, rightResource, path);
				break;
			case (IDictionary leftDictionary, IDictionary rightDictionary):
				CompareDictionary(leftDictionary, rightDictionary, path);
				break;
			case (Exception leftException, Exception rightException):
				Compare(leftException.Message, rightException.Message, path + ".Message");
				break;
			case (IEnumerable<IChunk> leftChunks, IEnumerable<IChunk> rightChunks):
				CompareChunks(leftChunks, rightChunks, path);
				break;
			case (IEnumerable leftCollection, IEnumerable rightCollection):
				CompareItems(leftCollection, rightCollection, path);
				break;
			default:
				CompareMembers(left, right, path);
				break;
		}
	}

	private void CompareBytes(byte[] left, byte[] right, string path)
	{
		var commonPrefixLength = left.AsSpan().CommonPrefixLength(right);
		// For example, left {1,2,3} and right {1,2} share prefix 2, which equals the shorter
		// length, so the lengths are compared; {1,9} against {1,2} reports index 1.

		if (commonPrefixLength < Math.Min(left.Length, right.Length))
		{
			Changed($"{path}[{commonPrefixLength}]", left[commonPrefixLength], right[commonPrefixLength]);
			return;
		}

		if (left.Length != right.Length)
		{
			Changed(path + ".Length", left.Length, right.Length);
		}
	}

	private void CompareZlibData(ZlibData left, ZlibData right, string path)
	{
		if (left.Parsed && right.Parsed)
		{
			return;
		}

		if (left.UncompressedSize != right.UncompressedSize)
		{
			Changed(path + ".UncompressedSize", left.UncompressedSize, right.UncompressedSize);
			return;
		}

		CompareBytes(Decompress(left), Decompress(right), path + ".Decompressed");
	}

	private static byte[] Decompress(ZlibData data)
	{
		using var reader = data.OpenDecompressedReader();

		return reader.ReadBytes(data.UncompressedSize);
	}

	private void CompareDescriptor(GBX.NET.Components.GbxRefTableNode left, GBX.NET.Components.GbxRefTableNode right, string path)
	{
		Compare(left.Flags, right.Flags, path + ".Flags");
		Compare(left.UseFile, right.UseFile, path + ".UseFile");
	}

	private void CompareDictionary(IDictionary left, IDictionary right, string path)
	{
		foreach (DictionaryEntry entry in left)
		{
			var entryPath = $"{path}[{ValueFormatter.Describe(entry.Key)}]";

			if (right.Contains(entry.Key))
			{
				Compare(entry.Value, right[entry.Key], entryPath);
			}
			else
			{
				Report(entryPath, Describe(entry.Value), GbxDifference.Missing);
			}
		}

		// Keys that only the right side has.
		foreach (DictionaryEntry entry in right)
		{
			if (!left.Contains(entry.Key))
			{
				Report(path + $"[{ValueFormatter.Describe(entry.Key)}]", GbxDifference.Missing, Describe(entry.Value));
			}
		}
	}

	private void CompareChunks(IEnumerable<IChunk> left, IEnumerable<IChunk> right, string path)
	{
		var rightChunks = right.GroupBy(chunk => chunk.Id).ToDictionary(group => group.Key, group => group.First());
		var leftIds = new HashSet<uint>();

		// Chunks are matched by id rather than by position.
		foreach (var chunk in left.OrderBy(chunk => chunk.Id))
		{
			leftIds.Add(chunk.Id);
			var chunkPath = $"{path}[0x{chunk.Id:X8}]";

			if (rightChunks.TryGetValue(chunk.Id, out var rightChunk))
			{
				Compare(chunk, rightChunk, chunkPath);
			}
			else
			{
				Report(chunkPath, Describe(chunk), GbxDifference.Missing);
			}
		}

		// Chunks that only the right side has.
		foreach (var chunk in rightChunks.Values.Where(chunk => !leftIds.Contains(chunk.Id)).OrderBy(chunk => chunk.Id))
		{
			Report($"{path}[0x{chunk.Id:X8}]", GbxDifference.Missing, Describe(chunk));
		}
	}

	private void CompareItems(IEnumerable left, IEnumerable right, string path)
	{
		using var leftEnumerator = GetItems(left).GetEnumerator();
		using var rightEnumerator = GetItems(right).GetEnumerator();

		// Shared items proceed in lockstep. The remaining tail is counted, which catches lists with
		// different lengths without allocating a full list just to learn how long the bigger one is.
		var index = 0;
		bool hasLeft, hasRight;

		while ((hasLeft = leftEnumerator.MoveNext()) & (hasRight = rightEnumerator.MoveNext()))
		{
			Compare(leftEnumerator.Current, rightEnumerator.Current, $"{path}[{index++}]");
		}

		if (hasLeft | hasRight)
		{
			var leftCount = index + (hasLeft ? 1 + Count(leftEnumerator) : 0);
			var rightCount = index + (hasRight ? 1 + Count(rightEnumerator) : 0);
			Report(path + ".Count", $"{leftCount:N0} items", $"{rightCount:N0} items");
		}
	}

	/// <summary>Counts the rest of <paramref name="items"/> without keeping any of them.</summary>
	private static int Count(IEnumerator<object> items)
	{
		var count = 0;

		while (items.MoveNext())
		{
			count++;
		}

		return count;
	}

	/// <summary>
	/// Items of a list, enumerated as references when the list is a <see cref="INodeRefList"/>.
	/// </summary>
	private static IEnumerable<object> GetItems(IEnumerable collection) => collection is INodeRefList referenceList
		? referenceList.EnumerateReferences()
		: collection.Cast<object>();

	private void CompareMembers(object left, object right, string path)
	{
		var leftMembers = ValueInspector.GetMembers(left, true, hasExternalReferences);
		var rightMembers = ValueInspector.GetMembers(right, true, hasExternalReferences);

		// Members of both sides are paired in order.
		// Zip stops at the shorter list; both lists come from the same type and flags, so they are
		// expected to line up.
		foreach (var (leftMember, rightMember) in leftMembers.Zip(rightMembers))
		{
			if (IsFull)
			{
				return;
			}

			var childPath = path + "." + leftMember.Name;

			if (leftMember.Error != rightMember.Error)
			{
				Changed(childPath + " (getter error)", leftMember.Error, rightMember.Error);
			}
			else if (leftMember.Error is null)
			{
				Compare(leftMember.Value, rightMember.Value, childPath);
			}
		}
	}

	private void Changed(string path, object? left, object? right) => Report(path, Describe(left), Describe(right));

	private void Report(string path, string left, string right)
	{
		if (!IsFull)
		{
			differences.Add(new(path, left, right));
		}
	}

	/// <summary>
	/// Each side is cut to 240 characters so large values keep the message readable.
	/// </summary>
	private static string Describe(object? value) => ValueFormatter.Clean(ValueFormatter.Describe(value), 240);
}
