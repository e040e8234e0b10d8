// Stand-in for WPF's WindowsBase assembly, used by the tests alone. WPF does not run on Linux, so the
// tests load the program without it; System.Text.Json still reflects over DiagramElement's
// TopAnchor/BottomAnchor, which are System.Windows.Point, and that needs this one type to load.
namespace System.Windows;

public struct Point
{
    public Point(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; set; }
    public double Y { get; set; }
}
