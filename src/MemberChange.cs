/*
 * Holds one assignment's resolved path with its value before and after.
 */
namespace GbxCLI;

internal sealed record MemberChange(
    string Path,
    object? OldValue,
    object? NewValue);
