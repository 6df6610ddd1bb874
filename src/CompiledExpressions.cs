/*
 * Compiles a fixed list of C# expressions into a chain of scripts, where each script continues the
 * one before it, so later expressions can use variables that earlier ones declared. It runs the
 * whole chain against a globals object. Each globals type is compiled once, and the outcome is
 * cached, whether it is the scripts or the first failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace GbxCLI;

internal sealed class CompiledExpressions
{
    private IReadOnlyList<string> expressions;
    /// <summary>
    /// The key is the runtime type of the globals object, because script options and the globals
    /// type are fixed at compile time. A cached failure is thrown again on every later call with
    /// that type.
    /// </summary>
    private readonly Dictionary<Type, Result> compiled;

    public CompiledExpressions(IReadOnlyList<string> expressions)
    {
        this.expressions = expressions;
        compiled = new Dictionary<Type, Result>();
    }

    public async Task<object?[]> EvaluateAsync(object globals, CancellationToken cancellationToken = default)
    {
        var globalsType = globals.GetType();
        if (!compiled.TryGetValue(globalsType, out var result))
        {
            result = Compile(globalsType);
            compiled[globalsType] = result;
        }

        var scripts = result.Scripts ?? throw result.Error!;
        var values = new object?[scripts.Length];
        ScriptState<object>? scriptState = null;

        // The first script starts from the globals, and every later one resumes from the previous
        // state. For example, ["var n = 2", "n * 3"] yields [null, 6].
        for (var i = 0; i < scripts.Length; i++)
        {
            scriptState = scriptState is null
                ? await scripts[i].RunAsync(globals, cancellationToken)
                : await scripts[i].RunFromAsync(scriptState, cancellationToken);

            values[i] = scriptState.ReturnValue;
        }

        return values;
    }

    private Result Compile(Type globalsType)
    {
        var options = CSharpSession.CreateOptions(globalsType);
        var scripts = new Script<object>[expressions.Count];

        for (var i = 0; i < scripts.Length; i++)
        {
            scripts[i] = i == 0
                ? CSharpScript.Create(expressions[i], options, globalsType)
                : scripts[i - 1].ContinueWith(expressions[i], options);

            // Only errors stop compilation, and warnings are dropped. The first expression that
            // has errors ends the loop, and its errors are joined with spaces into the exception
            // message.
            var errors = scripts[i].Compile()
                .Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error)
                .ToArray();

            if (errors.Length > 0)
            {
                return new Result(null, new CompilationErrorException(
                    string.Join(" ", errors.Select(error => error.ToString())),
                    ImmutableCollectionsMarshal.AsImmutableArray(errors.ToArray())));
            }
        }

        return new Result(scripts, null);
    }

    private sealed record Result(Script<object>[]? Scripts, CompilationErrorException? Error);
}
