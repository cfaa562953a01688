/*
 * Reads the foreground window's handle, title, owning process name and executable path through
 * user32 calls and the process list. It returns null when no window is in the foreground.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using UniversalVoiceCommand.Models;

namespace UniversalVoiceCommand.Services;

public interface IForegroundWindowNative
{
    IntPtr GetForegroundWindow();
}

public interface IForegroundWindowDetector
{
    ForegroundWindowInfo? GetCurrent();
}

public sealed class Win32ForegroundWindowNative : IForegroundWindowNative, IForegroundWindowDetector
{
    public IntPtr GetForegroundWindow() => NativeGetForegroundWindow();

    /// <summary>
    /// ExecutablePath is null where Windows refuses access to the process's main module.
    /// </summary>
    public ForegroundWindowInfo? GetCurrent()
    {
        var handle = NativeGetForegroundWindow();
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        GetWindowThreadProcessId(handle, out var processId);
        // GetWindowText writes at most Capacity - 1 characters plus a terminator, so titles longer
        // than 511 characters are cut off.
        var title = new StringBuilder(512);
        GetWindowText(handle, title, title.Capacity);
        // The Process is disposed at the end of the method; only its strings are kept.
        using var process = Process.GetProcessById((int)processId);
        string? path;
        try
        {
            // MainModule throws Win32Exception for a process this one cannot read.
            path = process.MainModule?.FileName;
        }
        catch (Win32Exception)
        {
            path = null;
        }

        // Process.ProcessName has no ".exe" extension.
        return new ForegroundWindowInfo(handle, process.ProcessName, path, title.ToString());
    }

    /// <summary>
    /// EntryPoint lets the import take another name, so it does not clash with the public
    /// GetForegroundWindow method.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr NativeGetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, StringBuilder text, int maxCount);
}
