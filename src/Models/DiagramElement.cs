/*
 * Holds the observable state of one diagram element: its position and size, text, conditions,
 * entry and exit actions, return and reset loops, branch and join modes, and its incoming
 * connections, which are stored on the child as ParentIds. Changing any coordinate or size raises
 * change events for every derived canvas position through NotifyGeometry, so bindings for boxes
 * and lines stay current. Lines use X/Y and EndX/EndY as endpoints instead of a box. Bounds gives
 * the outer extent used for scrolling and fitting, including a step's action panel and the space
 * above it. Clone copies everything that is saved, but the copy gets a new Id.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using SequenceByRalleLix.Common;

namespace SequenceByRalleLix.Models;

/// <summary>Et element på sekvensdiagrammet.</summary>
public sealed class DiagramElement : ObservableObject
{
    /// <summary>
    /// A new 32-hex-digit GUID with no dashes is made for every instance, and Clone does not copy
    /// it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ElementKind Kind { get; set; }

    private double _x, _y, _endX, _endY;
    public double X { get => _x; set { if (Set(ref _x, value)) NotifyGeometry(); } }
    public double Y { get => _y; set { if (Set(ref _y, value)) NotifyGeometry(); } }
    private double _width = 80, _height = 60;
    /// <summary>
    /// Values below 8 are clamped, so setting Width to 3 stores 8; NotifyGeometry fires only when
    /// Set reports that the stored value changed.
    /// </summary>
    public double Width { get => _width; set { if (Set(ref _width, Math.Max(8, value))) NotifyGeometry(); } }
    public double Height { get => _height; set { if (Set(ref _height, Math.Max(8, value))) NotifyGeometry(); } }
    public double EndX { get => _endX; set { if (Set(ref _endX, value)) NotifyGeometry(); } }
    public double EndY { get => _endY; set { if (Set(ref _endY, value)) NotifyGeometry(); } }
    private string _text = "";
    public string Text { get => _text; set => Set(ref _text, value); }
    private bool _isInitial;
    public bool IsInitial { get => _isInitial; set => Set(ref _isInitial, value); }

    private string _condition = "";
    public string Condition { get => _condition; set => Set(ref _condition, value); }
    private string _entryAction = "", _exitAction = "";
    /// <summary>
    /// HasEntryAction is announced here because it is derived from this text; text made only of
    /// whitespace counts as no action.
    /// </summary>
    public string EntryAction { get => _entryAction; set { if (Set(ref _entryAction, value)) OnPropertyChanged(nameof(HasEntryAction)); } }
    public string ExitAction { get => _exitAction; set { if (Set(ref _exitAction, value)) OnPropertyChanged(nameof(HasExitAction)); } }
    [JsonIgnore] public bool HasEntryAction => !string.IsNullOrWhiteSpace(_entryAction);
    [JsonIgnore] public bool HasExitAction => !string.IsNullOrWhiteSpace(_exitAction);
    // Loop-retur: hvis aktiv, går flowet tilbage til diagrammets start, når denne tilstand er overstået.
    private bool _returnsToStart;
    public bool ReturnsToStart { get => _returnsToStart; set => Set(ref _returnsToStart, value); }
    private string _returnCondition = "";
    public string ReturnCondition { get => _returnCondition; set => Set(ref _returnCondition, value); }
    // Tilbagestil-retur: som retur-til-start, men nulstiller flow-tilstanden, før gennemløbet forsøges igen.
    private bool _resetsToStart;
    public bool ResetsToStart { get => _resetsToStart; set => Set(ref _resetsToStart, value); }
    private string _resetCondition = "";
    public string ResetCondition { get => _resetCondition; set => Set(ref _resetCondition, value); }

    // Forgrening/sammenlægning
    private BranchMode _branchMode, _joinMode;
    public BranchMode BranchMode { get => _branchMode; set => Set(ref _branchMode, value); }     // denne knude er en fork (split)
    private string _branchCondition = "";
    public string BranchCondition { get => _branchCondition; set => Set(ref _branchCondition, value); }
    public BranchMode JoinMode { get => _joinMode; set => Set(ref _joinMode, value); }       // denne knude er en join (merge)

    // Forbindelser gemmes på barnet: ParentIds er kildeelementernes Id.
    public List<string> ParentIds { get; set; } = new();

    /// <summary>
    /// Ignores a link to itself or to an existing parent; otherwise it builds a new list with the
    /// id appended instead of changing the old list, then raises the ParentIds change.
    /// </summary>
    public void AddParent(string parentId)
    {
        if (parentId == Id || ParentIds.Contains(parentId))
            return;
        ParentIds = [.. ParentIds, parentId];
        OnPropertyChanged(nameof(ParentIds));
    }

    public void RemoveParent(string parentId)
    {
        if (!ParentIds.Contains(parentId))
            return;
        // Filtering removes every occurrence of the id and produces a new list.
        ParentIds = ParentIds.Where(id => id != parentId).ToList();
        OnPropertyChanged(nameof(ParentIds));
    }

    /// <summary>Erstat alle parenter. Første entry bliver primær parent.</summary>
    public void SetParents(params string[] parentIds)
    {
        // Distinct keeps the first occurrence of each id in order, so ["a","b","a"] becomes
        // ["a","b"] and "a" stays primary.
        ParentIds = parentIds.Distinct().ToList();
        OnPropertyChanged(nameof(ParentIds));
    }

    public void ClearParents() => SetParents(Array.Empty<string>());
    /// <summary>
    /// For steps, Bounds uses the number and length of these lines to size the action panel.
    /// </summary>
    public ObservableCollection<string> Items { get; set; } = new();

    private bool _isSelected;
    [JsonIgnore] public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    /// <summary>
    /// A line is placed at the top-left corner of the box around its endpoints; every other kind is
    /// placed at X,Y.
    /// </summary>
    [JsonIgnore] public double CanvasLeft => Kind == ElementKind.Line ? LineLeft : X;
    [JsonIgnore] public double CanvasTop => Kind == ElementKind.Line ? LineTop : Y;
    [JsonIgnore] public double LineLeft => Math.Min(X, EndX);
    [JsonIgnore] public double LineTop => Math.Min(Y, EndY);
    /// <summary>
    /// Endpoints are relative to that corner: X=100 and EndX=40 give LineLeft 40, LineX1 60 and
    /// LineX2 0.
    /// </summary>
    [JsonIgnore] public double LineX1 => X - LineLeft;
    [JsonIgnore] public double LineY1 => Y - LineTop;
    [JsonIgnore] public double LineX2 => EndX - LineLeft;
    [JsonIgnore] public double LineY2 => EndY - LineTop;

    /// <summary>
    /// Any coordinate can move every one of these derived values, so all of them are raised
    /// together; Width and Height call this too.
    /// </summary>
    private void NotifyGeometry()
    {
        OnPropertyChanged(nameof(CanvasLeft));
        OnPropertyChanged(nameof(CanvasTop));
        OnPropertyChanged(nameof(LineLeft));
        OnPropertyChanged(nameof(LineTop));
        OnPropertyChanged(nameof(LineX1));
        OnPropertyChanged(nameof(LineY1));
        OnPropertyChanged(nameof(LineX2));
        OnPropertyChanged(nameof(LineY2));
    }

    // Markeringerne opdateres kun på berørte elementer, og sættes kun når de
    // ændres – så en musebevægelse ikke får hele diagrammet til at re-renderes.
    private bool _isReferenced; // muse-fokus fremhævning
    [JsonIgnore] public bool IsReferenced { get => _isReferenced; set => Set(ref _isReferenced, value); }
    private bool _isDropTarget;
    [JsonIgnore] public bool IsDropTarget { get => _isDropTarget; set => Set(ref _isDropTarget, value); }
    private bool _isActive; // simulationen står på dette element
    [JsonIgnore] public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
    /// <summary>
    /// Anchors sit at the horizontal centre: X=100 and Width=80 give (140, Y) on top and (140,
    /// Y+Height) at the bottom.
    /// </summary>
    [JsonIgnore] public Point TopAnchor => new(X + Width / 2, Y);
    [JsonIgnore] public Point BottomAnchor => new(X + Width / 2, Y + Height);

    public (double Left, double Top, double Right, double Bottom) Bounds()
    {
        // A line's extent is just the box around its two endpoints.
        if (Kind == ElementKind.Line)
            return (Math.Min(X, EndX), Math.Min(Y, EndY), Math.Max(X, EndX), Math.Max(Y, EndY));
        double right = X + Width, bottom = Y + Height;
        // Handlinger sidder til højre for trinnet i et skilt felt – saml forlænges derfor.
        if (Kind == ElementKind.Step && Items.Count > 0)
        {
            // The width is estimated at 7.2 per character plus 24, with a floor of 140: a longest
            // line of 10 characters gives 96, so 140 is used.
            double actionWidth = Math.Max(StepActionMinWidth, Items.Max(line => line.Length) * 7.2 + 24);
            right += StepActionGap + actionWidth;
            // Each action row is 25 high, so three rows reach Y+77 when that is below the box
            // bottom.
            bottom = Math.Max(bottom, Y + Items.Count * StepActionRowHeight + 2);
        }

        // Loop-ruten ligger over trinnet – toppen forlænges derfor, så scroll og zoom-fit
        // ikke skærer den af.
        double top = Kind is ElementKind.Step or ElementKind.Jump ? Y - 34 : Y;
        // Steps and jumps start 34 above Y; the left edge stays at X.
        return (X, top, right, bottom);
    }
    /// <summary>
    /// Items and ParentIds are copied into new collections, so editing the clone leaves the
    /// original alone; the selection and highlight flags start false.
    /// </summary>
    public DiagramElement Clone() => new()
    {
        Kind = Kind, X = X, Y = Y, Width = Width, Height = Height, EndX = EndX, EndY = EndY,
        Text = Text, Condition = Condition, EntryAction = EntryAction, ExitAction = ExitAction, IsInitial = IsInitial,
        ReturnsToStart = ReturnsToStart, ReturnCondition = ReturnCondition,
        ResetsToStart = ResetsToStart, ResetCondition = ResetCondition,
        BranchMode = BranchMode, BranchCondition = BranchCondition, JoinMode = JoinMode,
        Items = new ObservableCollection<string>(Items), ParentIds = new List<string>(ParentIds)
    };

    /// <summary>
    /// Bounds uses these three values for the action panel; the gap and the minimum width are
    /// public.
    /// </summary>
    public const double StepActionGap = 26;
    private const double StepActionRowHeight = 25;
    public const double StepActionMinWidth = 140;
}
