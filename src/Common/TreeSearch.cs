using System.Windows;
using System.Windows.Media;

namespace SequenceByRalleLix.Common;

/// <summary>
/// Walking <i>up</i> from a node through whichever tree carries it.
/// </summary>
/// <remarks>
/// Visuals and 3D visuals answer through the visual tree; content elements through their
/// logical parent or content host; anything else through the logical tree.
/// </remarks>
public static class TreeSearch
{
    public static DependencyObject? ParentOf(DependencyObject node) => node switch
    {
        Visual or System.Windows.Media.Media3D.Visual3D => VisualTreeHelper.GetParent(node),
        FrameworkContentElement content => content.Parent,
        ContentElement element => ContentOperations.GetParent(element)
                                  ?? LogicalTreeHelper.GetParent(element),
        _ => LogicalTreeHelper.GetParent(node),
    };

    /// <summary>The nearest node of type <typeparamref name="T"/> from <paramref name="start"/> upwards, itself included.</summary>
    public static T? FindAncestor<T>(DependencyObject? start) where T : DependencyObject
    {
        for (var node = start; node != null; node = ParentOf(node))
            if (node is T found) return found;
        return null;
    }
}
