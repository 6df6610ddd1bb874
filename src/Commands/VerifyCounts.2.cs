using System.Text;

namespace GbxCLI.Commands;

/// <summary>
/// Tallies for one verification run; Unstored defaults to zero so callers that never see archive
/// entries can omit it.
/// </summary>
internal readonly record struct VerifyCounts(
    int Parsed,
    int Failed,
    int Skipped,
    int Unstored = 0)
{
    /// <summary>
    /// Adds field by field, so per-file or per-archive counts can be summed into one total.
    /// </summary>
    public static VerifyCounts operator +(VerifyCounts left, VerifyCounts right)
    {
        return new VerifyCounts(
            left.Parsed + right.Parsed,
            left.Failed + right.Failed,
            left.Skipped + right.Skipped,
            left.Unstored + right.Unstored);
    }

    public override string ToString()
    {
        // The unstored clause is printed only when such entries were actually met, keeping the
        // common summary short.
        if (Unstored != 0)
        {
            return $"Parsed {Parsed} Gbx files; {Failed} failed; {Skipped} non-Gbx files skipped; {Unstored} entries without stored data skipped.";
        }

        return $"Parsed {Parsed} Gbx files; {Failed} failed; {Skipped} non-Gbx files skipped.";
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Parsed = ");
        builder.Append(Parsed);
        builder.Append(", Failed = ");
        builder.Append(Failed);
        builder.Append(", Skipped = ");
        builder.Append(Skipped);
        builder.Append(", Unstored = ");
        builder.Append(Unstored);
        return true;
    }
}
