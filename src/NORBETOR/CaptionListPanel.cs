/*
 * Lists the caption clips of every enabled caption track in start order. Each row shows its start
 * as minutes, seconds and hundredths, then its text on one line, or a blank-caption label when the
 * text is blank. Releasing the mouse on a row seeks the host to that start. The list is built once
 * on creation and rebuilt on every EditorChanged.
 */
using System.Windows;
using System.Windows.Controls;

namespace EVRARO;

/// <summary>인스펙터 옆의 자막 목록 탭 — 켜진 자막 트랙의 자막을 시각 순으로, 누르면 그 자리로 간다.</summary>
public sealed class CaptionListPanel : IEditorPanel
{
    public string Id => "captions";
    public string Title => "자막 목록";
    public EditorSlot Slot => EditorSlot.Right;

    public FrameworkElement Create(IEditorPanelHost host)
    {
        var list = new ListBox { Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("TextBrush") };
        void Fill()
        {
            // Clearing first stops each rebuild from stacking rows on the old ones; with no
            // session or project the list is left empty.
            list.Items.Clear();
            if (host.Session?.Project is not { } project) return;
            var rate = project.Sequence.FrameRate;
            foreach (var caption in project.TracksOf(TrackKind.Caption).Where(t => t.Enabled).SelectMany(t => t.Clips.OfType<CaptionClip>()).OrderBy(c => c.Start))
            {
                // Converted once, so the label and the seek use the same seconds; for example,
                // 90.5 s shows as 01:30.50.
                var start = rate.ToSeconds(caption.Start);
                var item = new ListBoxItem
                {
                    Content = $"{TimeSpan.FromSeconds(start):mm\\:ss\\.ff}  {(CaptionBurn.IsBlank(caption.Text) ? "(빈 자막)" : caption.Text.Replace('\n', ' '))}",
                    ToolTip = "누르면 이 자막으로 갑니다",
                };
                item.PreviewMouseLeftButtonUp += (_, _) => host.Seek(start);
                list.Items.Add(item);
            }
        }
        host.EditorChanged += (_, _) => Fill();
        Fill();
        return list;
    }
}
