using System.Globalization;

namespace Shot;

public static partial class ShotTaker
{
    /// <summary>The shots folder's subfolder for the day: "2024-03-05" whatever the user's calendar.</summary>
    public static string DayFolder(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
