namespace AX.Tests;

public class RulerTicksTests
{
    [Fact]
    public void Ruler_steps_go_from_frames_to_seconds_and_label_alike()
    {
        // 16 points a frame at 60 fps: five frames are the first step 70 points apart, each frame a minor tick.
        Assert.Equal(5 / 60.0, RulerTicks.Major(960, 60), 9);
        Assert.Equal(1 / 60.0, RulerTicks.Minor(5 / 60.0, 60), 9);
        Assert.Equal("0:01:30", RulerTicks.Label(1.5, 5 / 60.0, 60));
        Assert.Equal("1:05:10", RulerTicks.Label(65 + 10 / 29.97, 0.1, 29.97));
        // Zoomed out: round seconds, a fifth of them between labels; an hour at most.
        Assert.Equal(15, RulerTicks.Major(5, 60));
        Assert.Equal(3, RulerTicks.Minor(15, 60));
        Assert.Equal(3600, RulerTicks.Major(0.001, 60));
        Assert.Equal("1:02:05", RulerTicks.Label(3725, 300, 60));
        Assert.Equal("0:59", RulerTicks.Label(59, 1, 60));
    }
}
