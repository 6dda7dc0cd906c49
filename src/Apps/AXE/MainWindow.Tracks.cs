/*
 * Builds the small on/off button placed in a track head, picking its look from the track kind and
 * the state passed in. Non-audio tracks get an eye icon and audio tracks a bold "M". A press
 * captures the mouse, and ToggleTrack is called only if the release comes while still captured and
 * over the button, so dragging off cancels. Hover shading follows the same audio/state split as
 * the idle background.
 */
#pragma warning disable CA1416 // Windows 전용 컨트롤.

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EVRARO;

public sealed partial class MainWindow
{
    /// <summary>트랙 머리 — 트랙을 켜고 끄는 단추를 단다.</summary>
    public sealed partial class TrackHeadView : Border
    {
        private static readonly Brush ToggleBack = Paint.Solid(0xFF2C2C30);
        private static readonly Brush ToggleHover = Paint.Solid(0xFF3C3C42);
        private static readonly Brush ToggleOn = Paint.Solid(0xFFC8C8C8);
        private static readonly Brush ToggleOff = Paint.Solid(0xFF5E5E62);
        private static readonly Brush MutedBack = Paint.Solid(0xFFC88A2A);
        private static readonly Brush MutedText = Paint.Solid(0xFF1B1B1B);
        private static readonly Brush CountText = Paint.Solid(0xFF8A8A8E);

        private Border NewToggle(
            TrackKind kind, string label, bool on
        )
        {
            // Any kind other than Audio takes the icon branch, so every non-audio track is drawn
            // as a visual track.
            bool audio = kind == TrackKind.Audio;
            FrameworkElement content;
            if (!audio)
            {
                content = new Path
                {
                    Data = Application.Current?.TryFindResource(
                        "Icon.Eye"
                    ) as Geometry,
                    Fill = on ? ToggleOn : ToggleOff,
                    Stretch = Stretch.Uniform,
                    Width = 12,
                    Height = 9,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
            }
            else
            {
                content = new TextBlock
                {
                    Text = "M",
                    FontSize = 9.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = on ? ToggleOn : MutedText,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
            }
            // Only an audio track that is off gets MutedBack. This value and `on` are captured by
            // the handlers below, so the colours, icon and tooltip show the state passed in and
            // are not changed by the handlers themselves.
            Brush idle = audio && !on ? MutedBack : ToggleBack;
            var button = new Border
            {
                Width = 20,
                Height = 16,
                CornerRadius = new(3),
                Background = idle,
                Child = content,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = audio
                    ? on ? $"음소거(트랙 끄기) · {label}"
                        : $"음소거 풀기(트랙 켜기) · {label}"
                    : on ? $"트랙 끄기 · {label}"
                        : $"트랙 켜기 · {label}",
            };
            AutomationProperties.SetName(button, $"트랙 켜고 끄기 {label}");
            button.MouseEnter += (_, _) =>
            {
                // A muted audio track gets no hover shade, so its MutedBack stays visible while
                // the pointer is over it.
                if (!audio || on)
                {
                    button.Background = ToggleHover;
                }
            };
            button.MouseLeave += (_, _) => button.Background = idle;
            // 누름은 단추가 받아 마우스를 잡는다 — 트랙 머리로 넘어가지 않게.
            button.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                button.CaptureMouse();
            };
            // 놓음도 받아, 단추 위에서 놓았을 때만 켜고 끈다.
            button.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                // Read before releasing, because releasing clears IsMouseCaptured. For example, if
                // the user presses, drags off the button and releases, IsMouseOver is false and
                // nothing toggles.
                bool land = button.IsMouseCaptured && button.IsMouseOver;
                button.ReleaseMouseCapture();
                if (land)
                {
                    ToggleTrack();
                }
            };
            return button;
        }
    }
}
#pragma warning restore CA1416
