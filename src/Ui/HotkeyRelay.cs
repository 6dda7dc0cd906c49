/*
 * Start opens a hidden window that only receives messages and registers each usable shot shortcut
 * on it, numbering the hotkeys from 1 so a WM_HOTKEY message maps straight back to the shortcut
 * id. A key that fails to register goes to the forced list when force() allows it, and then a
 * low-level keyboard hook watches every key press and swallows matching ones. Reload frees and
 * retakes everything after settings change. Reload and Dispose do nothing before Start.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace AX.Ui;

/// <summary>The process's global hotkeys: the <c>shot.*</c> shortcuts registered on a message-only window, each press handed
/// to <c>onHotkey</c> with its id. A key another program holds is taken by a keyboard hook when <c>force</c> says so.</summary>
public sealed class HotkeyRelay(string name, Func<IReadOnlyDictionary<string, string>> shortcuts, Action<string> onHotkey, Func<bool> force) : IDisposable
{
    /// <summary>
    /// KeyboardHook is the low-level keyboard hook kind passed to SetWindowsHookEx.
    /// </summary>
    const int WmHotkey = 0x0312, WmKeyDown = 0x0100, WmSysKeyDown = 0x0104, KeyboardHook = 13;
    /// <summary>
    /// With this modifier flag a held key raises one WM_HOTKEY, not a stream of repeats.
    /// </summary>
    const uint NoRepeat = 0x4000;

    /// <summary>
    /// Entry i holds the shortcut id registered as hotkey id i + 1; its count also tells Unregister
    /// which ids to free.
    /// </summary>
    readonly List<string> _registered = [];
    readonly List<(int Vk, ModifierKeys Modifiers, string Id)> _forced = [];
    HwndSource? _window;
    /// <summary>
    /// Keeps the hook delegate reachable while native code holds a pointer to it, so the garbage
    /// collector cannot free it.
    /// </summary>
    HookProc? _proc;
    IntPtr _hook;

    public void Start()
    {
        if (_window != null) return;
        // HWND_MESSAGE as parent: a window that only takes messages, never shown.
        _window = new HwndSource(new HwndSourceParameters("AX." + name + ".hotkeys") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
        _window.AddHook(OnMessage);
        Register();
    }

    /// <summary>Takes the keys again, after the settings changed them.</summary>
    public void Reload()
    {
        if (_window == null) return;
        Unregister();
        Register();
    }

    void Register()
    {
        foreach (var (id, text) in shortcuts())
        {
            if (!id.StartsWith("shot.", StringComparison.Ordinal) || !ShortcutKey.TryParse(text, out var key)) continue;
            var vk = KeyInterop.VirtualKeyFromKey(key.Key);
            // The hotkey id is the count before adding, so only successful registrations take
            // numbers: if the second of three fails, the third gets id 2.
            if (RegisterHotKey(_window!.Handle, _registered.Count + 1, (uint)key.Modifiers | NoRepeat, (uint)vk)) _registered.Add(id);
            else if (force()) _forced.Add((vk, key.Modifiers, id));
            else Trace.WriteLine($"hotkey: {text} ({id}) is held by another program");
        }
        // The hook is installed only when some key was forced; thread 0 makes it see keys for the
        // whole desktop.
        if (_forced.Count > 0)
            _hook = SetWindowsHookEx(KeyboardHook, _proc = OnKey, GetModuleHandle(null), 0);
    }

    void Unregister()
    {
        // Frees ids 1 to Count, the same numbering Register handed out.
        for (var i = 1; i <= _registered.Count; i++) UnregisterHotKey(_window!.Handle, i);
        _registered.Clear();
        _forced.Clear();
        if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Ids outside 1 to Count are left unhandled for other hooks.
        if (msg == WmHotkey && wParam.ToInt32() is var n && n >= 1 && n <= _registered.Count)
        {
            handled = true;
            onHotkey(_registered[n - 1]);
        }
        return IntPtr.Zero;
    }

    /// <summary>The low-level hook runs on this thread's message loop: a forced key is taken and not passed on.</summary>
    IntPtr OnKey(int code, IntPtr message, IntPtr info)
    {
        if (code >= 0 && (int)message is WmKeyDown or WmSysKeyDown)
        {
            // vkCode is the first field of the low-level hook's key structure.
            var vk = Marshal.ReadInt32(info);
            foreach (var (key, modifiers, id) in _forced)
                if (key == vk && modifiers == Held())
                {
                    // Posting keeps the hook quick; returning 1 stops the key from reaching other
                    // programs.
                    _window?.Dispatcher.BeginInvoke(() => onHotkey(id));
                    return 1;
                }
        }
        return CallNextHookEx(IntPtr.Zero, code, message, info);
    }

    static ModifierKeys Held()
    {
        static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
        // The high bit of GetAsyncKeyState means the key is down now; either Windows key counts.
        return (Down(0x12) ? ModifierKeys.Alt : 0) | (Down(0x11) ? ModifierKeys.Control : 0)
            | (Down(0x10) ? ModifierKeys.Shift : 0) | (Down(0x5B) || Down(0x5C) ? ModifierKeys.Windows : 0);
    }

    public void Dispose()
    {
        if (_window == null) return;
        // The hotkeys belong to the window's handle, so they are freed before the window goes.
        Unregister();
        _window.Dispose();
        _window = null;
    }

    delegate IntPtr HookProc(int code, IntPtr message, IntPtr info);

    [DllImport("user32.dll", SetLastError = true)] static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hwnd, int id);
    [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SetWindowsHookEx(int kind, HookProc proc, IntPtr module, uint thread);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr info);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string? name);
}
