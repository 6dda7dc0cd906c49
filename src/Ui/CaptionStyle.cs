using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace AX.Ui;

/// <summary>Caption colours and boxes as the viewer draws them.</summary>
public static class CaptionStyle
{
    static readonly ConcurrentDictionary<string, SolidColorBrush> Brushes = new();

    /// <summary>"#RRGGBB" from "#RGB", "#RRGGBB", "#AARRGGBB" or a colour name; <paramref name="fallback"/> otherwise.</summary>
    public static string CleanColor(string? text, string fallback) => LookValues.CleanColor(text, fallback);

    public static Color ToColor(string? text, string fallback)
    {
        var rgb = Rgb(CleanColor(text, fallback));
        return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /// <summary>A frozen brush of the colour, shared per colour.</summary>
    public static Brush Brush(string? color, string fallback) =>
        Brushes.GetOrAdd(CleanColor(color, fallback), clean => Paint.Solid(0xFF000000 | Rgb(clean)));

    static uint Rgb(string clean) => uint.Parse(clean.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    /// <summary>The caption's box in sequence pixels: its words laid out at its own size, at least 8 each way (what the viewer draws at scale 1).</summary>
    public static Size Block(CaptionClip caption, string font)
    {
        var look = caption.Look;
        var text = new FormattedText(string.IsNullOrEmpty(caption.Text) ? "새 자막" : caption.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(string.IsNullOrWhiteSpace(font) ? "Malgun Gothic" : font), look.Italic ? FontStyles.Italic : FontStyles.Normal,
                look.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            Math.Max(4, look.Size), System.Windows.Media.Brushes.White, 1);
        text.MaxTextWidth = Math.Ceiling(text.Width) + 1;
        return new Size(Math.Max(8, text.Width), Math.Max(8, text.Height));
    }
}

/// <summary>Asks before an export takes the slow road: encoding it all again, or only the stretches with captions.</summary>
public static class SlowSave
{
    public static bool Confirm(Window owner, string why, double seconds, string codec) =>
        AxMessage.Confirm(owner, "다시 구워 저장할까요?", $"그대로 저장할 수 없어 영상을 다시 굽습니다 · 예상 {SavePlanner.TimeText(seconds)}", "다시 굽기",
            icon: AxMessageIcon.Warning, subject: "까닭: " + why,
            detail: "코덱: " + (EncodingProfile.Codecs.FirstOrDefault(c => c.Id == codec)?.Label ?? codec));

    public static bool ConfirmPartial(Window owner, string why, double seconds) =>
        AxMessage.Confirm(owner, "자막 구간만 다시 구울까요?", $"자막이 있는 구간만 다시 굽고 나머지는 그대로 둡니다 · 예상 {SavePlanner.TimeText(seconds)}", "굽기",
            subject: "까닭: " + why);
}
