using System.IO;
using System.Windows;
using Shot;

namespace AX.Ui;

/// <summary>What the global hotkeys do in the editor's process.</summary>
public static class HotkeyActions
{
    static bool _taking;

    /// <summary>Takes a region picked on the screen under the cursor (or the last region again) into the shots folder's day folder, copies it
    /// when the shot settings say so and tells <paramref name="notify"/>; the line to show when it could not.</summary>
    public static async Task<string?> ShotAsync(CommonSettings common, ShotSettings shot, bool last, Action<string> notify)
    {
        if (_taking) return null;   // a held key takes one shot at a time
        _taking = true;
        try
        {
            var folder = Path.Combine(common.ShotDirectory, ShotTaker.DayFolder(DateTime.Now));
            if (await ShotTaker.TakeAsync(folder, common.FilePrefix, last) is not (var picture, var path))
                return last ? "다시 캡처할 지난 영역이 없습니다 · 먼저 화면을 캡처하세요" : null;   // 고르다 그만두면 말없이
            if (shot.ShotCopy)
                try { Clipboard.SetImage(picture); }
                catch (System.Runtime.InteropServices.COMException) { /* 클립보드를 다른 프로그램이 쥐고 있다. 파일은 남았다 */ }
            notify("화면을 캡처했습니다 · " + path);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or System.Runtime.InteropServices.ExternalException)
        {
            CrashGuard.Log("shot", ex);
            return "화면을 캡처하지 못했습니다 · " + ex.Message;
        }
        finally { _taking = false; }
    }
}
