/*
 * Pairs an optional changed flag with a text value.
 */
namespace GbxCLI;

internal sealed record GbxBatchEdit(bool? Changed, string? Text);
