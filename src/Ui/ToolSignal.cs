using System.Runtime.InteropServices;

namespace AX.Ui;

/// <summary>What a tool tells the others it changed (wParam of <see cref="ToolSignal.Message"/>).</summary>
public enum ToolSignalKind { CommonSettings = 1, PickWindowSettings = 2 }

/// <summary>A window message broadcast to the AX tools' windows: the kind in wParam, the sender's process id in lParam.</summary>
public static class ToolSignal
{
    static readonly IntPtr Broadcast = new(0xFFFF);

    /// <summary>The message id every AX tool registers under the same name.</summary>
    public static int Message { get; } = (int)RegisterWindowMessage("AX.ToolSignal");

    public static void Post(ToolSignalKind kind) =>
        PostMessage(Broadcast, (uint)Message, (IntPtr)(int)kind, Environment.ProcessId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint RegisterWindowMessage(string name);

    [DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
}
