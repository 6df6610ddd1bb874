/*
 * Options that switch a batch run from evaluating to writing edited files.
 */
namespace GbxCLI;

internal sealed record GbxBatchWrite(string? OutputDirectory, bool DryRun, bool Backup, bool Force, bool CompareWithOriginal = false);
