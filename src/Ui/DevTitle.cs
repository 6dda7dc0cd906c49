using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace AX.Ui;

/// <summary>Marks every window title of a development (Debug) build, so it is not taken for the installed copy.</summary>
public static class DevTitle
{
    const string Mark = " · 개발판";

    [Conditional("DEBUG")]
    public static void Install() =>
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            var window = (Window)sender;
            Marked(window);
            // The title changes with the open project: mark it again each time.
            DependencyPropertyDescriptor.FromProperty(Window.TitleProperty, typeof(Window)).AddValueChanged(window, (_, _) => Marked(window));
        }));

    static void Marked(Window window)
    {
        if (!(window.Title ?? "").EndsWith(Mark, StringComparison.Ordinal)) window.Title += Mark;
    }
}
