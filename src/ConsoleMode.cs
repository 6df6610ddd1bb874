/*
 * Console facts that decide whether the start menu pauses before closing and whether ANSI codes can
 * be written. On Windows they come from the console API; elsewhere a terminal is never owned by the
 * process and understands ANSI codes.
 */
using System.Runtime.InteropServices;

namespace GbxCLI;

internal static class ConsoleMode
{
    private const int StdOutputHandle = -11;
    private const int StdErrorHandle = -12;
    private const uint EnableVirtualTerminalProcessing = 0x0004;

    /// <summary>True only when this process is the sole one on its console, as when started from Explorer or a shortcut.</summary>
    public static bool OwnsConsoleWindow()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var processes = new uint[2];
        return GetConsoleProcessList(processes, (uint)processes.Length) == 1;
    }

    /// <summary>Turns on ANSI output for stdout or stderr where it is off, and says whether ANSI can be used.</summary>
    public static bool TryEnableVirtualTerminal(bool error)
    {
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        var handle = GetStdHandle(error ? StdErrorHandle : StdOutputHandle);
        return GetConsoleMode(handle, out var mode) &&
            ((mode & EnableVirtualTerminalProcessing) != 0 || SetConsoleMode(handle, mode | EnableVirtualTerminalProcessing));
    }

    [DllImport("kernel32.dll")]
    private static extern uint GetConsoleProcessList([Out] uint[] processList, uint processCount);

    [DllImport("kernel32.dll")]
    private static extern nint GetStdHandle(int handle);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetConsoleMode(nint handle, out uint mode);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetConsoleMode(nint handle, uint mode);
}
