using System.Windows;
using System.Windows.Media;

namespace SequenceByRalleLix.Common;

/// <summary>
/// Attached properties that give an element a flat icon: a geometry, or a bitmap.
/// </summary>
public static class Icon
{
    public static readonly DependencyProperty GeometryProperty =
        DependencyProperty.RegisterAttached("Geometry", typeof(Geometry), typeof(Icon));

    public static void SetGeometry(DependencyObject element, Geometry value) => element.SetValue(GeometryProperty, value);

    public static Geometry GetGeometry(DependencyObject element) => (Geometry)element.GetValue(GeometryProperty);

    /// <summary>
    /// A bitmap in place of geometry.
    /// </summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached("Source", typeof(ImageSource), typeof(Icon));

    public static void SetSource(DependencyObject element, ImageSource value) => element.SetValue(SourceProperty, value);

    public static ImageSource GetSource(DependencyObject element) => (ImageSource)element.GetValue(SourceProperty);
}
