using System.Windows;
using System.Windows.Media;

namespace BrariVia;

public sealed partial class SingleClickCheckBoxColumn
{
    /// <summary>The nearest visual ancestor of the given type, or null.</summary>
    private static T Ancestor<T>(DependencyObject child) where T : DependencyObject
    {
        for (DependencyObject current = VisualTreeHelper.GetParent(child); current is not null; current = VisualTreeHelper.GetParent(current))
            if (current is T match) return match;
        return null;
    }
}
