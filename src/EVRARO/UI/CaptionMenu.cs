/*
 * Builds a caption-styling context menu on a target element, opens it and returns it. Changes to
 * the overall font and size go through a local Apply, which records the latest settings, passes
 * them to the caller's apply callback and refreshes the preview text and the summary note. The
 * per-caption toggles and delete act on the caption id captured when the menu opens. After each
 * change the toggles look the caption up again through find, because it may have changed or
 * vanished. Toggle and panel rows stay open on click, so several changes can be made before the
 * menu closes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using AX.Editing;

namespace EVRARO;

/// <summary>
/// Caption tool panel: the font and size used for captions overall, and the
/// selected caption's bold, italic and shadow toggles and delete command.
/// </summary>
public static class CaptionMenu
{
    /// <summary>
    /// atPointer opens the menu at the mouse, otherwise below target. pickFont returning null means
    /// no font was chosen, and the current font is kept.
    /// </summary>
    public static ContextMenu Show(FrameworkElement target, string? captionId,
        Func<string, CaptionClip?> find,
        CaptionSettings settings, Action<CaptionSettings> apply,
        Action<string, Func<CaptionLook, CaptionLook>, string> restyle,
        Action<string> remove, Func<string, string?> pickFont,
        bool atPointer = false)
    {
        // Returns null without calling find when no caption id was given, which disables every
        // per-caption row.
        CaptionClip? Find() => captionId == null ? null : find(captionId);

        var caption = Find();
        ContextMenu menu = new()
        {
            PlacementTarget = target,
            Placement = atPointer ? PlacementMode.MousePoint : PlacementMode.Bottom,
            MinWidth = 264,
        };
        // current always holds the latest settings, and the font and size handlers build their
        // next value from it with a with-expression. So after a size change to 1.5, a font change
        // still carries Scale 1.5 rather than the value from when the menu opened.
        var current = settings;
        var sample = new TextBlock
        {
            Text = caption == null || string.IsNullOrWhiteSpace(caption.Text) ? "자막 미리보기"
                : caption.Text.Replace('\n', ' '),
            FontFamily = new FontFamily(current.Font),
            FontSize = 22, Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 6, 0, 2),
        };
        var note = new TextBlock
        {
            Text = Note(current, caption),
            Style = target.TryFindResource("MenuInfoNote") as Style,
        };
        void Apply(CaptionSettings value)
        {
            current = value;
            apply(value);
            sample.FontFamily = new FontFamily(value.Font);
            note.Text = Note(value, Find());
        }
        StackPanel card = new();
        card.Children.Add(Label(target, "자막"));
        card.Children.Add(sample);
        card.Children.Add(note);
        // The preview shows only bold and italic; shadow appears only in the note text. A null
        // caption resets the preview to normal weight and style.
        void Show_(CaptionClip? shown)
        {
            sample.FontWeight = shown?.Look.Bold == true ? FontWeights.Bold : FontWeights.Normal;
            sample.FontStyle = shown?.Look.Italic == true ? FontStyles.Italic : FontStyles.Normal;
            note.Text = Note(current, shown);
        }
        Show_(caption);

        // Returns the flag read back from the caption after restyling, so the checkmark shows the
        // real result rather than a local flip. It returns false when there is no id or when the
        // caption can no longer be found.
        bool RestyleSelected(Func<CaptionLook, CaptionLook> change, Func<CaptionLook, bool> read, string label)
        {
            if (captionId == null) return false;
            restyle(captionId, change, label);
            var shown = Find();
            Show_(shown);
            return shown != null && read(shown.Look);
        }

        var cardBorder = new Border
        {
            Style = target.TryFindResource("MenuInfoCard") as Style,
            Child = card,
        };
        // The card is not interactive, so it cannot be clicked or focused as a menu entry.
        menu.Items.Add(Panel(cardBorder, interactive: false));
        menu.Items.Add(Heading(target, "전체 자막"));
        // The header text is fixed when the menu opens. This item does not stay open, so picking a
        // font closes the menu.
        menu.Items.Add(Item(target, "\uE8D2", "글꼴 · " + current.Font, () =>
        {
            if (pickFont(current.Font) is { } font) Apply(current with { Font = font });
        }));
        menu.Items.Add(Panel(SizeRow(target, current.Scale, scale => Apply(current with { Scale = scale })),
            interactive: true));
        menu.Items.Add(new Separator());
        menu.Items.Add(Heading(target, "선택한 자막"));
        // Toggles start disabled when no caption was found at open time. Their initial check comes
        // from that snapshot.
        menu.Items.Add(Toggle(target, "굵게", caption?.Look.Bold ?? false, caption != null,
            () => RestyleSelected(l => l with { Bold = !l.Bold }, l => l.Bold, "자막 굵게 바꿈")));
        menu.Items.Add(Toggle(target, "기울임", caption?.Look.Italic ?? false, caption != null,
            () => RestyleSelected(l => l with { Italic = !l.Italic }, l => l.Italic, "자막 기울임 바꿈")));
        menu.Items.Add(Toggle(target, "그림자", caption?.Look.Shadow ?? false, caption != null,
            () => RestyleSelected(l => l with { Shadow = !l.Shadow }, l => l.Shadow, "자막 그림자 바꿈")));
        menu.Items.Add(new Separator());
        var del = Item(target, "\uE74D", "이 자막 삭제", () =>
        {
            if (captionId != null) remove(captionId);
        });
        // Unlike the toggles, the delete item closes the menu after running.
        del.IsEnabled = caption != null;
        menu.Items.Add(del);
        menu.IsOpen = true;
        return menu;
    }

    /// <summary>
    /// Composes the summary line. For example, Font "A", Scale 1.25 and a bold, shadowed caption
    /// give "A  ·  새 자막 크기 125%  ·  굵게 · 그림자". The 0 format rounds the percentage to a whole
    /// number.
    /// </summary>
    private static string Note(CaptionSettings settings, CaptionClip? caption)
    {
        string selected;
        if (caption == null)
            selected = "선택한 자막 없음";
        else
        {
            // Null entries are filtered out, so only the flags that are set are joined. When none
            // are set, the fallback label is used instead.
            var looks = new[] { caption.Look.Bold ? "굵게" : null,
                caption.Look.Italic ? "기울임" : null, caption.Look.Shadow ? "그림자" : null }
                .Where(x => x != null);
            var s = string.Join(" · ", looks);
            selected = s.Length > 0 ? s : "기본";
        }
        return $"{settings.Font}  ·  새 자막 크기 {settings.Scale * 100:0}%  ·  {selected}";
    }

    private static TextBlock Label(FrameworkElement target, string text) => new()
    {
        Text = text,
        Style = target.TryFindResource("MenuInfoLabel") as Style,
    };

    /// <summary>Section title row.</summary>
    private static MenuItem Heading(FrameworkElement target, string text)
    {
        var title = Label(target, text);
        title.Margin = new Thickness(13, 7, 0, 3);
        return Panel(title, interactive: false);
    }

    /// <summary>A non-Item menu row: an inert info card, or the interactive size
    /// slider, shown as the Header through a bare ContentPresenter template.</summary>
    private static MenuItem Panel(UIElement content, bool interactive)
    {
        // Turning off hit testing makes info rows inert to the mouse, and turning off focus keeps
        // keyboard navigation from landing on them. Interactive rows keep hit testing so the
        // slider can be dragged.
        MenuItem panel = new() { StaysOpenOnClick = true, Focusable = false, IsHitTestVisible = interactive, Header = content };
        FrameworkElementFactory presenter = new(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.ContentSourceProperty, "Header");
        // The template is replaced with a bare ContentPresenter bound to Header, which drops the
        // usual menu item chrome around the content.
        panel.Template = new ControlTemplate(typeof(MenuItem)) { VisualTree = presenter };
        return panel;
    }

    private static MenuItem Item(FrameworkElement target, string glyph, string header, Action run)
    {
        MenuItem item = new()
        {
            Header = header,
            Icon = new TextBlock { Text = glyph, Style = target.TryFindResource("MenuGlyph") as Style },
        };
        item.Click += (_, _) => run();
        return item;
    }

    /// <summary>Toggle row: text name, checkmark Icon and highlighted text while on.</summary>
    private static MenuItem Toggle(FrameworkElement target, string header, bool on, bool enabled, Func<bool> run)
    {
        MenuItem item = new() { Header = header, StaysOpenOnClick = true, IsEnabled = enabled };
        void Paint(bool lit)
        {
            item.Icon = new TextBlock
            {
                Text = lit ? "\uE73E" : "",
                Style = target.TryFindResource("MenuGlyph") as Style,
            };
            // Turning the toggle off clears the local foreground so the styled or inherited color
            // returns, rather than setting another fixed color.
            if (lit) item.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 244));
            else item.ClearValue(Control.ForegroundProperty);
        }
        Paint(on);
        // The icon is repainted from the state run reports, keeping it in step with the caption
        // after restyling.
        item.Click += (_, _) => Paint(run());
        return item;
    }

    /// <summary>
    /// Compact 40–300% size row inside the panel: a slider in steps of 5 with a
    /// live percentage readout beside it.
    /// </summary>
    private static Border SizeRow(FrameworkElement target, double scale, Action<double> changed)
    {
        var value = new TextBlock
        {
            Text = $"{scale * 100:0}%",
            Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 244)),
            FontSize = 12, MinWidth = 44, TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The slider works in percent, so the 40 to 300 range covers scales from 0.4 to 3.0. The
        // initial value is rounded, so a scale of 1.234 starts the slider at 123.
        var slider = new Slider
        {
            Minimum = 40, Maximum = 300,
            Value = Math.Round(scale * 100),
            Width = 164,
            IsSnapToTickEnabled = true, TickFrequency = 5,
            VerticalAlignment = VerticalAlignment.Center,
            Style = target.TryFindResource("MenuSlider") as Style,
        };
        AutomationProperties.SetName(slider, "새 자막 크기");
        // The readout shows the slider's new percentage, and the callback receives it divided back
        // into a scale, so 150 becomes 1.5.
        slider.ValueChanged += (_, e) =>
        {
            value.Text = $"{e.NewValue:0}%";
            changed(e.NewValue / 100);
        };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        row.Children.Add(slider);
        row.Children.Add(value);
        return new Border
        {
            Padding = new Thickness(13, 2, 13, 6),
            Child = row,
        };
    }
}
