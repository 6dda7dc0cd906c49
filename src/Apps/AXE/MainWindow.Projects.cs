/*
 * Groups small value structs for cursor position, window size limits and monitor areas; none of
 * their fields are assigned in this code, so the warning for never-assigned fields is turned off
 * until the end.
 */
#pragma warning disable CS0649 // 네이티브 쪽이 채운다.

namespace EVRARO;

public sealed partial class MainWindow
{
    /// <summary>화면 좌표의 마우스 자리.</summary>
    private struct CursorPoint
    {
        public int X;
        public int Y;
    }

    /// <summary>창 크기 한계(최대화 크기·자리, 끌기 최소·최대 크기).</summary>
    private struct MinMaxInfo
    {
        /// <summary>
        /// C# structs use sequential layout by default, so the field order here is the memory order
        /// and must stay as written.
        /// </summary>
        public NativePoint Reserved;
        public NativePoint MaxSize;
        public NativePoint MaxPosition;
        public NativePoint MinTrackSize;
        public NativePoint MaxTrackSize;
    }

    /// <summary>모니터 전체 칸과 작업 칸.</summary>
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public int Flags;
    }

    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
#pragma warning restore CS0649
