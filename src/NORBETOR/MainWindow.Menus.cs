/*
 * Builds the editor's menu bar items. MenusBuild keeps the owning window and an access-key flag.
 * Text adds an underscore in front of a header when access keys are on. Command adds one MenuItem
 * under a parent, and that item reads its enabled state, check mark and shortcut text through
 * delegates that look at the window's fields when they are called. Command refreshes these values
 * when the item is created and again each time the parent submenu opens. The many Func<bool> and
 * Action properties are the ready-made conditions and actions handed to Command, built mostly from
 * three tests: no export running, no close requested, and a loaded session.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace EVRARO;

public sealed partial class MainWindow
{
    /// <summary>메뉴 막대를 짓는 손 — 항목 하나를 만드는 Command 와, 항목들이 부르는 일과 켜짐 조건.</summary>
    private sealed class MenusBuild(bool accessKeys, MainWindow w)
    {
        /// <summary>막대의 머리글 — 접근 키를 붙일 때는 첫 글자에.</summary>
        public string Text(string header) => accessKeys ? "_" + header : header;

        /// <summary>항목 하나 — 메뉴가 열릴 때마다 켜짐과 체크를 다시 본다.</summary>
        public void Command(MenuItem parent, string label, Action run, Func<bool> enabled, string? shortcut, Func<bool>? isChecked, string? gesture)
        {
            var item = new MenuItem { Header = label };
            // Sync evaluates all three delegates at the moment it runs. If a shortcut id is given,
            // its text comes from the window's shortcut table and takes precedence over the fixed
            // gesture. Without a shortcut id the fixed gesture is shown, or an empty string.
            void Sync()
            {
                item.IsEnabled = enabled();
                if (isChecked is not null) item.IsChecked = isChecked();
                item.InputGestureText = shortcut is null ? gesture ?? "" : w.ShortcutFor(shortcut);
            }
            // The item is synced once at creation, so it is already correct before the parent is
            // ever opened. Each item then adds its own SubmenuOpened handler to the parent, so
            // state that changes while the menu is closed shows up the next time it opens.
            Sync();
            parent.SubmenuOpened += (_, _) => Sync();
            // The click runs the action without re-checking the condition; WPF does not raise
            // Click on a disabled MenuItem.
            item.Click += (_, _) => run();
            parent.Items.Add(item);
        }

        /// <summary>
        /// Idle means no export is running and no close has been requested. Open means a session is
        /// loaded and no close has been requested, but it ignores busy, so saving, undo and delete
        /// stay available during an export.
        /// </summary>
        bool Idle => !w._busy && !w._closeRequested;
        bool Open => w._edit is not null && !w._closeRequested;

        /// <summary>
        /// Each property returns a lambda that reads the window when it is invoked, not when the
        /// property is read. For example, editable is false while exporting and also false when no
        /// session is loaded.
        /// </summary>
        public Func<bool> editable => () => Idle && w._edit is not null;
        public Func<bool> noProject => () => Idle;
        public Func<bool> savable => () => Open;
        public Func<bool> exportable => () => Idle && w.CanExport;
        public Func<bool> exitable => () => !w._closeRequested;
        /// <summary>
        /// The ! on _edit holds because Open has already checked _edit for null and &amp;&amp;
        /// short-circuits.
        /// </summary>
        public Func<bool> undo => () => Open && w._edit!.UndoName is not null;
        public Func<bool> redo => () => Open && w._edit!.RedoName is not null;
        public Func<bool> deletable => () => Open && w._picked.Count > 0;
        public Func<bool> rippleDeletable => () => Open && w._picked.Count > 0;
        public Func<bool> linkable => () => w.LinkState() is not null;
        public Func<bool> snapChecked => () => !w._snapOff;
        /// <summary>
        /// Unlike most conditions here, hasRange does not check for closing; it only needs a
        /// session whose project has a loop range.
        /// </summary>
        public Func<bool> hasRange => () => w._edit is { } e && e.Project.LoopRange() is not null;
        public Func<bool> appendable => () => Open && !w._busy && w.PickedMedia().Count > 0;
        /// <summary>
        /// Zoom in compares against the window's MaxZoom; zoom out compares against the static
        /// MinZoom.
        /// </summary>
        public Func<bool> zoomable => () => w._zoom < w.MaxZoom;
        public Func<bool> zoomUsable => () => w._zoom > MinZoom;
        public Func<bool> playable => () => w._engine is not null;
        /// <summary>
        /// This is the window's CanSaveFrame method group turned into a delegate, not a wrapping
        /// lambda.
        /// </summary>
        public Func<bool> frameReady => w.CanSaveFrame;
        public Func<bool> loopable => () => Open;
        public Func<bool> loopChecked => () => w._loop;
        public Func<bool> selectable => () => Open;
        public Func<bool> selectionChecked => () => w.SelectionLoopButton.IsChecked == true;
        public Func<bool> previewReady => () => Open;
        public Func<bool> ramPreviewChecked => () => w._ramPreview;
        public Func<bool> mediaChecked => () => w._mediaOpen;
        public Func<bool> inspectorChecked => () => w._inspectorOpen;
        public Func<bool> timecodeEnabled => () => Open;
        public Func<bool> timecodeChecked => () => w.TimecodeButton.IsChecked == true;
        public Func<bool> opened => () => !w._closeRequested;
        /// <summary>링크는 단축키 대신 Alt 를 누르고 끌면 따로 움직인다.</summary>
        public string linkGesture => "Alt+끌기로 따로";

        /// <summary>
        /// Async work is handed to Fire together with the message to show if it fails, so the click
        /// handler returns without awaiting.
        /// </summary>
        public Action file => () => w.Fire(w.OpenProjectPickAsync(), "프로젝트를 열지 못했습니다");
        public Action save => () => w.SaveProject();
        public Action saveAs => () => w.SaveProjectAs();
        /// <summary>
        /// Import, export and play reuse the window's toolbar click handlers, with the window as
        /// sender and fresh RoutedEventArgs.
        /// </summary>
        public Action import => () => w.OnOpenFileClick(w, new RoutedEventArgs());
        public Action export => () => w.OnExportConfirmClick(w, new RoutedEventArgs());
        public Action exit => () => w.Fire(w.QuitAsync(), "끝내지 못했습니다");
        public Action delete => () => w.DeletePicked(false);
        public Action rippleDelete => () => w.DeletePicked(true);
        public Action markIn => () => w.SetMarkAtPlayhead(true);
        public Action markOut => () => w.SetMarkAtPlayhead(false);
        public Action appendToEnd => () => w.Fire(w.AppendPickedMediaAsync(), "미디어를 붙이지 못했습니다");
        /// <summary>
        /// The zoom factors are reciprocals (1.25 × 0.8 = 1).
        /// </summary>
        public Action zoomIn => () => w.ZoomTimeline(1.25);
        public Action zoomOut => () => w.ZoomTimeline(0.8);
        public Action playPause => () => w.OnPlayClick(w, new RoutedEventArgs());
        public Action prevFrame => () => w.Step(-1);
        public Action nextFrame => () => w.Step(1);
        public Action goStart => () => w.SeekTo(0);
        /// <summary>
        /// The end position is Playhead.Maximum, which OnProjectChanged keeps equal to the sequence
        /// length in seconds.
        /// </summary>
        public Action goEnd => () => w.SeekTo(w.Playhead.Maximum);
        /// <summary>
        /// These toggles go through Flip on the matching toolbar button, so the menu and the
        /// toolbar share one path for the change.
        /// </summary>
        public Action loop => () => Flip(w.LoopButton);
        public Action selection => () => Flip(w.SelectionLoopButton);
        public Action ramPreview => () => Flip(w.RamPlayButton);
        public Action mediaPanel => () => w.OnMediaPanelToggleClick(w, new RoutedEventArgs());
        public Action inspector => () => w.OnInspectorToggleClick(w, new RoutedEventArgs());
        public Action timecodeOverlay => () => Flip(w.TimecodeButton);
        public Action settings => () => w.OpenSettings(w);
    }
}
