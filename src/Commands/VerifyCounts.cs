/*
 * Holds the tallies of a verification run, which add up field by field with + and print as one
 * summary line.
 */
namespace GbxCLI.Commands;

/// <summary>
/// Tallies for one verification run; Unstored defaults to zero so callers that never see archive
/// entries can omit it.
/// The other counts default to zero too, so a call names only what it sets.
/// </summary>
internal readonly record struct VerifyCounts(int Parsed = 0, int Failed = 0, int Skipped = 0, int Unstored = 0)
{
    public int Parsed { get; init; } = Parsed;
    public int Failed { get; init; } = Failed;
    public int Skipped { get; init; } = Skipped;
    public int Unstored { get; init; } = Unstored;

    /// <summary>
    /// Adds field by field, so per-file or per-archive counts can be summed into one total.
    /// </summary>
    public static VerifyCounts operator +(VerifyCounts left, VerifyCounts right) =>
        new(left.Parsed + right.Parsed, left.Failed + right.Failed, left.Skipped + right.Skipped, left.Unstored + right.Unstored);

    /// <summary>
    /// The clause about entries without stored data is added only when Unstored is nonzero.
    /// </summary>
    public override string ToString() => Unstored == 0
        ? $"Parsed {Parsed} Gbx files; {Failed} failed; {Skipped} non-Gbx files skipped."
        : $"Parsed {Parsed} Gbx files; {Failed} failed; {Skipped} non-Gbx files skipped; {Unstored} entries without stored data skipped.";
}
