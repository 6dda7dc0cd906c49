using System.Windows.Controls;

namespace EVRARO;

public sealed partial class MainWindow
{
    /// <summary>The window's part in the media panel's rows: each rename box the panel builds is hooked to the window's
    /// rename handlers, which hand on to the panel.</summary>
    private void MediaLook(TextBox renameBox)
    {
        renameBox.IsVisibleChanged += OnRenameBoxShown;
        renameBox.KeyDown += OnRenameBoxKey;
        renameBox.LostKeyboardFocus += OnRenameBoxLostFocus;
    }
}
