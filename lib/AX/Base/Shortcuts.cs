namespace AX.Base;

/// <summary>One row of the shortcuts table: its id, the settings group it is listed under, its name, and its key by default ("Shift+Ctrl+S").</summary>
public sealed record ShortcutDef(string Id, string Group, string Name, string Default);

/// <summary>Every shortcut the tools know, in the order the settings page lists them.</summary>
public static class Shortcuts
{
    const string Edit = "편집 창", Panels = "창 전환", Shot = "화면 캡처";

    public static IReadOnlyList<ShortcutDef> All { get; } =
    [
        new("edit.play", Edit, "재생 / 멈춤", "Space"),
        new("edit.undo", Edit, "되돌리기", "Ctrl+Z"),
        new("edit.redo", Edit, "다시 실행", "Ctrl+Y"),
        new("edit.save", Edit, "프로젝트 저장", "Ctrl+S"),
        new("edit.saveAs", Edit, "다른 이름으로 저장", "Shift+Ctrl+S"),
        new("edit.export", Edit, "내보내기", "Ctrl+E"),
        new("edit.frameImage", Edit, "지금 장면을 그림으로 저장", "Shift+Ctrl+E"),
        new("edit.in", Edit, "In 지점", "I"),
        new("edit.out", Edit, "Out 지점", "O"),
        new("edit.selectionStart", Edit, "선택 구간 시작", "Shift+I"),
        new("edit.selectionEnd", Edit, "선택 구간 끝", "Shift+O"),
        new("edit.prev", Edit, "이전 프레임", "Left"),
        new("edit.next", Edit, "다음 프레임", "Right"),
        new("edit.delete", Edit, "지우기", "Delete"),
        new("edit.rippleDelete", Edit, "당겨 지우기", "Shift+Delete"),
        new("edit.split", Edit, "재생헤드에서 자르기", "Ctrl+K"),
        new("edit.toolSelect", Edit, "선택 도구", "V"),
        new("edit.toolBlade", Edit, "블레이드 도구", "B"),
        new("edit.snap", Edit, "스냅 켜고 끄기", "S"),
        new("edit.copy", Edit, "클립 복사", "Ctrl+C"),
        new("edit.paste", Edit, "재생헤드에 붙이기", "Ctrl+V"),
        new("explorer.panel", Panels, "미디어 패널 열고 닫기", "Ctrl+1"),
        new("inspector.panel", Panels, "인스펙터 열고 닫기", "Ctrl+2"),
        new("shot.region", Shot, "영역 캡처", "PrintScreen"),
        new("shot.lastRegion", Shot, "지난 영역 다시 캡처", "Shift+PrintScreen"),
    ];
}
