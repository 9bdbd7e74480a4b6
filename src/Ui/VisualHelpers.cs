using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Nova.Ui;

public static class VisualHelpers
{
    /// <summary>The keyboard is in a box the user types in, so single-key shortcuts stand down.</summary>
    public static bool IsTyping => Keyboard.FocusedElement is TextBoxBase { IsReadOnly: false } or PasswordBox;

    /// <summary>The nearest <typeparamref name="T"/> at or above <paramref name="d"/>; text
    /// elements such as a Run are walked through their logical parent.</summary>
    public static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null)
        {
            if (d is T t) return t;
            d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return null;
    }

    /// <summary>The mouse wheel scrolls the strip sideways.</summary>
    public static void HorizontalWheel(ScrollViewer sv) => sv.PreviewMouseWheel += (_, e) =>
    {
        if (sv.ScrollableWidth <= 0) return;
        sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta);
        e.Handled = true;
    };
}
