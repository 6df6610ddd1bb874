/*
 * Carries a member's name and value, an optional error text and a formatted flag.
 */
namespace GbxCLI;

/// <summary>
/// Error holds a getter failure text; when set, Value is not meaningful.
/// </summary>
internal sealed record InspectorMember(
    string Name,
    object? Value,
    string? Error = null,
    bool IsFormatted = false);
