using System.IO.Compression;
using GBX.NET;
using GBX.NET.PAK;

namespace GbxCLI.Browsing;

/// <summary>
/// Interactive pager over a stack of frames; the last frame is the one shown and acted on, and the
/// first frame is never popped.
/// </summary>
internal sealed class Browser
{
    public const int PageSize = 20;

    private readonly CliContext context;
    private readonly List<BrowserFrame> frames = [];

    private CliConsole Console => context.Console;
    private BrowserFrame Current => frames[^1];

    private const string HelpText =
        "Enter a number to open an item, .. to go back, / for the root, n and p for the next and previous page, " +
        "f <pattern> to filter archive entries (f alone clears it), or q to quit.";

    private Browser(CliContext context)
    {
        this.context = context;
    }

    public static async Task RunAsync(string path, CliContext context)
    {
        await using var file = await FileObject.OpenAsync(path, context.CancellationToken);
        await RunAsync(file, context);
    }

    public static Task RunAsync(FileObject file, CliContext context)
    {
        var browser = new Browser(context);
        // Seeds the stack with the root frame, so Current is valid before the first render.
        browser.PushFile(file.Name, file.Value, file);
        return browser.RunAsync();
    }

    private async Task RunAsync()
    {
        await RenderAsync();

        while (true)
        {
            await Console.WriteAsync(CliConsole.Escape(Current.TypeName) + "> ");

            var input = await context.Input.ReadLineAsync(context.CancellationToken);

            if (input is null)
            {
                return;
            }

            var command = input.Trim();

            switch (command)
            {
                case "quit" or "exit" or "q":
                    return;

                case "":
                    await RenderAsync();
                    break;

                case "help" or "?" or "h":
                    await NoticeAsync(HelpText);
                    break;

                case "..":
                    // The root frame stays, so Current never indexes an empty list.
                    if (frames.Count == 1)
                    {
                        await NoticeAsync("Already at the root.");
                    }
                    else
                    {
                        frames.RemoveAt(frames.Count - 1);
                        await RenderAsync();
                    }
                    break;

                case "/":
                    // Keeps only the root frame; at the root this removes nothing.
                    frames.RemoveRange(1, frames.Count - 1);
                    await RenderAsync();
                    break;

                case "n" or "p":
                {
                    // Page moves by one and is bounded by PageCount, which is at least 1, so an
                    // empty listing still has page 0.
                    var page = Current.Page + (command == "n" ? 1 : -1);

                    if (page < 0 || page >= Current.PageCount)
                    {
                        await NoticeAsync(command == "n" ? "Already on the last page." : "Already on the first page.");
                    }
                    else
                    {
                        Current.Page = page;
                        await RenderAsync();
                    }
                    break;
                }

                case "f":
                // "f" alone and "f <pattern>" share this branch; "fx" falls through to the
                // unknown-command message.
                case not null when command.StartsWith("f ", StringComparison.Ordinal):
                {
                    if (!Current.IsArchive)
                    {
                        await NoticeAsync("Filters only apply to archive entries.");
                        break;
                    }

                    // Dropping the leading "f" leaves the pattern, or an empty string that clears
                    // the filter.
                    var pattern = command[1..].Trim();

                    Current.Filter = pattern.Length == 0 ? null : pattern;
                    await RenderAsync();
                    break;
                }

                // Numbers are one-based as printed in the listing.
                case not null when int.TryParse(command, out var index):
                    await OpenAsync(index);
                    break;

                default:
                    await NoticeAsync($"Unknown command: {command}. Enter ? for help.");
                    break;
            }
        }
    }

    private async Task OpenAsync(int index)
    {
        if (index < 1 || index > Current.Items.Count)
        {
            await NoticeAsync($"There is no item {index}.");
            return;
        }

        var item = Current.Items[index - 1];

        try
        {
            // Archive entries are opened lazily; a canceled open pushes nothing and leaves the
            // current frame in place.
            if (item.OpenEntryAsync is { } openEntry)
            {
                object? value = null;

                var canceled = !await context.TryRunCancellableAsync(async cancellationToken =>
                {
                    value = await openEntry(cancellationToken);
                });

                if (canceled)
                {
                    await NoticeAsync("Opening was canceled.");
                    return;
                }

                // Entries keep the current frame's owner, so nested archive entries still resolve
                // through the file that was opened.
                PushFile(item.Name, value!, Current.Owner!);
                await RenderAsync();
            }
            else if (item.Error is not null)
            {
                await ErrorAsync(item.Error);
            }
            else if (item.Value is NodeRef { Kind: NodeRefKind.External })
            {
                frames.Add(new BrowserFrame(Current.GetChildTitle(item.Name), ((NodeRef)item.Value).Node)
                {
                    HasExternalReferences = Current.HasExternalReferences,
                });
                await RenderAsync();
            }
            else if (item.Value is null || item.Value is NodeRef)
            {
                await Console.WriteLineAsync($"{CliConsole.Muted}{CliConsole.Escape(item.Name)}:{CliConsole.Reset} {CliConsole.Escape(ValueFormatter.Describe(item.Value))}");
            }
            else if (ValueInspector.IsScalar(item.Value))
            {
                // Scalars are printed in full, without the 240-character cap used in listings.
                var text = ValueFormatter.Clean(ValueFormatter.Describe(item.Value), int.MaxValue);

                await Console.WriteLineAsync($"{CliConsole.Muted}{CliConsole.Escape(item.Name)}:{CliConsole.Reset} {CliConsole.Escape(text)}");
            }
            else
            {
                var value = item.Value;

                frames.Add(new BrowserFrame(Current.GetChildTitle(item.Name), value)
                {
                    HasExternalReferences = Current.HasExternalReferences,
                });
                await RenderAsync();
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await ErrorAsync(exception.Message);
        }
    }

    private void PushFile(string name, object value, FileObject owner)
    {
        // Computed once per file and inherited by every child frame opened beneath it.
        var hasExternalReferences = ValueInspector.HasExternalReferences(value);

        frames.Add(new BrowserFrame(name, value, isFile: true)
        {
            Owner = owner,
            HasExternalReferences = hasExternalReferences,
        });

        // A Gbx with a node gets a second frame for that node, so browsing starts inside the node
        // and ".." steps back to the Gbx itself.
        if (value is Gbx { Node: { } node })
        {
            frames.Add(new BrowserFrame(Current.GetChildTitle("Node"), node)
            {
                HasExternalReferences = hasExternalReferences,
            });
        }
    }

    private async Task RenderAsync()
    {
        var frame = Current;

        await Console.WriteLineAsync(string.Empty);
        await Console.WriteLineAsync($"{CliConsole.Accent}{CliConsole.Escape(frame.Title)}{CliConsole.Reset} {CliConsole.Muted}({CliConsole.Escape(frame.TypeName)}){CliConsole.Reset}");

        // A private header without a key yields an empty index, which is explained instead of just
        // showing no items.
        if (frame.Value is Pak { IsHeaderPrivate: true, Files.Count: 0 })
        {
            await Console.WriteLineAsync($"{CliConsole.Muted}  The file index is unavailable, because the private header requires a key.{CliConsole.Reset}");
        }

        if (frame.Filter is not null)
        {
            await Console.WriteLineAsync($"{CliConsole.Muted}  Filter: {CliConsole.Escape(frame.Filter)} ({frame.Items.Count:N0} entries){CliConsole.Reset}");
        }

        // Page 2 with PageSize 20 shows items 40 to 59, printed as [41] to [60].
        var start = frame.Page * PageSize;

        for (var index = start; index < Math.Min(start + PageSize, frame.Items.Count); index++)
        {
            var item = frame.Items[index];
            var description = ValueFormatter.Clean(item.Description, 240);
            description = item.IsFormatted ? context.Console.Formatted(description) : CliConsole.Escape(description);

            await Console.WriteLineAsync($"  [{index + 1}] {CliConsole.Muted}{CliConsole.Escape(item.Name)}:{CliConsole.Reset} {description}");
        }

        if (frame.Items.Count == 0)
        {
            await Console.WriteLineAsync($"{CliConsole.Muted}  (no items){CliConsole.Reset}");
        }

        if (frame.UnsetCount > 0)
        {
            await Console.WriteLineAsync($"{CliConsole.Muted}  {frame.UnsetCount} unset properties are not listed.{CliConsole.Reset}");
        }

        if (frame.PageCount > 1)
        {
            await Console.WriteLineAsync($"{CliConsole.Muted}  Page {frame.Page + 1} of {frame.PageCount} ({frame.Items.Count:N0} items). n next page, p previous page.{CliConsole.Reset}");
        }
    }

    private Task NoticeAsync(string text)
    {
        return Console.WriteLineAsync(CliConsole.Muted + CliConsole.Escape(text) + CliConsole.Reset);
    }

    private Task ErrorAsync(string message)
    {
        return Console.WriteLineAsync($"{CliConsole.ErrorColor}error:{CliConsole.Reset} {CliConsole.Escape(message)}");
    }
}

/// <summary>
/// One level of the browse stack; items are built on first use and cached until the filter changes.
/// </summary>
internal sealed class BrowserFrame(string title, object value, bool isFile = false)
{
    private IReadOnlyList<BrowserItem>? items;
    private string? filter;

    public string Title { get; } = title;
    public object Value { get; } = value;
    public bool IsFile { get; } = isFile;
    public int Page { get; set; }
    public int UnsetCount { get; private set; }

    public bool IsArchive => Value is Pak or ZipArchive;

    public string? Filter
    {
        get => filter;
        // A new filter drops the cached items and returns to the first page, because the old page
        // may no longer exist.
        set
        {
            filter = value;
            items = null;
            Page = 0;
        }
    }

    /// <summary>
    /// Ceiling division with a floor of 1; 41 items give 3 pages, 0 items give 1.
    /// </summary>
    public int PageCount => Math.Max(1, (Items.Count + Browser.PageSize - 1) / Browser.PageSize);

    public string TypeName => ValueFormatter.GetTypeName(Value.GetType());

    public string GetChildTitle(string name)
    {
        // Frames for files start a fresh title; index names like "[3]" attach without a dot.
        return IsFile ? name : name.StartsWith('[') ? Title + name : Title + "." + name;
    }

    public IReadOnlyList<BrowserItem> Items => items ??= CreateItems();

    public FileObject? Owner { get; init; }
    /// <summary>
    /// Defaults to true when not set by the creator.
    /// </summary>
    public bool HasExternalReferences { get; init; } = true;

    private List<BrowserItem> CreateItems()
    {
        bool isList;
        IEnumerable<InspectorMember> members;

        switch (Value)
        {
            case Pak pak:
                return pak.Select(filter).Select(entry => new BrowserItem(
                        PathPattern.ToDisplay(entry.Path),
                        entry.IsUnstored ? "No stored data" : $"{entry.File.UncompressedSize:N0} bytes",
                        OpenEntryAsync: async cancellationToken => await FileObject.OpenEntryAsync(pak, entry, cancellationToken)))
                    .ToList();

            case ZipArchive archive:
                return archive.Select(filter).Select(entry => new BrowserItem(
                        PathPattern.ToDisplay(entry.FullName),
                        $"{entry.Length:N0} bytes",
                        OpenEntryAsync: cancellationToken => Owner!.OpenEntryAsync(entry, cancellationToken)))
                    .ToList();

            default:
            {
                isList = Value is System.Collections.IEnumerable;
                members = ValueInspector.GetMembers(Value, true, HasExternalReferences);

                if (!isList)
                {
                    // Simple members come before complex ones; list elements keep their order.
                    members = members.OrderBy(member => ConsoleValueWriter.IsComplex(member.Value) ? 1 : 0);
                }

                var list = new List<BrowserItem>();
                UnsetCount = 0;

                foreach (var member in members)
                {
                    // Unset properties of objects are only counted, while null list elements stay
                    // so indices match positions.
                    if (!isList && member.Value is null && member.Error is null)
                    {
                        UnsetCount++;
                    }
                    else if (!ConsoleValueWriter.IsHiddenChunkMember(Value, member))
                    {
                        list.Add(member.Error is null
                            ? new BrowserItem(member.Name, ValueFormatter.Describe(member.Value), member.Value is string && member.IsFormatted, Value: member.Value)
                            : new BrowserItem(member.Name, $"(error: {member.Error})", Error: member.Error));
                    }
                }

                return list;
            }
        }
    }
}

internal sealed record BrowserItem(
    string Name,
    string Description,
    bool IsFormatted = false,
    object? Value = null,
    string? Error = null,
    Func<CancellationToken, Task<object>>? OpenEntryAsync = null);
