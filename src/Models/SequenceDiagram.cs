/*
 * Root document for one sequence diagram: metadata, canvas size, optional return-route positions,
 * and the observable collections of variables and elements. Only the properties backed by fields
 * raise change events; Id, the timestamps, FormatVersion, Appearance and the collection references
 * are plain, so replacing one of them is not announced.
 */
using System.Collections.ObjectModel;
using SequenceByRalleLix.Common;

namespace SequenceByRalleLix.Models;

public sealed class SequenceDiagram : ObservableObject
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    private string _name = "Nyt sekvensdiagram";
    public string Name { get => _name; set => Set(ref _name, value); }
    private string _description = "";
    public string Description { get => _description; set => Set(ref _description, value); }
    private string _author = "";
    public string Author { get => _author; set => Set(ref _author, value); }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Both timestamps are set in UTC when the object is created; this class never updates
    /// ModifiedUtc.
    /// </summary>
    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;
    private DiagramMode _mode;
    public DiagramMode Mode { get => _mode; set => Set(ref _mode, value); }
    private double? _returnLane;
    /// <summary>
    /// These three return-route positions start as null and stay null until they are set.
    /// </summary>
    public double? ReturnLane { get => _returnLane; set => Set(ref _returnLane, value); }
    private double? _returnBottom;
    public double? ReturnBottom { get => _returnBottom; set => Set(ref _returnBottom, value); }
    private double? _returnTop;
    public double? ReturnTop { get => _returnTop; set => Set(ref _returnTop, value); }
    /// <summary>
    /// The default canvas is 2400 by 1700.
    /// </summary>
    private double _canvasWidth = 2400;
    public double CanvasWidth { get => _canvasWidth; set => Set(ref _canvasWidth, value); }
    private double _canvasHeight = 1700;
    public double CanvasHeight { get => _canvasHeight; set => Set(ref _canvasHeight, value); }
    private bool _autoLayout;
    public bool AutoLayout { get => _autoLayout; set => Set(ref _autoLayout, value); }
    /// <summary>
    /// Starts at 1 for newly created diagrams.
    /// </summary>
    public int FormatVersion { get; set; } = 1;
    public DiagramAppearance Appearance { get; set; } = new();
    public ObservableCollection<PlcVariable> Variables { get; set; } = new();
    public ObservableCollection<DiagramElement> Elements { get; set; } = new();
}
