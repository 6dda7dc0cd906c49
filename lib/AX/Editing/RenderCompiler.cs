using System.Globalization;
using System.Text;
using AX.Base;

namespace AX.Editing;

/// <summary>What a render is for: the preview draws fast, an export scales finely.</summary>
public enum RenderPurpose { Preview, Export }

/// <summary>The timeline frames [<see cref="From"/>, <see cref="To"/>) rendered on a canvas of Width × Height. FinalOnly adds what only
/// the final output has (burnt captions, the timecode, the crop); IncludeProgram adds the program sound.</summary>
public sealed record RenderRequest(Project Project, long From, long To, RenderPurpose Purpose, int Width, int Height, bool FinalOnly, bool IncludeProgram)
{
    /// <summary>Burn the captions in (FinalOnly).</summary>
    public bool Captions { get; init; }
    /// <summary>The timecode to draw (FinalOnly), when enabled.</summary>
    public TimecodeOptions? Timecode { get; init; }
    /// <summary>The region kept, in sequence pixels (FinalOnly).</summary>
    public PixelRect? Area { get; init; }
}

/// <summary>An ffmpeg job: the input arguments per input, the -filter_complex text with its picture and sound outputs (the sound null
/// when the span has none), files to delete after the run, and the picture it makes: size and frame count from timeline frame From.</summary>
public sealed record RenderJob(IReadOnlyList<IReadOnlyList<string>> Inputs, string FilterGraph, string VideoLabel, string? AudioLabel,
    List<string> TempFiles, int Width, int Height, long From, long Frames)
{
    /// <summary>The sound part of the graph alone, for a sound-only encode.</summary>
    internal string AudioGraph { get; init; } = "";
}

/// <summary>Turns a span of a project into an ffmpeg filter graph: clips of enabled tracks placed in time over a black canvas (upper
/// video tracks over lower), their transforms, fades, volume and parameter effects, and the program sound mixed.</summary>
public sealed class RenderCompiler
{
    public static RenderCompiler Instance { get; } = new();

    const int Rate = 48000;

    /// <summary>The sources used in [from, to) on enabled tracks that cannot be read now.</summary>
    public static IReadOnlyList<MediaSource> OfflineSources(Project project, long from, long to) => project.OfflineSources(from, to, true);

    public RenderJob Compile(RenderRequest request)
    {
        var project = request.Project;
        var sequence = project.Sequence;
        var rate = sequence.FrameRate;
        var frames = Math.Max(1, request.To - request.From);
        var (width, height) = (Math.Max(2, request.Width), Math.Max(2, request.Height));
        var (kx, ky) = ((double)width / sequence.Width, (double)height / sequence.Height);
        var flags = request.Purpose == RenderPurpose.Preview ? "fast_bilinear" : "bicubic";
        var perFrame = $"{rate.Num}/{rate.Den}";
        var inputs = new List<IReadOnlyList<string>>();
        var temp = new List<string>();
        var video = new List<string> { $"color=c=black:s={width}x{height}:r={perFrame}:d={N(rate.ToSeconds(frames) + 1)}[base]" };
        var audio = new List<string>();
        var sounds = new List<string>();
        var last = "[base]";

        int Input(MediaSource source, long skip, long length)
        {
            var path = source.ResolvedPath!;
            inputs.Add(source.IsStill
                ? ["-loop", "1", "-framerate", perFrame, "-t", N(rate.ToSeconds(length)), "-i", path]
                : skip > 0 ? ["-ss", N(rate.ToSeconds(skip)), "-t", N(rate.ToSeconds(length)), "-i", path] : ["-t", N(rate.ToSeconds(length)), "-i", path]);
            return inputs.Count - 1;
        }

        // The program sound: a clip's sound chain, shifted to where it plays.
        void Sound(MediaClip clip, int input, long start, long length)
        {
            var local = $"({start - clip.Start}+t*{perFrame})";
            var chain = new List<string> { "asetpts=PTS-STARTPTS", $"aresample={Rate}", $"aformat=sample_fmts=fltp:sample_rates={Rate}:channel_layouts=stereo" };
            if (EffectTable.For(clip).FirstOrDefault(e => e.Id == "tone") is { } tone && tone.EntryOf(clip) is { } entry)
                foreach (var row in tone.Rows)
                    if (ParameterEffect.ValueOf(entry, row).Value is var gain && gain != 0) chain.Add($"{row.Key}=g={N(gain)}");
            var db = clip is AudioClip a ? a.VolumeDb : 0;
            var fades = FadeTerms(clip, local);
            if (fades.Count > 0) chain.Add(F("volume", $"volume={string.Join("*", fades.Prepend(N(Math.Pow(10, db / 20))))}:eval=frame"));
            else if (db != 0) chain.Add($"volume={N(db)}dB");
            var delay = (long)Math.Round(rate.ToSeconds(start - request.From) * Rate);
            if (delay > 0) chain.Add($"adelay=delays={delay}S:all=1");
            var label = $"[s{sounds.Count}]";
            audio.Add($"[{input}:a:0]{string.Join(",", chain)}{label}");
            sounds.Add(label);
        }

        var clips = 0;
        foreach (var track in project.TracksOf(TrackKind.Video).Where(t => t.Enabled))
            foreach (var clip in track.Clips.OfType<VideoClip>())
            {
                if (Visible(clip, request.From, request.To) is not var (start, length) || project.SourceOf(clip) is not { IsOffline: false, HasVideo: true } source)
                    continue;
                var input = Input(source, clip.In + start - clip.Start, length);
                var linked = clip.LinkId is { } link && project.AllClips().Any(h => h.Clip is AudioClip sound && sound.LinkId == link);
                if (request.IncludeProgram && source.HasAudio && !source.IsStill && !linked) Sound(clip, input, start, length);
                if (Picture(clip, source, start, length) is not var (chain, x, y)) continue;
                var label = $"[c{clips}]";
                video.Add($"[{input}:v:0]{chain}{label}");
                video.Add($"{last}{label}{F("overlay", $"x={x}:y={y}:eof_action=pass")}[b{clips}]");
                last = $"[b{clips++}]";
            }
        if (request.IncludeProgram)
            foreach (var track in project.TracksOf(TrackKind.Audio).Where(t => t.Enabled))
                foreach (var clip in track.Clips.OfType<AudioClip>())
                    if (Visible(clip, request.From, request.To) is var (start, length) && project.SourceOf(clip) is { IsOffline: false, HasAudio: true } source)
                        Sound(clip, Input(source, clip.In + start - clip.Start, length), start, length);

        // The picture as only the final output has it: captions burnt, the crop, the timecode.
        var post = new List<string>();
        var (outWidth, outHeight) = (width, height);
        if (request.FinalOnly)
        {
            if (request.Captions && CaptionBurn.Spans(project, request.From, request.To).ToList() is { Count: > 0 } spans)
            {
                var ass = Path.Combine(Path.GetTempPath(), $"ax-captions-{Guid.NewGuid():N}.ass");
                CaptionBurn.WriteAss(ass, project, spans);
                temp.Add(ass);
                post.Add(F("ass", "filename=" + Opt(ass)));
            }
            if (request.Area is { } area)
            {
                var (x, y) = (Even(area.X * kx), Even(area.Y * ky));
                (outWidth, outHeight) = (Math.Max(2, Math.Min(Even(area.Width * kx), Even(width - x))), Math.Max(2, Math.Min(Even(area.Height * ky), Even(height - y))));
                post.Add($"crop={outWidth}:{outHeight}:{x}:{y}");
            }
            if (request.Timecode is { Enabled: true, ShowsAny: true } timecode)
                post.AddRange(TimecodeText(timecode.Clean(), rate, request.From, outWidth));
        }
        post.Add($"trim=end_frame={frames}");
        video.Add($"{last}{string.Join(",", post)}[v]");

        string? audioLabel = null;
        if (sounds.Count > 0)
        {
            audio.Insert(0, $"anullsrc=r={Rate}:cl=stereo,atrim=duration={N(rate.ToSeconds(frames))}[silence]");
            audio.Add($"[silence]{string.Concat(sounds)}amix=inputs={sounds.Count + 1}:duration=first:normalize=0[a]");
            audioLabel = "[a]";
        }
        return new RenderJob(inputs, string.Join(";", video.Concat(audio)), "[v]", audioLabel, temp, outWidth, outHeight, request.From, frames)
        {
            AudioGraph = string.Join(";", audio),
        };

        // A clip's picture chain and where the overlay puts it; null when it cannot be seen.
        (string Chain, string X, string Y)? Picture(VideoClip clip, MediaSource source, long start, long length)
        {
            var transform = clip.Transform;
            if (!transform.Zoom.IsAnimated && transform.Zoom.Value <= 0 || !transform.Opacity.IsAnimated && transform.Opacity.Value <= 0) return null;
            // The clip-local frame in the chain's own time (t, or T in sendcmd) and in the overlay's output time.
            string Local(string time) => $"({start - clip.Start}+{time}*{perFrame})";
            var placed = $"({request.From - clip.Start}+t*{perFrame})";
            var chain = new List<string> { "setpts=PTS-STARTPTS", $"fps={perFrame}" };
            chain.AddRange(Effects(clip, Local("t"), kx));
            chain.Add("format=rgba");
            var (sw, sh) = source.Width > 0 && source.Height > 0 ? (source.Width, source.Height) : (sequence.Width, sequence.Height);
            double bw = sw, bh = sh;
            if (transform.Rotation.IsAnimated)
            {
                bw = bh = Math.Ceiling(Math.Sqrt((double)sw * sw + (double)sh * sh));
                chain.Add(F("rotate", $"a={Anim(transform.Rotation, Local("t"))}*PI/180:ow={bw}:oh={bh}:c=black@0"));
            }
            else if (transform.Rotation.Value % 360 != 0)
            {
                var angle = transform.Rotation.Value * Math.PI / 180;
                (bw, bh) = (Math.Ceiling(Math.Abs(sw * Math.Cos(angle)) + Math.Abs(sh * Math.Sin(angle))), Math.Ceiling(Math.Abs(sw * Math.Sin(angle)) + Math.Abs(sh * Math.Cos(angle))));
                chain.Add($"rotate=a={N(angle)}:ow={bw}:oh={bh}:c=black@0");
            }
            // Zoom 1 fits the source into the sequence keeping its aspect.
            var fit = Math.Min((double)sequence.Width / sw, (double)sequence.Height / sh);
            var (fw, fh) = (bw * fit * kx, bh * fit * ky);
            var (w, h) = (Math.Max(1, (int)Math.Round(fw * transform.Zoom.Value)), Math.Max(1, (int)Math.Round(fh * transform.Zoom.Value)));
            // Opacity times the fades: a still factor as it is, a changing one sent to the mixer every frame.
            var fades = FadeTerms(clip, Local("T"));
            if (!transform.Opacity.IsAnimated && fades.Count == 0)
            {
                if (transform.Opacity.Value < 1) chain.Add($"colorchannelmixer=aa={N(transform.Opacity.Value)}");
            }
            else
            {
                var name = $"colorchannelmixer@o{clips}";
                var alpha = string.Join("*", fades.Prepend(Anim(transform.Opacity, Local("T"))));
                chain.Add(F("sendcmd", "c=" + Opt($"0-{N(rate.ToSeconds(length) + 1)} [expr] {name} aa {Quote(alpha)}")));
                chain.Add($"{name}=aa=1");
            }
            // Scaled last, straight to the overlay's format: a picture whose size changes per frame must meet no converter.
            chain.Add(transform.Zoom.IsAnimated
                ? F("scale", $"w=max(1,{N(fw)}*{Anim(transform.Zoom, Local("t"))}):h=max(1,{N(fh)}*{Anim(transform.Zoom, Local("t"))}):eval=frame:flags={flags}")
                : $"scale={w}:{h}:flags={flags}");
            chain.Add("format=yuva420p");
            chain.Add($"setpts=PTS+{start - request.From}*{rate.Den}/{rate.Num}/TB");
            if (!transform.Zoom.IsAnimated && !transform.PositionX.IsAnimated && !transform.PositionY.IsAnimated)
                return (string.Join(",", chain), N(Math.Round((width - w) / 2.0 + transform.PositionX.Value * kx)),
                    N(Math.Round((height - h) / 2.0 - transform.PositionY.Value * ky)) + ":eval=init");
            var zoom = Anim(transform.Zoom, placed);
            return (string.Join(",", chain), $"({width}-{N(fw)}*{zoom})/2+({Anim(transform.PositionX, placed)})*{N(kx)}",
                $"({height}-{N(fh)}*{zoom})/2-({Anim(transform.PositionY, placed)})*{N(ky)}:eval=frame");
        }
    }

    /// <summary>The part of a clip inside [from, to): its first timeline frame and length; null when none.</summary>
    internal static (long Start, long Length)? Visible(Clip clip, long from, long to)
    {
        var (start, end) = (Math.Max(clip.Start, from), Math.Min(clip.End, to));
        return end > start ? (start, end - start) : null;
    }

    /// <summary>The fade ramps of a clip as factors of its local frame expression.</summary>
    static List<string> FadeTerms(MediaClip clip, string local)
    {
        var (fadeIn, fadeOut) = ProjectRules.Fades(clip);
        var terms = new List<string>();
        if (fadeIn is { } i) terms.Add($"clip({local}/{i.Length},0,1)");
        if (fadeOut is { } o) terms.Add($"clip(({clip.Length}-{local})/{o.Length},0,1)");
        return terms;
    }

    /// <summary>The picture effects of a clip: colour (eq, per frame while keyed) and blur (gblur, sized with the canvas).</summary>
    static IEnumerable<string> Effects(VideoClip clip, string local, double scale)
    {
        foreach (var effect in EffectTable.For(clip))
        {
            if (effect.EntryOf(clip) is not { } entry) continue;
            var values = effect.Rows.Select(r => (Row: r, Value: ParameterEffect.ValueOf(entry, r))).ToList();
            if (values.All(v => !v.Value.IsAnimated && v.Value.Value == v.Row.Default)) continue;
            if (effect.Id == "color")
            {
                var keyed = values.Any(v => v.Value.IsAnimated);
                yield return F("eq", string.Join(":", values.Select(v => $"{v.Row.Key}={Anim(v.Value, local)}")) + (keyed ? ":eval=frame" : ""));
            }
            else if (effect.Id == "blur") yield return $"gblur=sigma={N(values[0].Value.Value * scale)}";
        }
    }

    /// <summary>The timecode as the overlay draws it: the frame number left, the code right, on dark chips, sized for 1920-wide footage.</summary>
    static IEnumerable<string> TimecodeText(TimecodeOptions options, FrameRate rate, long from, int width)
    {
        var size = Math.Max(6, options.Size * width / 1920);
        var margin = size * 0.3;
        var border = Math.Max(1, (int)Math.Round(size * 0.24));
        var fps = options.FpsFor(rate.Value);
        var frame = $"round((t+{N(rate.ToSeconds(from))})*{N(fps >= 1 ? fps : 60)})";
        var whole = Math.Max(1, (int)Math.Round(fps >= 1 ? fps : 60));
        var color = options.Color.Length == 9 ? "#" + options.Color[3..] : options.Color;
        var font = options.Font switch { TimecodeFont.Family => options.FontFamily, TimecodeFont.Mono => "Segoe UI", _ => "monospace" };
        var top = options.Place == TimecodePlace.TopLeft ? N(margin + border) : $"h-{N(margin + border)}-th";
        string Text(string text, string x) => F("drawtext", $"font={Opt(font)}:fontsize={N(size)}:fontcolor={color}@{N(options.Alpha)}:box=1:boxcolor=black@{N(0.76 * options.Alpha)}" +
            $":boxborderw={border}:x={x}:y={top}:text={Opt(text)}");
        if (options.ShowFrame) yield return Text($"%{{eif:{frame}:d:6}}", N(margin + border));
        if (options.ShowTime)
            yield return Text($"%{{eif:floor({frame}/{whole}/3600):d:2}}:%{{eif:mod(floor({frame}/{whole}/60),60):d:2}}:%{{eif:mod(floor({frame}/{whole}),60):d:2}}:%{{eif:mod({frame},{whole}):d:2}}",
                $"w-{N(margin + border)}-tw");
    }

    /// <summary>A value as an expression of the clip-local frame <paramref name="x"/>: straight between keys, held past the ends.</summary>
    internal static string Anim(AnimatedValue value, string x)
    {
        if (!value.IsAnimated) return N(value.Value);
        var keys = value.Keys;
        var expression = N(keys[^1].Value);
        for (var i = keys.Length - 1; i >= 1; i--)
            expression = $"if(lt({x},{keys[i].At}),{N(keys[i - 1].Value)}+({N(keys[i].Value - keys[i - 1].Value)})*({x}-{keys[i - 1].At})/{keys[i].At - keys[i - 1].At},{expression})";
        return $"if(lt({x},{keys[0].At}),{N(keys[0].Value)},{expression})";
    }

    static int Even(double value) => Math.Max(0, (int)Math.Floor(value / 2) * 2);

    internal static string N(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>A text quoted for ffmpeg's tokenizer: literal inside single quotes.</summary>
    internal static string Quote(string text) => "'" + text.Replace("'", @"'\''") + "'";

    /// <summary>An option value, quoted when it holds what the option parser splits on.</summary>
    internal static string Opt(string value) => value.IndexOfAny([':', '\\', '\'', ' ', ',']) >= 0 ? Quote(value) : value;

    /// <summary>A filter with its options, quoted for the graph parser when they hold , ; [ ] ' or \.</summary>
    internal static string F(string name, string options) => name + "=" + (options.IndexOfAny([',', ';', '[', ']', '\'', '\\']) >= 0 ? Quote(options) : options);
}

/// <summary>Captions as an export burns them in or carries them as a subtitle track.</summary>
public static partial class CaptionBurn
{
    /// <summary>The captions with words on enabled caption tracks in [from, to): seconds from <paramref name="from"/>, cut to the span.</summary>
    internal static IEnumerable<(double Start, double End, CaptionClip Clip)> Spans(Project project, long from, long to) =>
        project.TracksOf(TrackKind.Caption).Where(t => t.Enabled).SelectMany(t => t.Clips.OfType<CaptionClip>())
            .Where(c => !IsBlank(c.Text) && c.Start < to && c.End > from).OrderBy(c => c.Start)
            .Select(c => (project.Sequence.FrameRate.ToSeconds(Math.Max(c.Start, from) - from), project.Sequence.FrameRate.ToSeconds(Math.Min(c.End, to) - from), c));

    /// <summary>An ASS script placing each caption as the caption layer does: box centre at X/Y in sequence pixels, its size, outline,
    /// shadow, opacity, alignment and the project's caption font.</summary>
    internal static void WriteAss(string path, Project project, IEnumerable<(double Start, double End, CaptionClip Clip)> spans)
    {
        static string N(double value) => RenderCompiler.N(value);
        static string Time(double seconds)
        {
            var cs = (long)Math.Round(seconds * 100);
            return $"{cs / 360000}:{cs / 6000 % 60:00}:{cs / 100 % 60:00}.{cs % 100:00}";
        }
        static string Color(string? hex, string fallback)
        {
            var value = hex is { Length: 7 or 9 } && hex[0] == '#' ? hex[^6..] : fallback[1..];
            return $"&H{value[4..6]}{value[2..4]}{value[..2]}&";
        }
        static string Alpha(double opacity) => $"&H{(int)Math.Round(255 * (1 - Math.Clamp(opacity, 0, 1))):X2}&";
        var text = new StringBuilder()
            .Append($"[Script Info]\nScriptType: v4.00+\nPlayResX: {project.Sequence.Width}\nPlayResY: {project.Sequence.Height}\nWrapStyle: 2\nScaledBorderAndShadow: yes\n\n")
            .Append("[V4+ Styles]\nFormat: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ")
            .Append("ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\n")
            .Append($"Style: Default,{project.CaptionFont.Replace(",", " ")},48,&H00FFFFFF,&H00FFFFFF,&H00000000,&H00000000,0,0,0,0,100,100,0,0,1,0,0,5,0,0,0,1\n\n")
            .Append("[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n");
        foreach (var (start, end, clip) in spans)
        {
            var look = clip.Look;
            var opacity = Math.Clamp(look.Opacity, 0, 100) / 100;
            var lines = clip.Text.Trim('\n').Split('\n');
            // The box is centred on X/Y; lines aligned left or right sit on its edge, its width guessed from the longest line.
            var half = lines.Max(l => l.Sum(c => c < 0x1100 ? 0.55 : 1.0)) * look.Size / 2;
            var (align, x) = lines.Length < 2 ? (5, look.X) : look.Align switch
            {
                CaptionAlign.Left => (4, look.X - half),
                CaptionAlign.Right => (6, look.X + half),
                _ => (5, look.X),
            };
            text.Append($"Dialogue: 0,{Time(start)},{Time(end)},Default,,0,0,0,,")
                .Append($@"{{\an{align}\pos({N(x)},{N(look.Y)})\q2\fs{N(look.Size)}\b{(look.Bold ? 1 : 0)}\i{(look.Italic ? 1 : 0)}")
                .Append($@"\c{Color(look.Color, "#FFFFFF")}\3c{Color(look.Outline, "#000000")}\4c&H000000&\bord{N(look.OutlineWidth * look.Size)}")
                .Append($@"\shad{(look.Shadow ? N(Math.Max(1, look.Size * 0.07)) : "0")}\1a{Alpha(opacity)}\3a{Alpha(opacity)}\4a{Alpha(opacity * 140 / 255)}}}")
                .Append(string.Join(@"\N", lines.Select(l => l.Replace("{", @"\{").Replace("}", @"\}")))).Append('\n');
        }
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
    }

    /// <summary>The captions of [from, to) as an SRT file; false when there are none.</summary>
    internal static bool WriteSrt(string path, Project project, long from, long to)
    {
        var spans = Spans(project, from, to).ToList();
        if (spans.Count == 0) return false;
        static string Time(double s) => TimeSpan.FromSeconds(s).ToString(@"hh\:mm\:ss\,fff", CultureInfo.InvariantCulture);
        File.WriteAllText(path, string.Concat(spans.Select((s, i) => $"{i + 1}\n{Time(s.Start)} --> {Time(s.End)}\n{s.Clip.Text.Trim('\n')}\n\n")), new UTF8Encoding(false));
        return true;
    }
}
