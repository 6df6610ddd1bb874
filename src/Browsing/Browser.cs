/*
 * Runs an interactive console loop over a stack of frames, where each frame wraps one value being
 * viewed and the top frame is the current view. Commands read from the context's input push a
 * frame when an item is opened and pop frames on .. or /. They also page and filter the top frame,
 * and change or save the nearest Gbx at or below it. BrowserFrame builds its numbered item list
 * lazily from an archive's entries or a value's members, and keeps it until a filter change or an
 * edit clears it. Edits mark the Gbx's file frame dirty, and the .., / and quit commands ask
 * before closing dirty frames.
 */
using System.IO.Compression;
using GBX.NET;
using GBX.NET.Engines.MwFoundations;
using GBX.NET.PAK;

namespace GbxCLI.Browsing;

internal sealed class Browser
{
    public const int PageSize = 20;

    private const string HelpText = "Enter a number to open an item, .. to go back, / for the root, n and p for the next and previous page, f <pattern> to filter archive entries (f alone clears it), set <number> <value> to change a value of a Gbx, save or save as <path> to write it (add --force to write despite the check), or q to quit. A saved Gbx includes a GBX.NET signature.";

    private readonly CliContext context;
    /// <summary>
    /// Index 0 is always the file frame that was opened first, and Current is the last entry, so a
    /// file frame always exists at or below the top.
    /// </summary>
    private readonly List<BrowserFrame> frames = [];

    private CliConsole Console => context.Console;
    private BrowserFrame Current => frames[^1];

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
        browser.PushFile(file.Name, file.Value, file);

        // Only a Gbx opened directly from disk gets a save path. Archive entries and non-Gbx files
        // start with none, so plain save asks for save as until a path has been given.
        browser.frames[0].SavePath = file.Value is Gbx && !file.IsArchiveEntry ? file.InputPath : null;

        return browser.RunAsync();
    }

    private async Task RunAsync()
    {
        await RenderAsync();

        while (true)
        {
            // The trailing * appears while any open frame, not just the current one, holds unsaved
            // edits.
            await Console.WriteAsync($"{CliConsole.Escape(Current.TypeName)}{(frames.Any(frame => frame.IsDirty) ? "*" : "")}> ");

            var input = await context.Input.ReadLineAsync(context.CancellationToken);

            // A null line means the input has ended, and the loop returns at once without the
            // discard prompt that quit gives.
            if (input is null)
            {
                return;
            }

            var command = input.Trim();

            switch (command)
            {
                case "quit" or "exit" or "q":
                    if (await ConfirmDiscardAsync(frames))
                    {
                        return;
                    }

                    // A declined discard keeps the browser running with all frames open.
                    continue;

                case "":
                    await RenderAsync();
                    continue;

                case "help" or "?" or "h":
                    await NoticeAsync(HelpText);
                    continue;

                case "..":
                    if (frames.Count == 1)
                    {
                        await NoticeAsync("Already at the root.");
                        continue;
                    }

                    // .. closes only the current frame, so only that frame's dirty flag is
                    // checked.
                    if (await ConfirmDiscardAsync([Current]))
                    {
                        frames.RemoveAt(frames.Count - 1);
                        await RenderAsync();
                    }

                    continue;

                case "/":
                    // / keeps frames[0], the file frame, and closes everything above it, including
                    // the Node frame that PushFile places on top of a Gbx.
                    if (await ConfirmDiscardAsync(frames.Skip(1)))
                    {
                        frames.RemoveRange(1, frames.Count - 1);
                        await RenderAsync();
                    }

                    continue;

                case "n" or "p":
                {
                    // Pages are zero-based. On page 0 of 3, n gives 1 and p gives -1, which the
                    // bound check rejects without moving.
                    var page = Current.Page + (command == "n" ? 1 : -1);

                    switch (page)
                    {
                        case < 0:
                        case var _ when page >= Current.PageCount:
                            await NoticeAsync(command == "n" ? "Already on the last page." : "Already on the first page.");
                            continue;
                    }

                    Current.Page = page;

                    await RenderAsync();

                    continue;
                }

                case "f":
                // Matches f alone and f followed by a space, so a word such as foo falls through
                // to the number parse and is reported as unknown.
                case var _ when command.Length >= 2 && command[0] == 'f' && command[1] == ' ':
                    if (!Current.IsArchive)
                    {
                        await NoticeAsync("Filters only apply to archive entries.");
                        continue;
                    }

                    // Dropping the leading f and trimming gives the pattern. For f alone the
                    // pattern is empty, which clears the filter, and setting Filter also rebuilds
                    // the list and returns to page 0.
                    var pattern = command[1..].Trim();

                    Current.Filter = pattern.Length == 0 ? null : pattern;

                    await RenderAsync();

                    continue;

                case var _ when command.Length >= 4 && command[..4] == "set ":
                    await SetAsync(command[4..].Trim());
                    continue;

                case "save":
                case var _ when command.Length >= 5 && command[..5] == "save ":
                    // Both forms pass on the text after save: save gives an empty string, and save
                    // as out.Gbx gives as out.Gbx, which SaveAsync splits further.
                    await SaveAsync(command[4..].Trim());
                    continue;
            }

            // Any other input that parses as an integer opens the item with that one-based number.
            if (int.TryParse(command, out var index))
            {
                await OpenAsync(index);
            }
            else
            {
                await NoticeAsync("Unknown command: " + command + ". Enter ? for help.");
            }
        }
    }

    /// <summary>
    /// Archive entries become new file frames, and internal node links and composite values become
    /// child frames. Other values are printed on one line, and the current frame stays in place.
    /// </summary>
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
            if (item.OpenEntryAsync is not null)
            {
                object? value = null;

                // The runner returns only whether the work finished, so the opened value is
                // captured through the lambda into value.
                if (!await context.TryRunCancellableAsync(async cancellationToken => value = await item.OpenEntryAsync(cancellationToken)))
                {
                    await NoticeAsync("Opening was canceled.");
                    return;
                }

                // The new file frame keeps the Owner of the frame it was opened from, and
                // ZipArchive frames use that Owner to open their own entries.
                PushFile(item.Name, value, Current.Owner);
                await RenderAsync();
                return;
            }

            // Members that threw while being read carry their message instead of a value, and
            // opening them shows that message.
            if (item.Error is not null)
            {
                await ErrorAsync(item.Error);
                return;
            }

            switch (item.Value)
            {
                // An internal node reference is followed into the node it links to, while other
                // references and nulls have nothing to open and are only described.
                case NodeRef { Kind: NodeRefKind.Internal } link:
                    frames.Add(new BrowserFrame(Current.GetChildTitle(item.Name), link.Node)
                    {
                        HasExternalReferences = Current.HasExternalReferences
                    });

                    await RenderAsync();
                    break;

                case NodeRef or null:
                    await Console.WriteLineAsync($"{CliConsole.Dim}{CliConsole.Escape(item.Name)}:{CliConsole.Reset} {CliConsole.Escape(ValueFormatter.Describe(item.Value))}");
                    break;

                case var value when ValueInspector.IsScalar(value):
                {
                    // Scalars are cleaned with an int.MaxValue limit, unlike the 240-character
                    // limit used for list descriptions.
                    var text = ValueFormatter.Clean(ValueFormatter.Describe(value), int.MaxValue);
                    await Console.WriteLineAsync($"{CliConsole.Dim}{CliConsole.Escape(item.Name)}:{CliConsole.Reset} {CliConsole.Escape(text)}");
                    break;
                }

                case var value:
                    // Child frames copy HasExternalReferences from their parent, so every frame
                    // below a file inspects members the same way as that file.
                    frames.Add(new BrowserFrame(Current.GetChildTitle(item.Name), value)
                    {
                        HasExternalReferences = Current.HasExternalReferences
                    });

                    await RenderAsync();
                    break;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await ErrorAsync(exception.Message);
        }
    }

    /// <summary>
    /// Assigns a new value, given as text, to a scalar or null member listed in the current frame.
    /// It then refreshes the frames that may show that member.
    /// </summary>
    private async Task SetAsync(string arguments)
    {
        // The split happens at the first space only, so set 3 My map gives index 3 and the value
        // My map.
        var parts = arguments.Split(' ', 2, StringSplitOptions.TrimEntries);

        if (parts.Length < 2 || !int.TryParse(parts[0], out var index))
        {
            await NoticeAsync("Use set <number> <value>, such as set 3 My map.");
            return;
        }

        if (index < 1 || index > Current.Items.Count)
        {
            await NoticeAsync($"There is no item {index}.");
            return;
        }

        var item = Current.Items[index - 1];
        // The edit targets the nearest file frame at or below the top, and frames[0] is always a
        // file, so an index is always found. Only a file frame holding a Gbx is accepted, and
        // archive entries are refused.
        var fileIndex = frames.FindLastIndex(frame => frame.IsFile);
        var gbx = frames[fileIndex].Value as Gbx;

        if (gbx is null || item.OpenEntryAsync is not null)
        {
            await NoticeAsync("Only values of a Gbx can be set.");
            return;
        }

        if (item.Value is not null && !ValueInspector.IsScalar(item.Value))
        {
            await NoticeAsync($"{item.Name} has values of its own. Open it with {index}, then set them.");
            return;
        }

        var raw = parts[1];
        // One pair of surrounding quotes is removed, so a quoted value keeps inner and trailing
        // spaces, while a lone quote character is kept as is.
        var text = raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"' ? raw[1..^1] : raw;

        try
        {
            // The member path is built from frame titles. The file frame leaves names bare and the
            // root node frame is titled Node, so the path reads like Node.X[2].Y and is resolved
            // from the Gbx itself.
            var change = MemberPath.Parse(Current.GetChildTitle(item.Name)).Assign(gbx, text);
            // The dirty flag belongs to the file frame rather than to the frame where the value
            // was set. As a result, .. from a nested frame does not prompt, and the prompt comes
            // only when the file frame itself is closed.
            frames[fileIndex].IsDirty = true;

            // Frames inside this Gbx may hold a value of a member that was just mutated.
            RefreshFrames(fileIndex, gbx);

            await RenderAsync();
            await Console.WriteLineAsync($"{CliConsole.Dim}{CliConsole.Escape(change.Path)}:{CliConsole.Reset} {Describe(change.OldValue)} {CliConsole.Dim}->{CliConsole.Reset} {Describe(change.NewValue)}");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await ErrorAsync(exception.Message);
        }
    }

    /// <summary>
    /// Re-resolves each frame above the file frame from its title path, because an assignment can
    /// replace an object or boxed value that the frame still holds. A path that now yields a
    /// different non-null instance swaps in a copy holding that instance, keeping page, filter and
    /// flags. A path that fails or yields null keeps the old value, and every frame from the file
    /// upward then drops its cached items.
    /// </summary>
    private void RefreshFrames(int fileIndex, Gbx gbx)
    {
        for (var index = fileIndex + 1; index < frames.Count; index++)
        {
            try
            {
                var value = MemberPath.Parse(frames[index].Title).GetValue(gbx);

                if (value is not null && !ReferenceEquals(value, frames[index].Value))
                {
                    frames[index] = frames[index].WithValue(value);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            { }

            frames[index].Refresh();
        }

        frames[fileIndex].Refresh();
    }

    /// <summary>
    /// Writes the Gbx of the nearest file frame through CheckedGbxWriter, either to its save path
    /// or to the path given after save as.
    /// </summary>
    private async Task SaveAsync(string arguments)
    {
        const string forceFlag = "--force";

        // The arguments are parsed in order: an optional as, then an optional --force, then the
        // path. So save --force gives force with an empty rest, and save as --force out.Gbx gives
        // force with the rest out.Gbx.
        var saveAs = arguments == "as" || arguments.StartsWith("as ", StringComparison.Ordinal);
        var rest = saveAs ? arguments[2..].Trim() : arguments;
        var force = rest == forceFlag || rest.StartsWith(forceFlag + ' ', StringComparison.Ordinal);
        rest = force ? rest[forceFlag.Length..].Trim() : rest;

        var frame = frames[frames.FindLastIndex(frame => frame.IsFile)];

        if (frame.Value is not Gbx gbx)
        {
            await NoticeAsync("Only a Gbx can be saved.");
            return;
        }

        // Plain save takes no path, so save out.Gbx is rejected rather than read as save as.
        if (!saveAs && rest.Length > 0)
        {
            await NoticeAsync("Use save, or save as <path>.");
            return;
        }

        var path = saveAs ? Cli.CleanPath(rest) : frame.SavePath;

        // An empty save path here means the frame came from an archive or has never been given a
        // path.
        if (string.IsNullOrEmpty(path))
        {
            await NoticeAsync(saveAs ? "Use save as <path>." : "This Gbx is inside an archive, which is never written. Use save as <path>.");
            return;
        }

        try
        {
            await CheckedGbxWriter.WriteAsync(gbx, path, Console, true, force, context.CancellationToken);
            // Only a write that returns without throwing clears the dirty flag and makes the new
            // path the target of later plain saves.
            frame.IsDirty = false;
            frame.SavePath = path;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await ErrorAsync(exception.Message);
        }
    }

    /// <summary>
    /// Returns true at once when none of the given frames is dirty. Otherwise it returns true only
    /// when the reply is y or yes in any letter case, and any other reply, including end of input,
    /// keeps the frames open.
    /// </summary>
    private async Task<bool> ConfirmDiscardAsync(IEnumerable<BrowserFrame> closed)
    {
        string[] dirty = [.. closed.Where(frame => frame.IsDirty).Select(frame => frame.Title)];

        if (dirty.Length == 0)
        {
            return true;
        }

        await Console.WriteAsync($"{CliConsole.Dim}{CliConsole.Escape(string.Join(", ", dirty))} has unsaved changes. Enter y to discard them:{CliConsole.Reset} ");
        var answer = await context.Input.ReadLineAsync(context.CancellationToken);

        switch (answer?.Trim().ToLowerInvariant())
        {
            case "y" or "yes":
                return true;

            default:
                return false;
        }
    }

    private static string Describe(object? value)
    {
        return CliConsole.Escape(ValueFormatter.Clean(ValueFormatter.Describe(value), 240));
    }

    private void PushFile(string name, object value, FileObject? owner)
    {
        var hasExternalReferences = ValueInspector.HasExternalReferences(value);

        frames.Add(new BrowserFrame(name, value, isFile: true)
        {
            Owner = owner,
            HasExternalReferences = hasExternalReferences
        });

        // A Gbx with a CMwNod root also gets a Node frame on top, so opening a Gbx lands on its
        // node and .. returns to the file frame. Both frames share the external-reference flag
        // computed once from the file value.
        if (value is Gbx gbx && gbx.Node is CMwNod root)
        {
            frames.Add(new BrowserFrame("Node", root)
            {
                HasExternalReferences = hasExternalReferences
            });
        }
    }

    private async Task RenderAsync()
    {
        var frame = Current;

        await Console.WriteLineAsync(string.Empty);
        await Console.WriteLineAsync($"{CliConsole.Header}{CliConsole.Escape(frame.Title)}{CliConsole.Reset} {CliConsole.Dim}({CliConsole.Escape(frame.TypeName)}){CliConsole.Reset}");

        if (frame.Value is Pak pak
            && pak.IsHeaderPrivate
            && pak.Files is { Count: 0 })
        {
            await Console.WriteLineAsync($"{CliConsole.Dim}  The file index is unavailable, because the private header requires a key.{CliConsole.Reset}");
        }

        if (frame.Filter is not null)
        {
            await Console.WriteLineAsync($"{CliConsole.Dim}  Filter: {CliConsole.Escape(frame.Filter)} ({frame.Items.Count:N0} entries){CliConsole.Reset}");
        }

        // Numbers run across pages: page index 1 shows [21] to [40], the same numbers that open
        // and set accept.
        var start = frame.Page * PageSize;

        for (var index = start; index < Math.Min(start + PageSize, frame.Items.Count); index++)
        {
            var item = frame.Items[index];
            var description = ValueFormatter.Clean(item.Description, 240);
            // Only items marked as formatted go through Console.Formatted, and all other text is
            // escaped.
            description = item.IsFormatted ? Console.Formatted(description) : CliConsole.Escape(description);

            await Console.WriteLineAsync($"  [{index + 1}] {CliConsole.Dim}{CliConsole.Escape(item.Name)}:{CliConsole.Reset} {description}");
        }

        if (frame.Items.Count == 0)
        {
            await Console.WriteLineAsync($"{CliConsole.Dim}  (no items){CliConsole.Reset}");
        }

        if (frame.UnsetCount > 0)
        {
            await Console.WriteLineAsync($"{CliConsole.Dim}  {frame.UnsetCount} unset properties are not listed.{CliConsole.Reset}");
        }

        if (frame.PageCount > 1)
        {
            await Console.WriteLineAsync($"{CliConsole.Dim}  Page {frame.Page + 1} of {frame.PageCount} ({frame.Items.Count:N0} items). n next page, p previous page.{CliConsole.Reset}");
        }
    }

    private Task NoticeAsync(string text) => Console.WriteLineAsync($"{CliConsole.Dim}{CliConsole.Escape(text)}{CliConsole.Reset}");

    private Task ErrorAsync(string message) => Console.WriteLineAsync($"{CliConsole.Error}error:{CliConsole.Reset} {CliConsole.Escape(message)}");
}

/// <summary>
/// Holds one level of the browser stack: a value, a title that doubles as its member path, and view
/// state such as page, filter and dirty flag. Its items are built on first use and cached until
/// Refresh runs or the filter changes.
/// </summary>
internal sealed class BrowserFrame
{
    public BrowserFrame(string title, object value, bool isFile = false)
    {
        Title = title;
        Value = value;
        IsFile = isFile;
        // The object initializers used in Browser replace this default with the flag inherited
        // from the file.
        HasExternalReferences = true;
    }

    public string Title { get; }
    public object Value { get; }
    public bool IsFile { get; }
    public int Page { get; set; }
    public int UnsetCount { get; private set; }
    public bool IsArchive => Value is Pak or ZipArchive;

    private IReadOnlyList<BrowserItem>? items;
    private string? filter;

    public string? Filter
    {
        get => filter;
        // Changing the filter drops the cached items and returns to the first page, because old
        // page numbers may not exist in the new list.
        set
        {
            filter = value;
            items = null;
            Page = 0;
        }
    }

    /// <summary>
    /// Rounds up and never returns zero: 41 items give (41 + 19) / 20 = 3 pages, and 0 items give
    /// 1, so page 0 stays valid.
    /// </summary>
    public int PageCount => Math.Max(1, (Items.Count + Browser.PageSize - 1) / Browser.PageSize);
    public string TypeName => ValueFormatter.GetTypeName(Value.GetType());
    /// <summary>
    /// File frames leave child names bare, so paths start at the Gbx. Names starting with [ are
    /// appended directly, so Node.X plus [2] gives Node.X[2], while other names are joined with a
    /// dot.
    /// </summary>
    public string GetChildTitle(string name) => IsFile ? name : name.StartsWith('[') ? Title + name : Title + "." + name;

    public IReadOnlyList<BrowserItem> Items => items ??= CreateItems();
    public FileObject? Owner { get; init; }
    public bool HasExternalReferences { get; init; }
    public bool IsDirty { get; set; }

    /// <summary>
    /// The path the Gbx itself is written to with save.
    /// </summary>
    public string? SavePath { get; set; }

    public void Refresh() => items = null;

    /// <summary>
    /// The filter is copied through the field rather than the property, so the setter's page reset
    /// does not undo the copied Page.
    /// </summary>
    public BrowserFrame WithValue(object value) => new(Title, value, IsFile)
    {
        Owner = Owner,
        HasExternalReferences = HasExternalReferences,
        IsDirty = IsDirty,
        SavePath = SavePath,
        Page = Page,
        filter = filter
    };

    /// <summary>
    /// Archive entries, filtered by the pattern, get a size description and an opener but no value,
    /// while other values are listed member by member.
    /// </summary>
    private List<BrowserItem> CreateItems()
    {
        switch (Value)
        {
            case Pak pak:
                // Entries without stored data are described without reading File, which the other
                // branch dereferences for its uncompressed size.
                return [.. pak.Select(filter).Select(entry => new BrowserItem(
                    PathPattern.ToDisplay(entry.Path),
                    entry.IsUnstored ? "No stored data" : $"{entry.File!.UncompressedSize:N0} bytes",
                    false,
                    null,
                    null,
                    async cancellationToken => await FileObject.OpenEntryAsync(pak, entry, cancellationToken)))];

            case ZipArchive archive:
                // Zip entries are opened through the frame's Owner, the FileObject the archive
                // came from.
                return [.. archive.Select(filter).Select<ZipArchiveEntry, BrowserItem>(entry => new(
                    PathPattern.ToDisplay(entry.FullName),
                    $"{entry.Length:N0} bytes",
                    false,
                    null,
                    null,
                    cancellationToken => Owner!.OpenEntryAsync(entry, cancellationToken)))];
        }

        var isSequence = Value is System.Collections.IEnumerable;
        IEnumerable<InspectorMember> members = ValueInspector.GetMembers(Value, true, HasExternalReferences);

        if (!isSequence)
        {
            // Outside sequences, simple members come before complex ones, and OrderBy is stable,
            // so each group keeps the inspector's order.
            members = members.OrderBy(member => ConsoleValueWriter.IsComplex(member.Value) ? 1 : 0);
        }

        var items = new List<BrowserItem>();
        UnsetCount = 0;

        foreach (var member in members)
        {
            // Null members of non-sequences that have no error are counted rather than listed,
            // while null sequence elements stay in the list so item numbers follow element
            // positions.
            if (!isSequence && member.Value is null && member.Error is null)
            {
                UnsetCount++;
                continue;
            }

            if (ConsoleValueWriter.IsHiddenChunkMember(Value, member))
            {
                continue;
            }

            // A member that failed becomes an item with no value and the error text, which
            // OpenAsync reports instead of opening it. IsFormatted is kept only for string values.
            items.Add(member.Error is null
                ? new BrowserItem(
                    member.Name,
                    ValueFormatter.Describe(member.Value),
                    member.IsFormatted && member.Value is string,
                    member.Value)
                : new BrowserItem(member.Name, "(error: " + member.Error + ")", false, null, member.Error));
        }

        return items;
    }
}

internal sealed record BrowserItem(
    string Name,
    string Description,
    bool IsFormatted = false,
    object? Value = null,
    string? Error = null,
    Func<CancellationToken, Task<object>>? OpenEntryAsync = null);
