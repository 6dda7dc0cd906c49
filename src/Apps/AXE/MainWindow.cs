/*
 * Declares the editor main window and a drag ghost adorner. The ghost draws a 96×54 card with a
 * one-line name plate beneath it, following the pointer while a clip is dragged. The caller moves
 * it with MoveTo. Nothing is drawn until the first position arrives, because the stored point
 * starts as NaN. An image is scaled uniformly to fit the card and centred; a missing or zero-sized
 * image leaves the card empty.
 */
#pragma warning disable CA1416 // Windows 전용 컨트롤.

using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace EVRARO;

/// <summary>
/// AXE 동영상 편집기 창: 뷰어 · 미디어 패널 · 인스펙터 · 타임라인.
/// </summary>
public sealed partial class MainWindow : Window, IInspectorHost, IMediaHost, IEditorPanelHost
{
    /// <summary>
    /// 끄는 짤을 따라다니는 모습 — 장식 층에 떠서 그려진다.
    /// </summary>
    private sealed class DragGhost : Adorner
    {
        public DragGhost(
            UIElement root, ImageSource? image, string name
        )
            : base(root)
        {
            _image = image;
            _name = new(
                name, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new("Segoe UI"), 10,
                NameText, VisualTreeHelper.GetDpi(root).PixelsPerDip
            )
            {
                MaxTextWidth = 110, MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
            };
            // 띄운 모습이 마우스 맞힘을 가로막지 않는다.
            IsHitTestVisible = false;
            Opacity = 0.9;
        }

        /// <summary>따라갈 자리.</summary>
        public void MoveTo(Point at)
        {
            // Point equality compares doubles, so the initial NaN point never counts as equal and
            // the first move always redraws.
            if (_at == at)
            {
                return;
            }
            _at = at;
            // 자리가 바뀔 때만 다시 그린다.
            InvalidateVisual();
        }

        private readonly ImageSource? _image;
        private readonly FormattedText _name;
        /// <summary>
        /// NaN means no position yet, and OnRender skips drawing while it holds.
        /// </summary>
        private Point _at = new(double.NaN, double.NaN);

        private static readonly Brush Edge = Paint.Solid(0xFFE0533F);
        private static readonly Brush Back = Paint.Solid(0xFF101012);
        private static readonly Brush NameBack = Paint.Solid(0xCC000000);
        private static readonly Brush NameText = Paint.Solid(0xFFFFFFFF);
        private static readonly Pen EdgePen = new(Edge, 1.5);

        /// <summary>
        /// 그림이 있으면 칸에 맞춰 그리고, 없으면(소리 등) 빈 칸만.
        /// 그 아래에 짤 이름 한 줄.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            if (!double.IsFinite(_at.X))
            {
                return;
            }
            // The card's top is 27 above the pointer, which centres the 54-high card on the
            // pointer's Y. Its left edge is offset by ViewKeep.
            var face = new Rect(
                _at.X - ViewKeep, _at.Y - 27, 96, 54
            );
            dc.DrawRoundedRectangle(Back, null, face, 3, 3);
            if (_image is { }
                && _image.Width > 0
                && _image.Height > 0)
            {
                // A 1920×1080 frame gives min(0.05, 0.05) and fills 96×54. A 1080×1920 frame gives
                // min(0.0889, 0.028125) and becomes 30.375×54, inset 32.8 px on each side.
                double scale = Math.Min(
                    96 / _image.Width, 54 / _image.Height
                );
                var fit = new Size(
                    _image.Width * scale, _image.Height * scale
                );
                dc.DrawImage(
                    _image,
                    new(
                        face.Left + (96 - fit.Width) / 2,
                        face.Top + (54 - fit.Height) / 2,
                        fit.Width, fit.Height
                    )
                );
            }
            // The edge is drawn after the image so it lies over the image's borders.
            dc.DrawRoundedRectangle(null, EdgePen, face, 3, 3);
            // The plate sits 2 px below the card, with its width set to the text plus 8 px of
            // padding and capped at 110.
            var plate = new Rect(
                face.Left, face.Bottom + 2,
                Math.Min(110, _name.Width + 8), _name.Height + 2
            );
            dc.DrawRoundedRectangle(NameBack, null, plate, 2, 2);
            dc.DrawText(_name, new(plate.Left + 4, plate.Top + 1));
        }
    }
}
#pragma warning restore CA1416
