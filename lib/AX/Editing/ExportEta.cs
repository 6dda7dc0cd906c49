namespace AX.Editing;

/// <summary>The export button's progress text: the share done and the time left, steadied so it does not jump about.</summary>
public sealed class ExportEta
{
    double? _left;

    /// <summary>The share done, 0–1; null before the first report.</summary>
    public double? Fraction { get; private set; }

    public string Label { get; private set; } = "준비 중…";

    public void Reset()
    {
        (Fraction, _left, Label) = (null, null, "준비 중…");
    }

    /// <summary>A progress report: <paramref name="done"/> of the work after <paramref name="elapsed"/> seconds.</summary>
    public void Report(double done, double elapsed)
    {
        var share = Math.Clamp(double.IsFinite(done) ? done : 0, 0, 1);
        Fraction = share;
        if (share is > 0.02 and < 1 && elapsed > 1)
        {
            var left = elapsed * (1 - share) / share;
            _left = _left is { } was ? was + (left - was) * 0.25 : left;
        }
        Label = _left is { } l && share < 1 ? $"{share * 100:0}% · {SavePlanner.TimeText(l)} 남음" : $"{share * 100:0}%";
    }
}
