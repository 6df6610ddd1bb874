/*
 * Keeps one persistent C# scripting state, so that successive lines evaluated against the same
 * globals object share variables and definitions. It also builds the script options used by both
 * this session and CompiledExpressions. The options add GBX.NET and related assemblies plus common
 * imports. When a file path is given, #load and #r are resolved relative to that file's directory.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace GbxCLI;

internal sealed class CSharpSession
{
    private readonly object globals;
    private readonly ScriptOptions options;
    private ScriptState<object>? state;

    public CSharpSession(object globals, string? filePath = null)
    {
        this.globals = globals;
        options = CreateOptions(globals.GetType(), filePath);
    }

    public static ScriptOptions CreateOptions(Type globalsType, string? filePath = null)
    {
        var options = ScriptOptions.Default
            .AddReferences(
                typeof(GBX.NET.Gbx).Assembly,
                typeof(GBX.NET.PAK.Pak).Assembly,
                typeof(System.Linq.Enumerable).Assembly,
                typeof(ImmutableDictionary<,>).Assembly,
                typeof(TmEssentials.TimeInt32).Assembly,
                globalsType.Assembly)
            .AddImports("System", "System.Collections.Generic", "System.Linq", "System.Threading.Tasks", "GBX.NET", "GBX.NET.PAK");

        // Importing the globals type's own namespace lets scripts name its types without
        // qualification.
        if (globalsType.Namespace is { } globalsNamespace)
        {
            options = options.AddImports(globalsNamespace);
        }

        // Only file-based scripts get the Lzo, ZLib and Cry assemblies and the extra imports.
        if (filePath is not null)
        {
            var fullPath = Path.GetFullPath(filePath);
            var directory = Path.GetDirectoryName(fullPath);

            options = options
                .WithFilePath(fullPath)
                .WithSourceResolver(new SourceFileResolver(ImmutableArray<string>.Empty, directory))
                .WithMetadataResolver(ScriptMetadataResolver.Default.WithBaseDirectory(directory))
                .AddReferences(typeof(GBX.NET.LZO.Lzo).Assembly, typeof(GBX.NET.ZLib.ZLib).Assembly, typeof(GBX.NET.Crypto.Cry).Assembly)
                .AddImports("System.IO", "GBX.NET.Engines.Game", "GBX.NET.Engines.MwFoundations");
        }

        return options;
    }

    public async Task<object?> EvaluateAsync(string code, CancellationToken cancellationToken = default)
    {
        // The first call creates the state from the globals, and later calls continue it. If
        // compiling or running throws, the assignment is skipped, so a failing line leaves the
        // earlier state in place.
        state = state is null
            ? await CSharpScript.RunAsync(code, options, globals, globals.GetType(), cancellationToken)
            : await state.ContinueWithAsync(code, options, cancellationToken);

        return state.ReturnValue;
    }
}
