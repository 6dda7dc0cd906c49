using System.Windows;

namespace AX.Ui;

/// <summary>An extra panel docked in an editor slot, as a tab beside the slot's own content.</summary>
public interface IEditorPanel
{
    string Id { get; }
    string Title { get; }
    EditorSlot Slot { get; }

    /// <summary>The panel's content, made once, when its tab is first shown.</summary>
    FrameworkElement Create(IEditorPanelHost host);
}

/// <summary>What a panel sees of the editor.</summary>
public interface IEditorPanelHost
{
    EditSession? Session { get; }
    double PlayheadSeconds { get; }
    void Seek(double seconds);

    /// <summary>The project changed: panels redraw.</summary>
    event EventHandler? EditorChanged;
}
