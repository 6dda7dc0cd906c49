using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace AX.Ui;

public static class ShellReveal
{
    /// <summary>Shows the first path that exists in Explorer: a folder opened, a file selected in its folder. An error text, or null.</summary>
    public static string? Reveal(IReadOnlyList<string> paths)
    {
        if (paths.FirstOrDefault(Path.Exists) is not { } found) return "파일을 찾을 수 없습니다";
        var path = Path.GetFullPath(found);
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", Directory.Exists(path) ? $"\"{path}\"" : $"/select,\"{path}\"")
                { UseShellExecute = true })?.Dispose();
            return null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            return "탐색기를 열지 못했습니다 · " + e.Message;
        }
    }
}

/// <summary>The shell's recycle bin: what is sent there can be put back.</summary>
public static class RecycleBin
{
    const uint Delete = 3;
    const ushort Silent = 0x4, NoConfirmation = 0x10, AllowUndo = 0x40, NoErrorUi = 0x400, WantNukeWarning = 0x4000;

    /// <summary>Throws <see cref="IOException"/> when the file stays where it is, <see cref="OperationCanceledException"/>
    /// when the shell's operation was called off (a file too big for the bin, declined).</summary>
    public static void Send(string path, Window? owner)
    {
        var full = Path.GetFullPath(path);
        if (!Path.Exists(full)) throw new FileNotFoundException("파일이 없습니다", full);
        var op = new FileOp
        {
            Owner = owner is null ? 0 : new WindowInteropHelper(owner).Handle,
            Func = Delete,
            From = full + "\0\0",
            Flags = (ushort)(Silent | NoConfirmation | AllowUndo | NoErrorUi | WantNukeWarning),   // asked already; warn only where it would not be undoable
        };
        var result = SHFileOperation(ref op);
        if (op.Aborted) throw new OperationCanceledException("휴지통으로 보내기를 취소했습니다");
        if (result != 0 || Path.Exists(full)) throw new IOException($"휴지통으로 보내지 못했습니다 (0x{result:X}) · {full}");
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FileOp
    {
        public nint Owner;
        public uint Func;
        public string From;
        public string? To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool Aborted;
        public nint NameMappings;
        public string? Title;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHFileOperation(ref FileOp op);
}

/// <summary>The recycle bin for a run of files under one owner window.</summary>
public sealed class Recycler(Window owner)
{
    public void Send(string path) => RecycleBin.Send(path, owner);
}

/// <summary>A storage folder's contents following it to a new folder: asked first, then moved; paths inside follow.</summary>
public static class StorageMove
{
    /// <summary>Asks whether the old folder's files go along, and moves them if so; nothing moved when there is nothing to move or the answer is no.</summary>
    public static StorageMoveResult AskAndMove(Window owner, string from, string to, string what)
    {
        try
        {
            if (PathCompare.Same(from, to) || !Directory.Exists(from) || !Directory.EnumerateFileSystemEntries(from).Any()) return new(false, null, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new(false, null, null); }
        if (!AxMessage.Confirm(owner, $"이전 폴더의 {what} 파일을 새 폴더로 옮길까요?",
                "옮기면 목록과 열린 프로젝트가 새 자리를 따라갑니다 · 이름이 겹치면 새 이름을 붙입니다.",
                "옮기기", "그대로 두기", subject: $"{from} → {to}"))
            return new(false, null, null);
        try { return StorageMover.Move(from, to); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new(false, null, "이전 폴더의 파일을 옮기지 못했습니다 · " + e.Message);
        }
    }

    /// <summary>Where a path is after the move.</summary>
    public static string Follow(string path, string from, string to, IReadOnlyDictionary<string, string>? outcome) =>
        StorageMover.Follow(path, from, to, outcome);
}
