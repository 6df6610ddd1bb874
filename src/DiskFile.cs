/*
 * Pairs a full path with a relative path; it has no behavior.
 */
namespace GbxCLI;

internal sealed record DiskFile(string FullPath, string RelativePath);
