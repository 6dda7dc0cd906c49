namespace EVRARO {
    /// <summary>
    /// 눈금 표시(RulerMark)를 끄는 사건 — 단계, 표시, 시작·끝 값.
    /// </summary>
    public sealed record MarkDragEventArgs(GesturePhase Phase, RulerMark Mark, double In, double Out);
}
