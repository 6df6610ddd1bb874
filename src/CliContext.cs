/*
 * Holds the per-run state shared by commands: the reader, the console for the output writer, the
 * interactive flag, the run-wide token, and at most one current operation that Ctrl+C can stop
 * without ending the run.
 */
using GBX.NET;
using GBX.NET.LZO;
using GBX.NET.ZLib;

namespace GbxCLI;

internal sealed record CliContext(
    TextReader Input,
    TextWriter Output,
    bool IsInteractive,
    CancellationToken CancellationToken
) {
    private CancellationTokenSource? operation;

    public CliConsole Console { get; } = CliConsole.Create(Output);
    public bool PauseOnError { get; set; }

    public async Task<bool> TryRunCancellableAsync(Func<CancellationToken, Task> work) {
        using var source = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken);
        // Ctrl+C reads this field from the handler's thread, so Volatile accesses keep the write
        // visible. A nested call replaces the field, and its finally clears it.
        Volatile.Write(ref operation, source);

        try {
            await work(source.Token);
            return true;
        } catch (OperationCanceledException) when (source.IsCancellationRequested && !CancellationToken.IsCancellationRequested) {
            return false;
        } finally {
            Volatile.Write(ref operation, null);
        }
    }

    public bool TryCancelOperation() {
        try {
            var source = Volatile.Read(ref operation);

            if (source is null) {
                return false;
            }

            source.Cancel();
            return true;
        } catch (ObjectDisposedException) {
            return false;
        }
    }
}
