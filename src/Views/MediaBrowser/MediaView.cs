using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace EVRARO;

/// <summary>
/// Sorts paths by their file names the way Explorer does, with runs of digits compared by value.
/// When either side is null the comparison is ordinal.
/// </summary>
public sealed class ExplorerOrder : IComparer<string>
{
    public static readonly ExplorerOrder Instance = new();

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string a, string b);

    public int Compare(string? a, string? b) => a is not null && b is not null
        ? StrCmpLogicalW(System.IO.Path.GetFileName(a), System.IO.Path.GetFileName(b))
        : string.Compare(a, b, StringComparison.Ordinal);
}
