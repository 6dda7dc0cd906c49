/*
 * Exercises two tool services. The first is single-instance hand-off: a second start finds the
 * name already claimed and passes its message to the copy holding it. The first test claims a
 * unique name, listens, sends an open message and a send message built from command-line
 * arguments, then checks that both arrive intact. The second test moves a storage folder into one
 * that has a name clash, then follows old paths into the new place.
 */
using System.Collections.Concurrent;
using AX.Base;

namespace AX.Tests;

public class ToolMessagesTests
{
    [Fact]
    public async Task A_second_start_hands_its_message_to_the_copy_holding_the_name()
    {
        // A random name keeps concurrent runs from claiming each other's instance.
        var name = "test-" + Guid.NewGuid().ToString("N")[..8];
        using (var first = ToolHost.Claim(name, true))
        {
            Assert.NotNull(first);
            // A second claim on a held name returns null, and a later start relies on that to know
            // it must hand off.
            Assert.Null(ToolHost.Claim(name, true));
            var received = new BlockingCollection<ToolMessage>();
            first.Listen(received.Add);

            // The Korean path and note and the fractional position check that non-ASCII text and
            // numbers survive the trip.
            Assert.True(await SecondInstance.HandOffAsync(name, new ToolMessage("open", "/v/클립 1.mp4", 12.5, Frame: "1,2,3,4", Note: "메모 · 확인")));
            var args = new List<string> { "--frame", "5,6,7,8", "--send", "a.mp4", "sub/b.png" };
            // TakeSend removes --send and the paths after it from args and returns those paths,
            // leaving the other options in place.
            var sent = ToolArgs.TakeSend(args);
            Assert.Equal(["--frame", "5,6,7,8"], args);
            Assert.True(await SecondInstance.HandOffAsync(name, ToolMessage.Send(sent!) with { Frame = "5,6,7,8" }));

            // Each TryTake waits at most 5000 ms, so a lost message fails the test instead of
            // hanging it.
            Assert.True(received.TryTake(out var one, 5000));
            Assert.True(received.TryTake(out var two, 5000));
            var (open, send) = one.IsSend ? (two, one) : (one, two);   // two starts: either may come first
            Assert.Equal(("open", "/v/클립 1.mp4", 12.5, "1,2,3,4", "메모 · 확인", false), (open.Cmd, open.Path, open.At, open.Frame, open.Note, open.IsSend));
            Assert.True(send.IsSend);
            // The paths arrive resolved against the current folder with Path.GetFullPath.
            Assert.Equal([Path.GetFullPath("a.mp4"), Path.GetFullPath("sub/b.png")], send.Paths);
            Assert.Equal("5,6,7,8", send.Frame);
        }
        // Once the first copy is gone the name is free again.
        using var next = ToolHost.Claim(name, true);
        Assert.NotNull(next);
    }

    [Fact]
    public void Storage_move_renames_on_a_taken_name_and_follows_moved_paths()
    {
        using var temp = new TempFolder();
        var from = Path.Combine(temp.Path, "old");
        var to = Path.Combine(temp.Path, "new");
        var clip = temp.File("old/clip.mp4", "moved");
        var nested = temp.File("old/day/shot.png", "nested");
        // The destination already holds clip.mp4, which forces the moved file to take another
        // name.
        temp.File("new/clip.mp4", "already there");
        var elsewhere = temp.File("other/x.mp4");

        var result = StorageMover.Move(from, to);

        Assert.True(result.Moved);
        Assert.Contains("이름이 겹친 1개", result.Note);
        Assert.Equal("already there", File.ReadAllText(Path.Combine(to, "clip.mp4")));
        // The incoming file becomes "clip (2).mp4", the existing one is untouched, and the note
        // counts one clash.
        Assert.Equal("moved", File.ReadAllText(Path.Combine(to, "clip (2).mp4")));
        Assert.Empty(Directory.GetFileSystemEntries(from));
        // Follow maps a path inside the old folder through Outcome, finding renamed files; an
        // outside path or a null outcome comes back unchanged.
        Assert.Equal(Path.Combine(to, "clip (2).mp4"), StorageMover.Follow(clip, from, to, result.Outcome));
        Assert.Equal(Path.Combine(to, "day", "shot.png"), StorageMover.Follow(nested, from, to, result.Outcome));
        Assert.Equal("nested", File.ReadAllText(Path.Combine(to, "day", "shot.png")));
        Assert.Equal(elsewhere, StorageMover.Follow(elsewhere, from, to, result.Outcome));
        Assert.Equal(clip, StorageMover.Follow(clip, from, to, null));
        var root = Path.GetPathRoot(clip)!;   // a drive root's files follow too
        // Outcome is keyed by the path relative to the source folder, which here is just the file
        // name under a drive root.
        Assert.Equal(Path.Combine(to, "clip.mp4"), StorageMover.Follow(Path.Combine(root, "clip.mp4"), root, to, new Dictionary<string, string> { ["clip.mp4"] = "clip.mp4" }));

        // Nothing left to move, or the same folder: no move and nothing to say.
        Assert.Equal(new StorageMoveResult(false, null, null), StorageMover.Move(from, to));
        // A trailing separator still counts as the same folder.
        Assert.Equal(new StorageMoveResult(false, null, null), StorageMover.Move(to, to + Path.DirectorySeparatorChar));
    }
}
