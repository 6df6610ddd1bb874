/*
 * Carries a member's name and value, an optional error text and a formatted flag.
 */
namespace GbxCLI;

internal sealed record InspectorMember(
    string Name,
    object? Value,
    string? Error = null,
    bool IsFormatted = false);
