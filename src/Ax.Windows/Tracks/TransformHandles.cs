/*
 * Draws a picked clip's outline, four corner grips, a rotation knob on a stalk and a centre cross
 * over the preview, and turns left-button presses on them into move, scale and rotate drags. The
 * sequence is fitted centred into the control, the source is fitted into the sequence and then
 * multiplied by Zoom, and the position counts sequence pixels from the centre with up as positive.
 * A press snapshots the values, the point and the box, and every later step measures from that
 * snapshot, so the values never build on their own rounding. Edited reports each phase (Begin,
 * Update, End, or Cancel when capture is lost), and a double press raises ResetRequested instead.
 * Both SetSequence and SetSource need positive sizes before anything is drawn or hit.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AX.Editing;

namespace EVRARO {
    /// <summary>
    /// 미리보기 위에 그리는 고른 영상 클립의 손잡이. 안을 끌면 옮기고, 모서리를 끌면 크기를,
    /// 위의 꼭지를 끌면 회전을 바꾼다. 두 번 누르면 그 부분을 기본값으로 되돌린다.
    /// 상자 밖의 누름은 아래 층으로 지나간다.
    /// </summary>
    public sealed class TransformHandles : FrameworkElement {
        /// <summary>
        /// Reach is how close, in screen units, a press must be to the knob or a corner to take it;
        /// Knob is how far above the unturned top edge the knob sits.
        /// </summary>
        const double Reach = 7, Knob = 22;

        /// <summary>
        /// The wide dark Shadow is drawn under the thin light Line so the outline shows on light
        /// and dark pictures alike.
        /// </summary>
        static readonly Pen Line = Stroke(0xFFF2F2F2u, 1), Shadow = Stroke(0x99000000u, 3);
        static readonly Pen GripEdge = Stroke(0xFF3B6290u, 1);
        static readonly Brush Grip = Paint.Solid(0xFFF2F2F2u);

        /// <summary>
        /// Sizes of zero make BoxOf return null, which hides the handles and lets every press pass
        /// through.
        /// </summary>
        int _sequenceWidth, _sequenceHeight, _sourceWidth, _sourceHeight;
        TransformValues _values = TransformValues.Identity;
        /// <summary>
        /// These hold the drag's snapshot: values, point and box at the press, the last pointer
        /// point for rotation, and the degrees turned so far.
        /// </summary>
        TransformValues _pressed;
        Point _from, _last;
        TransformBox _box;
        double _turned;

        static Pen Stroke(uint argb, double thickness) {
            var pen = new Pen(Paint.Solid(argb), thickness);
            pen.Freeze();
            return pen;
        }

        public TransformHandles() {
            SnapsToDevicePixels = true;
            // Fires when capture goes for any reason other than Finish or SetSource, since both
            // clear DraggingPart first; the values go back to the press and Cancel is told.
            LostMouseCapture += (_, _) => {
                var part = DraggingPart;
                if (part == TransformHandlePart.None) return;
                DraggingPart = TransformHandlePart.None;
                Values = _pressed;
                Edited?.Invoke(this, new(part, _pressed, EffectPhase.Cancel));
                InvalidateVisual();
            };
        }

        /// <summary>지금 보이는 위치·크기·회전. 끄는 동안에는 누른 때의 값에서 잰다.</summary>
        public TransformValues Values {
            get => _values;
            set { if (_values == value) return; _values = value; InvalidateVisual(); }
        }

        /// <summary>끌고 있는 부분, 끌지 않으면 None</summary>
        public TransformHandlePart DraggingPart { get; private set; }

        /// <summary>끄는 단계마다(시작·중간·끝·취소) 새 값</summary>
        public event EventHandler<TransformHandleEventArgs>? Edited;

        /// <summary>한 부분을 두 번 눌러 기본값으로</summary>
        public event EventHandler<TransformResetEventArgs>? ResetRequested;

        /// <summary>시퀀스 크기(화소)</summary>
        public void SetSequence(int width, int height) {
            if ((_sequenceWidth, _sequenceHeight) == (width, height)) return;
            (_sequenceWidth, _sequenceHeight) = (width, height);
            InvalidateVisual();
        }

        /// <summary>원본 크기(화소). 0,0이면 손잡이를 숨기고, 끌던 것은 알리지 않고 놓는다.</summary>
        public void SetSource(int width, int height) {
            // Any non-positive size counts as 0,0.
            if (width <= 0 || height <= 0) {
                (width, height) = (0, 0);
                if (DraggingPart != TransformHandlePart.None) {
                    // The part is cleared before capture is released, so the capture handler sees
                    // None and neither reverts nor tells Cancel.
                    DraggingPart = TransformHandlePart.None;
                    if (IsMouseCaptured) ReleaseMouseCapture();
                }
            }
            if ((_sourceWidth, _sourceHeight) == (width, height)) return;
            (_sourceWidth, _sourceHeight) = (width, height);
            InvalidateVisual();
        }

        /// <summary>화면의 화소 하나가 시퀀스의 몇 화소인지의 역수 — 시퀀스를 가운데 맞춤으로 채운 비율</summary>
        double Fit => Math.Min(ActualWidth / _sequenceWidth, ActualHeight / _sequenceHeight);

        /// <summary>값으로 본 클립의 상자. 배율 1이면 원본이 시퀀스에 맞춰 들어가고, 위치는 가운데에서 떨어진 시퀀스 화소(위가 +).</summary>
        TransformBox? BoxOf(TransformValues values) {
            if (_sequenceWidth < 1 || _sequenceHeight < 1 || _sourceWidth < 1 || _sourceHeight < 1
                || ActualWidth < 4 || ActualHeight < 4) return null;
            var fit = Fit;
            var left = (ActualWidth - _sequenceWidth * fit) / 2;
            var top = (ActualHeight - _sequenceHeight * fit) / 2;
            // With a 1920×1080 sequence, a 1280×720 source, Zoom 1 and a fit of 0.4167, the scale
            // is min(1.5, 1.5) × 0.4167 = 0.625, giving an 800×450 box.
            var scale = Math.Min((double)_sequenceWidth / _sourceWidth, (double)_sequenceHeight / _sourceHeight) * values.Zoom * fit;
            // PositionY is subtracted because screen Y grows downward.
            var center = new Point(left + (_sequenceWidth / 2.0 + values.PositionX) * fit, top + (_sequenceHeight / 2.0 - values.PositionY) * fit);
            return new TransformBox(center, _sourceWidth * scale, _sourceHeight * scale, values.Rotation);
        }

        /// <summary>
        /// The knob starts straight above the top centre and turns with the box about its centre.
        /// </summary>
        static Point KnobOf(TransformBox box) =>
            TransformGeometry.Turn(new Point(box.Center.X, box.Center.Y - box.Height / 2 - Knob), box.Center, box.Rotation);

        TransformHandlePart PartAt(Point point) {
            if (BoxOf(_values) is not { } box) return TransformHandlePart.None;
            // The knob is checked before the corners and the corners before the inside, so a grip
            // over the box's interior scales rather than moves.
            if ((point - KnobOf(box)).Length <= Reach) return TransformHandlePart.Rotate;
            foreach (var corner in box.Corners()) {
                if ((point - corner).Length <= Reach) return TransformHandlePart.Scale;
            }
            return box.Contains(point) ? TransformHandlePart.Move : TransformHandlePart.None;
        }

        /// <summary>상자와 손잡이만 누름을 받는다.</summary>
        protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters) =>
            PartAt(hitTestParameters.HitPoint) != TransformHandlePart.None
                ? new PointHitTestResult(this, hitTestParameters.HitPoint) : null;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
            base.OnMouseLeftButtonDown(e);
            var point = e.GetPosition(this);
            var part = PartAt(point);
            if (part == TransformHandlePart.None || BoxOf(_values) is not { } box) return;
            e.Handled = true;
            // A double press resets the part under it and starts no drag.
            if (e.ClickCount == 2) {
                ResetRequested?.Invoke(this, new(TransformHandleEventArgs.PropertiesOf(part)));
                return;
            }
            (_pressed, _from, _last, _box, _turned) = (_values, point, point, box, 0);
            DraggingPart = part;
            CaptureMouse();
            Edited?.Invoke(this, new(part, _values, EffectPhase.Begin));
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            var point = e.GetPosition(this);
            if (DraggingPart == TransformHandlePart.None) {
                Cursor = PartAt(point) switch {
                    TransformHandlePart.Move => Cursors.SizeAll,
                    TransformHandlePart.Scale => Cursors.SizeNWSE,
                    TransformHandlePart.Rotate => Cursors.Hand,
                    _ => null,
                };
                return;
            }
            // The button is already up without a button-up arriving here, so the drag ends at this
            // point.
            if (e.LeftButton != MouseButtonState.Pressed) { Finish(point); return; }
            var part = DraggingPart;
            Values = Dragged(point);
            Edited?.Invoke(this, new(part, _values, EffectPhase.Update));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
            base.OnMouseLeftButtonUp(e);
            if (DraggingPart == TransformHandlePart.None) return;
            e.Handled = true;
            Finish(e.GetPosition(this));
        }

        void Finish(Point point) {
            var part = DraggingPart;
            Values = Dragged(point);
            // Cleared before the capture is released, so the LostMouseCapture handler does
            // nothing.
            DraggingPart = TransformHandlePart.None;
            if (IsMouseCaptured) ReleaseMouseCapture();
            Edited?.Invoke(this, new(part, _values, EffectPhase.End));
        }

        /// <summary>누른 때의 값에서 끈 만큼: 옮김은 시퀀스 화소로, 크기는 가운데에서 떨어진 비로, 회전은 돈 각도로.</summary>
        TransformValues Dragged(Point point) {
            var center = _box.Center;
            switch (DraggingPart) {
                case TransformHandlePart.Move:
                    // Screen distance is divided by Fit to give sequence pixels: 40 right at a fit
                    // of 0.4167 adds 96 to PositionX.
                    var moved = (point - _from) / Fit;
                    return _pressed with {
                        PositionX = TransformGeometry.Clean(TransformProperty.PositionX, _pressed.PositionX + moved.X),
                        PositionY = TransformGeometry.Clean(TransformProperty.PositionY, _pressed.PositionY - moved.Y),
                    };
                case TransformHandlePart.Scale:
                    // The zoom grows by the ratio of the pointer's distance from the pressed box's
                    // centre now to its distance at the press. A corner 100 away dragged to 150
                    // turns Zoom 1 into 1.5, and the result never drops below 0.01.
                    var ratio = (point - center).Length / Math.Max(1, (_from - center).Length);
                    return _pressed with { Zoom = TransformGeometry.Clean(TransformProperty.Zoom, Math.Max(0.01, _pressed.Zoom * ratio)) };
                case TransformHandlePart.Rotate:
                    // Step by step, so a turn past half a circle keeps going rather than flipping back.
                    var step = Vector.AngleBetween(_last - center, point - center);
                    // Only finite steps are added, so a step that cannot be measured leaves the
                    // turn unchanged.
                    if (double.IsFinite(step)) _turned += step;
                    _last = point;
                    return _pressed with { Rotation = TransformGeometry.Clean(TransformProperty.Rotation, _pressed.Rotation + _turned) };
                default:
                    // An unknown part keeps the current values.
                    return _values;
            }
        }

        protected override void OnRender(DrawingContext dc) {
            if (BoxOf(_values) is not { } box) return;
            var corners = box.Corners();
            var outline = new StreamGeometry();
            using (var g = outline.Open()) {
                // A closed four-corner figure for the outline and an open one for the stalk to the
                // knob, both stroked as one geometry.
                g.BeginFigure(corners[0], false, true);
                g.PolyLineTo(new[] { corners[1], corners[2], corners[3] }, true, false);
                g.BeginFigure(box.TopCenter, false, false);
                g.LineTo(KnobOf(box), true, false);
            }
            outline.Freeze();
            dc.DrawGeometry(null, Shadow, outline);
            dc.DrawGeometry(null, Line, outline);
            foreach (var corner in corners) {
                // An 8×8 grip centred on each corner.
                dc.DrawRectangle(Grip, GripEdge, new Rect(corner.X - 4, corner.Y - 4, 8, 8));
            }
            dc.DrawEllipse(Grip, GripEdge, KnobOf(box), 5, 5);
            // A small cross marks the box's centre, which the position and the rotation are taken
            // about.
            dc.DrawLine(Line, new Point(box.Center.X - 5, box.Center.Y), new Point(box.Center.X + 5, box.Center.Y));
            dc.DrawLine(Line, new Point(box.Center.X, box.Center.Y - 5), new Point(box.Center.X, box.Center.Y + 5));
        }
    }
}
