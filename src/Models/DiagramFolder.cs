/*
 * Display data for one folder row in a tree list: each Depth level indents the row by 14, root
 * rows show RelativePath and deeper rows show Name, and IsExpanded switches the arrow between a
 * down and a right triangle.
 */
using System.Windows;

namespace SequenceByRalleLix.Models;

public sealed class DiagramFolder
{
    public required string Name { get; init; }
    public required string Path { get; init; }
    public int DiagramCount { get; init; }
    public bool HasChildren { get; init; }
    public string RelativePath { get; init; } = "";
    public int Depth { get; set; }
    public bool IsExpanded { get; set; }
    public Thickness Indent => new(Depth * 14, 0, 0, 0);
    public string Label => Depth == 0 ? RelativePath : Name;
    public string ArrowData => IsExpanded ? "M0,0 L8,0 L4,5 Z" : "M0,0 L5,4 L0,8 Z";
    public Visibility ArrowVisibility => HasChildren ? Visibility.Visible : Visibility.Hidden;

    public bool IsActive { get; set; }
    public string? ActiveTag => IsActive ? "aktiv" : null;

    /// <summary>
    /// A count of zero is shown as empty.
    /// </summary>
    public string CountLabel => DiagramCount switch
    {
        0 => "Tom",
        1 => "1 diagram",
        _ => $"{DiagramCount} diagrammer"
    };
}
