/*
 * Renders every connecting line of the sequence chart as one layer over the steps, and also
 * answers hit queries from the geometry it recorded during its last render. OnRender rebuilds
 * everything from the Elements collection on each pass. It first indexes steps and jumps by
 * id and builds a parent-to-children map. It then draws a drop line and a transition mark for each
 * step and merges the drops into per-parent buses. After that come the double bars, jump arrows,
 * shared marks, the return path, the dashed pending link and finally the usage and highlight
 * rings. Label rectangles and return-path grips are cleared and refilled on every render, so
 * ConditionAt, NearestCondition and ReturnPartAt only reflect what was last drawn.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using SequenceByRalleLix.Models;
using System.Windows;
using System.Windows.Media;

namespace SequenceByRalleLix.Views;

/// <summary>
/// Tegner forbindelserne mellem diagrammets trin: samlingsskinner under
/// foreldrene, forløbsmærker med betingelser, dobbeltstreger ved samtidige
/// forgreninger, springpile og returforløbet tilbage til starttrinnet.
/// </summary>
public sealed class LinkLayer : FrameworkElement
{
  /// <summary>Euklidisk afstand mellem et punkt og et område (0 inden i).</summary>
  internal static double DistanceTo(Rect area, Point point)
  {
    double dx = Math.Max(0, Math.Max(area.Left - point.X, point.X - area.Right));
    double dy = Math.Max(0, Math.Max(area.Top - point.Y, point.Y - area.Bottom));
    return Math.Sqrt(dx * dx + dy * dy);
  }

  private const double BusDrop = 30;          // rammebroens længde ud under det, der står over
  private const double TransitionOffset = 18; // afstanden fra trinnets top til forløbsmærket
  /// <summary>
  /// Length of the short line drawn above a step that has no parent.
  /// </summary>
  private const double StubLength = 34;
  /// <summary>
  /// Gap between a step's content bottom and its return mark; it is also the inset that keeps the
  /// return grips short of the path's ends.
  /// </summary>
  private const double ReturnMarkOffset = 20;
  private const double FlowArrowHalf = 7;
  /// <summary>
  /// Half the width of the thick transition bar; it is also used as a minimum clearance, both under
  /// a parent when a bus has no room and at the return path's top and bottom.
  /// </summary>
  private const double TransitionBarHalf = 12;
  private const double DoubleBarGap = 5;      // afstanden mellem dobbeltstregens to linjer
  /// <summary>
  /// The observed collection; its elements and their Items collections are subscribed to in Attach
  /// and unsubscribed in Detach.
  /// </summary>
  private ObservableCollection<DiagramElement>? _elements;
  /// <summary>The elements subscribed to, so a cleared collection can let go of them.</summary>
  private readonly HashSet<DiagramElement> _tracked = new();

  /// <summary>Returforløbets bane, bund og top, som brugeren har trukket dem.</summary>
  public double? ReturnLane
  {
    get => _returnLane;
    set
    {
      // Skipping equal values avoids a redraw while a drag repeats the same position.
      if (_returnLane == value) return;
      _returnLane = value;
      InvalidateVisual();
    }
  }

  public double? ReturnBottom
  {
    get => _returnBottom;
    set
    {
      if (_returnBottom == value) return;
      _returnBottom = value;
      InvalidateVisual();
    }
  }

  public double? ReturnTop
  {
    get => _returnTop;
    set
    {
      if (_returnTop == value) return;
      _returnTop = value;
      InvalidateVisual();
    }
  }

  private double? _returnLane, _returnBottom, _returnTop;
  /// <summary>
  /// Hit rectangles for the return path's lane, bottom and top, rebuilt by DrawReturns on each
  /// render; they stay null when no step returns to start.
  /// </summary>
  private Rect? _returnLaneGrip, _returnBottomGrip, _returnTopGrip;

  /// <summary>Hvilken del af returforløbet der er under <paramref name="point"/>.</summary>
  public ReturnPart ReturnPartAt(Point point) => _returnBottomGrip?.Contains(point) == true
      ? ReturnPart.Bottom : _returnTopGrip?.Contains(point) == true
      ? ReturnPart.Top : _returnLaneGrip?.Contains(point) == true
      ? ReturnPart.Lane : ReturnPart.None;

  /// <summary>True når <paramref name="point"/> er på returforløbets lodrette bane.</summary>
  public bool IsOnReturnLane(Point point) => ReturnPartAt(point) == ReturnPart.Lane;

  /// <summary>
  /// Lane is the vertical leg, Bottom and Top are the horizontal legs; ReturnPartAt checks Bottom,
  /// then Top, then Lane, so the first match wins where grips overlap at the corners.
  /// </summary>
  public enum ReturnPart { None, Lane, Bottom, Top }

  private Typeface? _typeface;
  private string _conditionFont = "Segoe UI";
  /// <summary>
  /// This size also sets the vertical clearance the return path keeps above the start step and
  /// below the return labels.
  /// </summary>
  private double _conditionFontSize = 12;

  /// <summary>Skrift og størrelse for betingelsesteksterne.</summary>
  public void SetConditionFont(string family, double size)
  {
    // A blank family falls back to the same default as the field; the typeface is rebuilt at once,
    // because every label's FormattedText is created with it.
    _conditionFont = string.IsNullOrWhiteSpace(family) ? "Segoe UI" : family;
    _conditionFontSize = size;
    _typeface = new Typeface(new FontFamily(_conditionFont), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    InvalidateVisual();
  }

  public LinkLayer()
  {
    // Mouse input passes through this layer; the hit-query methods answer from stored rectangles
    // instead.
    IsHitTestVisible = false;
    // Pennene bygges igen i Loaded: først da kan ressourcerne findes,
    // før det får pennene standardfarverne.
    Loaded += (_, _) => BuildDrawingTools();
    BuildDrawingTools();
  }

  private Pen? _wirePen, _transitionPen, _previewPen, _dropPen;
  private Brush? _dropFill, _usageFill;
  private Brush? _wireBrush, _inkBrush, _hintBrush;

  private void BuildDrawingTools()
  {
    // Looks up a brush resource by key and falls back to a brush parsed from the given colour
    // string when it is missing or not a Brush.
    Brush Look(string key, string fallback) =>
        TryFindResource(key) as Brush ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback));

    var wireBrush = Look("WireBrush", "#2B3A67");
    _wireBrush = wireBrush;
    _inkBrush = Look("TextPrimaryBrush", "#1A2233");
    _hintBrush = Look("TextSecondaryBrush", "#68738A");
    _wirePen = new Pen(wireBrush, 1.4);
    _transitionPen = new Pen(wireBrush, 3.6) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
    _previewPen = new Pen(Look("AccentBrush", "#2B5CE6"), 2) { DashStyle = new DashStyle([4, 3], 0) };
    var accent = Look("AccentBrush", "#2B5CE6");
    _dropPen = new Pen(accent, 2.5);
    // The drop fill copies the accent colour at low opacity; an accent that is not a solid colour
    // gets a fixed translucent fill instead.
    _dropFill = accent is SolidColorBrush accentBrush
        ? new SolidColorBrush(accentBrush.Color) { Opacity = 0.14 }
        : new SolidColorBrush(Color.FromArgb(36, 43, 92, 230));
    _usageFill = new SolidColorBrush(Color.FromArgb(90, 245, 190, 60));
    // Frozen pens and brushes cannot be modified and render more cheaply; they are replaced
    // wholesale the next time this method runs.
    _wirePen.Freeze();
    _transitionPen.Freeze();
    _previewPen.Freeze();
    _dropPen.Freeze();
    _dropFill.Freeze();
    _usageFill.Freeze();
    _typeface = new Typeface(new FontFamily(_conditionFont), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
  }

  public ObservableCollection<DiagramElement>? Elements
  {
    get => _elements;
    set
    {
      // Detach comes before the new collection is attached, so the old collection and its elements
      // stop triggering redraws.
      if (ReferenceEquals(_elements, value)) return;
      Detach(_elements);
      _elements = value;
      Attach(_elements);
      InvalidateVisual();
    }
  }

  private (DiagramElement From, DiagramElement To)? _pendingLink;
  /// <summary>
  /// Highlight for a single label, drawn with the accent pen and fill after the usage rings.
  /// </summary>
  private ConditionHit? _highlight;

  /// <summary>Forbindelsen der er ved at blive trukket (vises stiplet).</summary>
  public (DiagramElement From, DiagramElement To)? PendingLink
  { get => _pendingLink; set { _pendingLink = value; InvalidateVisual(); } }

  /// <summary>Den betingelse, der fremhæves.</summary>
  public ConditionHit? HighlightedCondition
  {
    get => _highlight;
    set
    {
      if (_highlight == value) return;
      _highlight = value;
      InvalidateVisual();
    }
  }

  private void Attach(ObservableCollection<DiagramElement>? elements)
  {
    if (elements is null) return;
    elements.CollectionChanged += OnCollectionChanged;
    foreach (var element in elements) Track(element);
  }

  private void Detach(ObservableCollection<DiagramElement>? elements)
  {
    if (elements is null) return;
    elements.CollectionChanged -= OnCollectionChanged;
    foreach (var element in elements) Untrack(element);
  }

  private void Track(DiagramElement element)
  {
    _tracked.Add(element);
    element.PropertyChanged += OnElementChanged;
    element.Items.CollectionChanged += OnItemsChanged;
  }

  private void Untrack(DiagramElement element)
  {
    _tracked.Remove(element);
    element.PropertyChanged -= OnElementChanged;
    element.Items.CollectionChanged -= OnItemsChanged;
  }

  private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

  private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
  {
    // Elements added to the collection get subscribed and removed ones get unsubscribed, so
    // changes to any current step trigger a redraw. A cleared collection names no old items.
    if (e.Action == NotifyCollectionChangedAction.Reset) foreach (var element in _tracked.ToList()) Untrack(element);
    foreach (DiagramElement element in e.NewItems ?? Array.Empty<object>()) Track(element);
    foreach (DiagramElement element in e.OldItems ?? Array.Empty<object>()) Untrack(element);
    InvalidateVisual();
  }

  private void OnElementChanged(object? sender, PropertyChangedEventArgs e)
  {
    // Selection changes alone don't alter any line, so they cause no redraw.
    if (e.PropertyName != nameof(DiagramElement.IsSelected)) InvalidateVisual();
  }

  /// <summary>En betingelse og hvor den hører til (trin og plads).</summary>
  public readonly record struct ConditionHit(string StepId, ConditionSlot Slot);

  /// <summary>
  /// Label rectangles in drawing order, keyed by step id and slot; lookups take the first match.
  /// </summary>
  private readonly List<(string StepId, ConditionSlot Slot, Rect Area)> _conditionAreas = new();
  /// <summary>
  /// Areas to the right of action steps with items; labels that would overlap them are moved to the
  /// left.
  /// </summary>
  private readonly List<Rect> _actionBlocks = new();
  /// <summary>
  /// Labels to mark as in use; replaced only through ShowUsage.
  /// </summary>
  private readonly HashSet<ConditionHit> _usage = new();

  /// <summary>Områderne til højre for handlingstrinnene, som betingelsesteksterne skal undvige.</summary>
  private void CollectActionBlocks()
  {
    _actionBlocks.Clear();
    if (_elements is null) return;
    foreach (var element in _elements)
    {
      if (element.Kind != ElementKind.Step || element.Items.Count == 0) continue;
      // The block starts StepActionGap right of the step's box and extends to the right and bottom
      // edges of the step's Bounds, so it covers the item content drawn beside it.
      var left = element.X + element.Width + DiagramElement.StepActionGap;
      var (_, _, right, bottom) = element.Bounds();
      if (right - left <= 0) continue;
      _actionBlocks.Add(new Rect(left, element.Y, right - left, Math.Max(0, bottom - element.Y)));
    }
  }

  /// <summary>Betingelsen under <paramref name="point"/>, hvis nogen.</summary>
  public ConditionHit? ConditionAt(Point point) =>
      _conditionAreas.FirstOrDefault(area => area.Area.Contains(point)) is { StepId: { } stepId } found
          ? new ConditionHit(stepId, found.Slot)
          : null;

  /// <summary>De betingelser, der skal fremhæves som i brug — null eller en tom liste rydder.</summary>
  public void ShowUsage(IEnumerable<ConditionHit>? hits)
  {
    // The set comparison ignores order and duplicates, so passing the same hits again causes no
    // redraw.
    var next = hits is null ? new HashSet<ConditionHit>() : new HashSet<ConditionHit>(hits);
    if (next.SetEquals(_usage)) return;
    _usage.Clear();
    foreach (var hit in next) _usage.Add(hit);
    InvalidateVisual();
  }

  /// <summary>Området, betingelsen blev tegnet i ved sidste tegning.</summary>
  public Rect? AreaOf(ConditionHit hit) =>
      _conditionAreas.FirstOrDefault(area => area.StepId == hit.StepId && area.Slot == hit.Slot) is { StepId: not null } found
          ? found.Area : null;

  /// <summary>Afstanden fra <paramref name="point"/> til betingelsens område.</summary>
  public double? DistanceToCondition(ConditionHit hit, Point point) =>
      _conditionAreas.FirstOrDefault(area => area.StepId == hit.StepId && area.Slot == hit.Slot) is { StepId: not null } found
          ? DistanceTo(found.Area, point) : null;

  /// <summary>Den nærmeste betingelse inden for <paramref name="within"/>.</summary>
  public (ConditionHit Hit, double Distance)? NearestCondition(Point point, double within)
  {
    (ConditionHit Hit, double Distance)? nearest = null;
    // Strictly smaller distances replace the current best, so on a tie the label recorded first
    // wins; with nothing within range the result is null.
    foreach (var (stepId, slot, area) in _conditionAreas)
    {
      var distance = DistanceTo(area, point);
      if (distance > within) continue;
      if (nearest is null || nearest.Value.Distance > distance)
        nearest = (new ConditionHit(stepId, slot), distance);
    }
    return nearest;
  }

  /// <summary>
  /// Any statement that draws a label must run after CollectActionBlocks, and the grips are reset
  /// here so that a chart with no return leaves them null.
  /// </summary>
  protected override void OnRender(DrawingContext dc)
  {
    base.OnRender(dc);
    _conditionAreas.Clear();
    CollectActionBlocks();
    _returnLaneGrip = null;
    _returnBottomGrip = null;
    _returnTopGrip = null;
    if (_elements is null) return;

    // Only steps and jumps take part in linking; with a repeated id the later element
    // replaces the earlier.
    var byId = new Dictionary<string, DiagramElement>();
    foreach (DiagramElement element in _elements)
      if (element.Kind is ElementKind.Step or ElementKind.Jump)
        byId[element.Id] = element;

    var children = new Dictionary<string, List<DiagramElement>>();
    // Builds the children list of each parent lazily, ignoring unknown parent ids and
    // self-references.
    foreach (DiagramElement child in byId.Values)
      foreach (string parentId in child.ParentIds)
        if (byId.ContainsKey(parentId) && parentId != child.Id)
          (children.TryGetValue(parentId, out var list) ? list : children[parentId] = []).Add(child);

    var buses = new Dictionary<(string ParentId, double Y), Bus>();
    foreach (DiagramElement step in byId.Values)
    {
      // Unknown ids and the step itself are dropped, so a step whose parents are all invalid is
      // drawn as if it had none.
      var parents = step.ParentIds
          .Select(id => byId.GetValueOrDefault(id))
          .Where(parent => parent is not null && !ReferenceEquals(parent, step)).Cast<DiagramElement>().ToList();

      if (parents.Count == 0)            // trin uden forbindelse: en stump, medmindre det er starttrinnet
      {
        if (!step.IsInitial)
          DrawStub(dc, step);
        continue;
      }

      // Tracks the lowest bus over this step, so the transition mark is placed no higher than any
      // incoming bus.
      var bar = double.MinValue;
      foreach (DiagramElement parent in parents)
      {
        var busY = BusYFor(parent, step);
        bar = Math.Max(bar, busY);
        dc.DrawLine(_wirePen!, new Point(step.TopAnchor.X, busY), step.TopAnchor);
        // Children whose bus lands at the same height, rounded to one decimal, share one bus,
        // which Reach widens to cover each child's x.
        var key = (parent.Id, Math.Round(busY, 1));
        if (!buses.TryGetValue(key, out var bus))
          buses[key] = bus = new Bus
          {
            Stem = parent.BottomAnchor.X,
            FromY = parent.BottomAnchor.Y,
            Y = busY,
            Left = parent.BottomAnchor.X,
            Right = parent.BottomAnchor.X,
          };
        bus.Reach(step.TopAnchor.X);
      }

      // Ved samtidig forgrening fra en enkelt forelder står forløbsmærket fælles over dobbeltstregen.
      if (!(parents.Count == 1 && BranchRules.RunsTogether(parents[0], children.GetValueOrDefault(parents[0].Id) ?? [])))
        DrawTransition(dc, step.TopAnchor.X, Math.Max(bar, step.TopAnchor.Y - TransitionOffset), step);

      // A simultaneous join from several parents gets a double bar spanning all parents' bottom
      // anchors and the step, 30 below the lowest parent content.
      if (parents.Count > 1 && step.JoinMode == BranchMode.Simultaneous)
        DrawSecondBar(dc,
                      parents.Min(parent => parent.BottomAnchor.X),
                      parents.Max(parent => parent.BottomAnchor.X),
                      step.TopAnchor.X,
                      parents.Max(parent => ContentBottom(parent)) + BusDrop);
    }

    // Buses are drawn after all drops so each bus already has its full width.
    DrawBuses(dc, buses.Values);
    foreach (DiagramElement jump in _elements.Where(element => element.Kind == ElementKind.Jump))
      DrawJumpArrow(dc, jump.TopAnchor);
    // A simultaneous branch gets its double bar 30 below the parent's content and its shared mark
    // halfway down, at 15.
    foreach (DiagramElement parent in byId.Values)
    {
      var kids = children.GetValueOrDefault(parent.Id);
      if (kids is not null && BranchRules.RunsTogether(parent, kids))
      {
        var stem = parent.BottomAnchor;
        var bottom = ContentBottom(parent);
        DrawSecondBar(dc,
                      kids.Min(child => child.TopAnchor.X),
                      kids.Max(child => child.TopAnchor.X),
                      stem.X, bottom + BusDrop);
        DrawSharedTransition(dc, stem.X, bottom + 15, parent);
      }
    }
    DrawReturns(dc, byId);
    // The pending link is always routed 30 units below the source, whatever the target's height.
    if (PendingLink is var (from, to))
    {
      var start = from.BottomAnchor;
      var end = to.TopAnchor;
      dc.DrawLine(_previewPen!, start, new Point(start.X, start.Y + BusDrop));
      dc.DrawLine(_previewPen!, new Point(start.X, start.Y + BusDrop), new Point(end.X, start.Y + BusDrop));
      dc.DrawLine(_previewPen!, new Point(end.X, start.Y + BusDrop), end);
    }
    // Usage rings are translucent fills drawn over labels already recorded this render, inflated 3
    // sideways and 2 vertically.
    if (_usage.Count > 0)
      foreach (var (stepId, slot, area) in _conditionAreas)
        if (_usage.Contains(new ConditionHit(stepId, slot)))
        {
          var ring = area;
          ring.Inflate(3, 2);
          dc.DrawRoundedRectangle(_usageFill, null, ring, 4, 4);
        }

    // Only the first area with the highlighted key is ringed.
    if (HighlightedCondition is { } light)
      foreach (var (stepId, slot, area) in _conditionAreas)
        if (stepId == light.StepId && slot == light.Slot)
        {
          var ring = area;
          ring.Inflate(3, 2);
          dc.DrawRoundedRectangle(_dropFill, _dropPen, ring, 4, 4);
          break;
        }
  }

  /// <summary>Trinnene der fører tilbage til start (Diagram.ReturnsToStart): fra hvert
  /// trin en lodret streg ned til returforløbets bund, derfra til banen til venstre,
  /// op over starttrinnet og ned til dets top.</summary>
  private void DrawReturns(DrawingContext dc, Dictionary<string, DiagramElement> steps)
  {
    // Nothing is drawn and the grips stay null unless some step returns to start.
    var returning = steps.Values.Where(step => step.ReturnsToStart).ToList();
    if (returning.Count == 0) return;
    // Falls back to the topmost step when none is marked initial; this list is never empty here
    // because it contains the returning steps.
    var start = steps.Values.FirstOrDefault(step => step.IsInitial) ?? steps.Values.OrderBy(step => step.Y).First();

    // Example: with a leftmost bound of 50 the default lane sits at 2; a stored
    // lane of 30 stays, but a stored 40 is capped to 34, never closer than 16 to the chart.
    var laneX = steps.Values.Min(step => step.Bounds().Left) - 48;     // banen uden for forløbet
    if (ReturnLane is { } stored) laneX = Math.Min(stored, steps.Values.Min(step => step.Bounds().Left) - 16);
    var topY = start.TopAnchor.Y - 48;                                  // over toppen
    // If the start step has a parent, its own transition mark and label sit above it, so the top
    // leg must clear them: with a top at 200 and size 12 that is 160, otherwise 188.
    var topArm = start.ParentIds.Any(steps.ContainsKey)
                 ? start.TopAnchor.Y - TransitionOffset - _conditionFontSize - 10
                 : start.TopAnchor.Y - TransitionBarHalf;
    // A stored top can only move the leg up to the limit set by topArm; without one, the leg stays
    // 48 above the start.
    if (ReturnTop is { } storedTop) topY = Math.Min(storedTop, topArm);
    var lowest = steps.Values.Max(step => step.Bounds().Bottom);
    var markBottom = returning.Where(step => step != start)
                        .Select(step => ContentBottom(step) + ReturnMarkOffset + _conditionFontSize + 10)
                        .DefaultIfEmpty(double.NegativeInfinity).Max();
    // Example: the lowest step bottom is 400 and a return label bottom is 380+20+12+10 = 422,
    // giving max(440, 422) = 440; a stored 420 becomes max(420, max(412, 422)) = 422.
    var bottomY = Math.Max(lowest + 40, markBottom);
    if (ReturnBottom is { } storedBottom)
      bottomY = Math.Max(storedBottom, Math.Max(lowest + TransitionBarHalf, markBottom));
    // The bottom grip extends to the rightmost bottom anchor among all returning steps, including
    // the start if it returns.
    var rightmostX = returning.Max(step => step.BottomAnchor.X);
    // Gribeområderne for returforløbets tre dele.
    _returnLaneGrip = new Rect(laneX - 7, topY + 10, 14, bottomY - topY - ReturnMarkOffset);
    _returnBottomGrip = new Rect(laneX + 10, bottomY - 7, Math.Max(0, rightmostX - laneX - ReturnMarkOffset), 14);
    _returnTopGrip = new Rect(laneX + 10, topY - 7, Math.Max(0, start.TopAnchor.X - laneX - ReturnMarkOffset), 14);

    foreach (var step in returning)
    {
      // The start step returning to itself draws no drop or mark of its own, only the common path.
      if (step == start) continue;
      var anchor = step.BottomAnchor;
      dc.DrawLine(_wirePen!, anchor, new Point(anchor.X, bottomY));
      DrawTransitionMark(dc, anchor.X, ContentBottom(step) + ReturnMarkOffset, step.ReturnCondition, step.Id, isReturn: true);
    }
    // The bottom leg starts at the rightmost returning drop, or at the start's x when only the
    // start returns.
    var arrival = returning.Where(step => step != start).Select(step => step.BottomAnchor.X).DefaultIfEmpty(start.TopAnchor.X).Max();
    dc.DrawLine(_wirePen!, new Point(arrival, bottomY), new Point(laneX, bottomY));
    dc.DrawLine(_wirePen!, new Point(laneX, bottomY), new Point(laneX, topY));
    dc.DrawLine(_wirePen!, new Point(laneX, topY), new Point(start.TopAnchor.X, topY));
    dc.DrawLine(_wirePen!, new Point(start.TopAnchor.X, topY), start.TopAnchor);
    DrawFlowArrow(dc, laneX, (bottomY + topY) / 2);
  }

  /// <summary>Opadpegende pil på returbanen.</summary>
  private void DrawFlowArrow(DrawingContext dc, double x, double y)
  {
    var arrow = new StreamGeometry();
    using (var ctx = arrow.Open())
    {
      // Triangle pointing up: the tip is 11.2 above y, the base 6.3 below, 14 wide.
      ctx.BeginFigure(new Point(x, y - FlowArrowHalf * 1.6), isFilled: true, isClosed: true);
      ctx.LineTo(new Point(x - FlowArrowHalf, y + FlowArrowHalf * 0.9), true, false);
      ctx.LineTo(new Point(x + FlowArrowHalf, y + FlowArrowHalf * 0.9), true, false);
    }
    arrow.Freeze();
    dc.DrawGeometry(_wireBrush, null, arrow);
  }

  /// <summary>Forløbsmærkets tykke vandrette streg.</summary>
  private void DrawTransitionBar(DrawingContext dc, double x, double y)
      => dc.DrawLine(_transitionPen!, new Point(x - TransitionBarHalf, y), new Point(x + TransitionBarHalf, y));

  /// <summary>Pil ned ind i et springtrin.</summary>
  private void DrawJumpArrow(DrawingContext dc, Point top)
  {
    // Shaft of 11 units; the two 5-unit head strokes meet 1.5 below its end.
    var tip = top.Y + 11 + 1.5;
    dc.DrawLine(_wirePen!, top, new Point(top.X, top.Y + 11));
    dc.DrawLine(_wirePen!, new Point(top.X - 5, tip - 6), new Point(top.X, tip));
    dc.DrawLine(_wirePen!, new Point(top.X + 5, tip - 6), new Point(top.X, tip));
  }

  /// <summary>Kort streg med forløbsmærke over et trin uden forelder.</summary>
  private void DrawStub(DrawingContext dc, DiagramElement step)
  {
    var top = step.TopAnchor;
    dc.DrawLine(_wirePen!, new Point(top.X, top.Y - StubLength), top);
    DrawTransition(dc, top.X, top.Y - TransitionOffset, step);
  }

  /// <summary>
  /// The lower of the bottom anchor and the bottom of the step's Bounds, so buses and marks
  /// clear any content hanging below the anchor.
  /// </summary>
  private static double ContentBottom(DiagramElement step)
      => Math.Max(step.BottomAnchor.Y, step.Bounds().Bottom);

  private static double BusYFor(DiagramElement parent, DiagramElement child)
  {
    // Example: a parent content bottom of 100 gives 130; a child top at 120 leaves no room (130 >
    // 114), so the bus becomes min(bottom anchor 100 + 12, 114) = 112.
    var busY = ContentBottom(parent) + BusDrop;
    if (busY > child.TopAnchor.Y - 6)                            // ingen plads: lige under forelderen, over barnet
      busY = Math.Min(parent.BottomAnchor.Y + TransitionBarHalf, child.TopAnchor.Y - 6);
    return busY;
  }

  /// <summary>Samlingsskinnerne: stammen ned fra forelderen og den vandrette skinne.</summary>
  private void DrawBuses(DrawingContext dc, IEnumerable<Bus> buses)
  {
    foreach (Bus bus in buses)
    {
      dc.DrawLine(_wirePen!, new Point(bus.Stem, bus.FromY), new Point(bus.Stem, bus.Y));
      // A bus whose only child sits straight below the parent has no horizontal part to draw.
      if (bus.Right - bus.Left > 0.5)
        dc.DrawLine(_wirePen!, new Point(bus.Left, bus.Y), new Point(bus.Right, bus.Y));
    }
  }

  /// <summary>Dobbeltstregen ved samtidig forgrening eller samling.</summary>
  private void DrawSecondBar(DrawingContext dc, double left, double right, double stem, double y)
  {
    // Spans the branches and the stem with 10 to spare on each side: left 40, right 100 and stem
    // 70 give lines from 30 to 110, at y and y + 5.
    var barLeft = Math.Min(Math.Min(left, right), stem) - 10;
    var barRight = Math.Max(Math.Max(left, right), stem) + 10;
    dc.DrawLine(_wirePen!, new Point(barLeft, y), new Point(barRight, y));
    dc.DrawLine(_wirePen!, new Point(barLeft, y + DoubleBarGap), new Point(barRight, y + DoubleBarGap));
  }

  /// <summary>Fælles forløbsmærke over en samtidig forgrening.</summary>
  private void DrawSharedTransition(DrawingContext dc, double x, double y, DiagramElement parent)
  {
    DrawTransitionBar(dc, x, y);
    var empty = string.IsNullOrWhiteSpace(parent.BranchCondition);
    var text = new FormattedText(empty ? "(fælles betingelse)" : parent.BranchCondition, CultureInfo.CurrentCulture,
                                 FlowDirection.LeftToRight, _typeface, _conditionFontSize, empty ? _hintBrush : _inkBrush,
                                 VisualTreeHelper.GetDpi(this).PixelsPerDip);
    // The label starts 17 right of the bar and is vertically centred on it; unlike
    // DrawTransitionMark, this label is never moved away from action blocks.
    var origin = new Point(x + 17, y - text.Height / 2);
    dc.DrawText(text, origin);
    _conditionAreas.Add((parent.Id, ConditionSlot.Branch, new Rect(origin.X - 6, origin.Y - 4, text.Width + 12, text.Height + 8)));
  }

  private void DrawTransition(DrawingContext dc, double x, double y, DiagramElement step)
      => DrawTransitionMark(dc, x, y, step.Condition, step.Id, isReturn: false);

  /// <summary>Forløbsmærke med betingelse; teksten flyttes til venstre, hvis den
  /// ellers ville ramme et handlingstrins felt.</summary>
  private void DrawTransitionMark(DrawingContext dc, double x, double y, string? condition, string stepId, bool isReturn = true)
  {
    DrawTransitionBar(dc, x, y);
    var empty = string.IsNullOrWhiteSpace(condition);
    var text = new FormattedText(empty ? "(betingelse)" : condition, CultureInfo.CurrentCulture,
                                 FlowDirection.LeftToRight, _typeface, _conditionFontSize, empty ? _hintBrush : _inkBrush,
                                 VisualTreeHelper.GetDpi(this).PixelsPerDip);
    // Example: for a 60-wide text at x 100 the label starts at 117; if its padded area hits an
    // action block, it starts at 100 - 17 - 60 = 23 instead. The moved label is not checked again.
    var origin = new Point(x + 17, y - text.Height / 2);
    var area = new Rect(origin.X - 6, origin.Y - 4, text.Width + 12, text.Height + 8);
    if (_actionBlocks.Any(block => block.IntersectsWith(area)))
    {
      origin = new Point(x - 17 - text.Width, origin.Y);
      area = new Rect(origin.X - 6, origin.Y - 4, text.Width + 12, text.Height + 8);
    }
    dc.DrawText(text, origin);
    // The hit area keeps 6 units of padding on each side and 4 above and below, and it is recorded
    // under the Return or Incoming slot.
    _conditionAreas.Add((stepId, isReturn ? ConditionSlot.Return : ConditionSlot.Incoming, area));
  }

  /// <summary>
  /// Mutable accumulator for one parent's bus: Stem is the parent's bottom anchor x, FromY its y, Y
  /// the bus height, and Left and Right start at the stem and only widen.
  /// </summary>
  private sealed class Bus
  {
    public double Stem;
    public double FromY;
    public double Y;
    public double Left;
    public double Right;

    public void Reach(double x)
    {
      Left = Math.Min(Left, x);
      Right = Math.Max(Right, x);
    }
  }
}
