/*
 * A static table maps each TrackKind to a View record holding its lane height, brushes, edge pen,
 * content and label placement, three flags and three tooltip strings. Of looks up a kind's view,
 * and All exposes the whole table.
 */
using System.Windows;
using System.Windows.Media;

namespace EVRARO {
    /// <summary>
    /// 트랙 종류별 그림 규칙의 WPF 쪽.
    /// 자리·색·글자 위치·머리말 글을 트랙 종류마다 하나씩 둔다.
    /// </summary>
    public static class TrackViews {
        /// <summary>트랙 묶음 사이의 틈(3px)</summary>
        public const double GroupGap = 3;

        /// <summary>
        /// Builds a 1px pen on a solid brush and freezes it, so the shared static pens are
        /// read-only and can be drawn from any thread.
        /// </summary>
        static Pen Stroke(uint argb) {
            var pen = new Pen(Paint.Solid(argb), 1);
            pen.Freeze();
            return pen;
        }

        /// <summary>
        /// Entry order matters, because Of falls back to index 1, the video entry. Lane heights run
        /// 28, 44 and 56 for caption, video and audio.
        /// </summary>
        static readonly View[] Table = new View[] {
            new View(TrackKind.Caption,
                28,
                Paint.Solid(0xFF1B1B1Bu),
                Paint.Solid(0xFF9E3A3Au),
                Paint.Solid(0xFFB24646u),
                Stroke(0x66000000u),
                Paint.Solid(0xFFE8EEF4u),
                LaneContent.Text, LaneLabel.Center, false, false, false,
                "자막 트랙", "더한 자막 트랙 · 아래 자막 위에 겹칩니다",
                "자막을 끌어 옮기고 양 끝을 끌어 시작 · 끝을 바꿉니다 · Shift+← · → 로 끝을 한 장씩"),

            new View(TrackKind.Video,
                44,
                Paint.Solid(0xFF1B1B1Bu),
                Paint.Solid(0xFF2F4E73u),
                Paint.Solid(0xFF3B6290u),
                Stroke(0xFF5B83B3u),
                Paint.Solid(0xFFE8EEF4u),
                LaneContent.None, LaneLabel.Top, true, true, false,
                "영상 트랙", "더한 영상 트랙 · 아래 트랙 위에 겹칩니다",
                "클립을 끌어 옮기고 양 끝을 끌어 다듬습니다 · 위 모서리 손잡이로 페이드"),

            new View(TrackKind.Audio,
                56,
                Paint.Solid(0xFF141414u),
                Paint.Solid(0xFF2E6B43u),
                Paint.Solid(0xFF387F51u),
                Stroke(0xFF4E9E68u),
                Paint.Solid(0xFFE8F5ECu),
                LaneContent.Waveform, LaneLabel.Bottom, true, true, true,
                "소리 트랙 · 파형", "더한 소리 트랙(스테레오) · 다른 소리 트랙과 섞입니다",
                "클립을 끌어 옮기고 양 끝을 끌어 다듬습니다"),
        };

        public static readonly Brush TrackLine = Paint.Solid(0xFF262626u);
        public static readonly Brush GroupLine = Paint.Solid(0xFF0A0A0Bu);

        /// <summary>
        /// Positional record, so each constructor argument becomes a read-only property that serves
        /// as the ITrackView member.
        /// </summary>
        sealed record View(TrackKind Kind, double Height,
            Brush Background, Brush Body, Brush Chosen, Pen Edge, Brush Name,
            LaneContent Content, LaneLabel Label, bool Media,
            bool GapsOnFirst, bool StackDown,
            string FirstTip, string MoreTip, string GestureTip) : ITrackView;

        /// <summary>
        /// Linear scan where the first matching kind wins; an unlisted kind gets a new copy of the
        /// video view (height 44) whose Kind reports the requested kind, leaving the table
        /// untouched.
        /// </summary>
        public static ITrackView Of(TrackKind kind) {
            foreach(var view in Table) {
                if (view.Kind == kind) return view;
            }
            return Table[1] with { Kind = kind };
        }

        /// <summary>
        /// Yields the entries in table order: caption, video, audio.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<ITrackView> All => Table;
    }
}
