/*
 * Checks four app services through their results: the date-named folder for screenshots, how many
 * menu items stay visible before the rest fold into a burger, the exit codes of the package check,
 * and the emergency-save handlers. The package check is run on plain folders, a .nupkg archive and
 * an installed layout, and a different code is expected for each kind of gap. Each test builds its
 * own inputs, and the culture and temporary folders are restored or removed afterwards.
 */
using System.Globalization;
using System.IO.Compression;
using AX.Base;

namespace AX.Tests;

public class SuiteServicesTests
{
    [Fact]
    public void Shots_day_folder_is_named_by_the_gregorian_date_whatever_the_culture()
    {
        // The culture is put back in finally, so later tests on this thread do not format dates
        // under the Thai calendar.
        var culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");   // Buddhist calendar: the year would read 2567
            // A time of 23:59:59 checks that the folder is still named for the day it was given.
            Assert.Equal("2024-03-05", Shot.ShotTaker.DayFolder(new DateTime(2024, 3, 5, 23, 59, 59)));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void Menus_fold_from_the_right_leaving_room_for_the_burger()
    {
        double[] widths = [40, 40, 60, 80];
        // 40+40+60+80 = 220 fills the 220 exactly, so nothing folds and the 30 for the burger is
        // never reserved.
        Assert.Equal(4, MenuFold.Kept(widths, 30, 220));   // all fit: no burger needed
        Assert.Equal(2, MenuFold.Kept(widths, 30, 160));   // 40+40+60 alone would fit; beside the burger only two do
        // The first item plus the reserved 30 needs 70 of the 60 available, so every item folds.
        Assert.Equal(0, MenuFold.Kept(widths, 30, 60));
    }

    [Fact]
    public async Task Package_check_names_what_is_missing()
    {
        using var temp = new TempFolder();
        string Lay(string folder, params string[] files)
        {
            foreach (var file in files) temp.File(Path.Combine(folder, file));
            return Path.Combine(temp.Path, folder);
        }
        // These are the files a complete package holds; the expected exit codes below show which
        // one is missing or unusable.
        string[] whole = ["AXE.exe", "AXE.dll", "ffmpeg.exe", "ffprobe.exe"];

        var package = Lay("pkg", [.. whole, "sub/x.txt"]);
        Assert.Equal(0, await PackageCheck.RunAsync(package, false));
        var zip = Path.Combine(temp.Path, "AXE-full.nupkg");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var file in whole) archive.CreateEntryFromFile(Path.Combine(package, file), "lib/app/" + file);
        Assert.Equal(0, await PackageCheck.RunAsync(zip, false));

        // Expected codes: 4 without ffprobe.exe, 3 without AXE.dll or with it empty, 1 when the
        // path does not exist, and 2 when a .nupkg is not a readable zip.
        Assert.Equal(4, await PackageCheck.RunAsync(Lay("no-probe", "AXE.exe", "AXE.dll", "ffmpeg.exe"), false));
        Assert.Equal(3, await PackageCheck.RunAsync(Lay("no-dll", "AXE.exe", "ffmpeg.exe", "ffprobe.exe"), false));
        File.WriteAllText(temp.File("empty-dll/AXE.dll"), "");
        Assert.Equal(3, await PackageCheck.RunAsync(Lay("empty-dll", "AXE.exe", "ffmpeg.exe", "ffprobe.exe"), false));
        Assert.Equal(1, await PackageCheck.RunAsync(Path.Combine(temp.Path, "none"), false));
        Assert.Equal(2, await PackageCheck.RunAsync(temp.File("broken.nupkg", "not a zip"), false));

        Lay("inst/current", whole);
        // With the installed-layout flag, a complete current folder is not enough, and the check
        // returns 5 until Update.exe sits beside it.
        Assert.Equal(5, await PackageCheck.RunAsync(Path.Combine(temp.Path, "inst"), true));
        temp.File("inst/Update.exe");
        Assert.Equal(0, await PackageCheck.RunAsync(Path.Combine(temp.Path, "inst"), true));
        // Update.exe and a nonempty current/AXE.dll still give 3, because AXE.exe and both ffmpeg
        // tools are absent.
        Assert.Equal(3, await PackageCheck.RunAsync(Lay("inst2", "Update.exe", "current/AXE.dll"), true));
    }

    [Fact]
    public void Emergency_saves_all_run_a_failing_one_logged_and_a_released_one_not()
    {
        // The unique reason lets the log search match this run's line rather than one left by an
        // earlier run.
        var why = "test " + Guid.NewGuid().ToString("N");
        var ran = new List<string>();
        using var failing = CrashGuard.OnEmergency("broken", _ => throw new IOException(why));
        using var saving = CrashGuard.OnEmergency("project", reason => ran.Add(reason));
        // Disposing the handle straight after registering removes the handler, so "released" never
        // reaches ran.
        CrashGuard.OnEmergency("released", _ => ran.Add("released")).Dispose();

        CrashGuard.RunEmergency(why);
        // The throwing handler was registered first, yet the saving handler still ran, so one
        // failure does not stop the rest.
        Assert.Equal([why], ran);
        Assert.Contains("[emergency:broken] System.IO.IOException: " + why, File.ReadAllText(CrashGuard.LogPath));
    }
}
