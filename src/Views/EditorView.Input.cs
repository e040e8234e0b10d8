using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;

namespace SequenceByRalleLix.Views;

public partial class EditorView: UserControl
{
  /// <summary>
  /// The footprint the canvas renders for each tool at 100 % zoom, plus the hint shown while
  /// waiting for the click.  A footprint of zero width means no fixed shape — a line is
  /// drawn by dragging, so it gets no ghost.
  /// </summary>
  static (double Width, double Height, string Hint) ToolFootprint(EditorTool tool) => tool switch
  {
    EditorTool.Step        => (DefaultStepWidth, 60, "Klik for at placere et trin"),
    EditorTool.ActionBlock => (160, 40, "Klik for at placere en aktionsblok"),
    EditorTool.Transition  => (22, ConditionSlack, "Klik for at placere en transition"),
    EditorTool.Jump        => (120, 40, "Klik for at placere et spring"),
    EditorTool.Label       => (140, GridSize, "Klik for at placere tekst"),
    EditorTool.Line        => (0, 0, "Træk for at tegne en linje"),
    _                      => (0, 0, "")
  };

  /// <summary>
  /// Where an element created from the palette by clicking at <paramref name="cursor"/> lands.
  /// It is the shape's centre that stays put, which the ghost makes plain: the outline sits
  /// around the cursor with the pointer on the exact spot the shape will arrive.
  /// </summary>
  Point ToolPlacement(EditorTool tool, Point cursor)
  {
    var footprint = ToolFootprint(tool);
    var topLeft = Snap(new Point(cursor.X - footprint.Width / 2, cursor.Y - footprint.Height / 2));

    return new Point(Math.Max(0, topLeft.X), Math.Max(0, topLeft.Y));
  }

  /// <summary>
  /// The grab hand cursor, loaded once from the application's resources as a pack URI.
  /// A plain cross stands in when it cannot be loaded.
  /// </summary>
  static Cursor GrabCursor
  {
    get
    {
      if (_grabCursor is not null)
        return _grabCursor;

      try
      {
        var info = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/grab.cur"));

        if (info is not null)
          using (info.Stream)
            return _grabCursor = new Cursor(info.Stream);
      }
      catch
      {
        // A cursor that failed to load must not take the whole designer down with it.
      }

      return _grabCursor = Cursors.Cross;
    }
  }

  /// <summary>
  /// Picks the cursor that matches what a primary click on the designer surface would do: the scroll
  /// cursor while panning, the resize cursor over a detour line, the grab hand while a tool is armed,
  /// and the arrow otherwise.
  /// </summary>
  void UpdateCursor()
  {
    DiagramCanvas.Cursor = _drag switch
    {
      DragMode.Pan                            => Cursors.ScrollAll,
      DragMode.ReturnLane                     => _returnPart == LinkLayer.ReturnPart.Lane ? Cursors.SizeWE : Cursors.SizeNS,
      _ when _tool != EditorTool.Select       => GrabCursor,
      _                                       => Cursors.Arrow
    };
  }

  ///<summary>The hover image of the tool that is about to place something on the canvas.</summary>
  void BuildToolGhost()
  {
    var footprint = ToolFootprint(_tool);

    GhostShape.Width   = footprint.Width;
    GhostShape.Height  = footprint.Height;
    GhostShape.Visibility = footprint.Width > 0 ? Visibility.Visible : Visibility.Collapsed;
    GhostLabel.Text    = footprint.Hint;

    UpdateCursor();

    if (_tool == EditorTool.Select)
      GhostRoot.Visibility = Visibility.Collapsed;
  }

  /// <summary>
  /// Moves the tool ghost under the cursor.  Hidden whenever there is nothing to show — the
  /// cursor has left the canvas, the selection tool is active, or a drag is already in
  /// progress.  Keeping it hidden then avoids stacking two indicators.
  /// </summary>
  void UpdateToolGhost(Point? position)
  {
    if (_tool == EditorTool.Select || position is not { } cursor || _drag != DragMode.None)
    {
      GhostRoot.Visibility = Visibility.Collapsed;
      return;
    }

    var topLeft = ToolPlacement(_tool, cursor);

    Canvas.SetLeft(GhostRoot, topLeft.X);
    Canvas.SetTop(GhostRoot, topLeft.Y);
    GhostRoot.Visibility = Visibility.Visible;
  }

  /// <summary>
  /// Leaves the tool palette back where it starts up.  Pressing an already-checked tool again —
  /// or Esc — must return to the selection cursor rather than arming the palette.
  /// </summary>
  void SelectTool()
  {
    ToolSelect.IsChecked = true;
    _tool  = EditorTool.Select;
  }

  void PressTool(RadioButton tool)
  {
    if (tool.IsChecked == true)
      SelectTool();
    else
      tool.IsChecked = true;
  }

  void OnKeyDown(object sender, KeyEventArgs e)
  {
    // Typing into the text/number boxes must never trigger shortcuts — and Esc or Delete
    // over a text field must not reset tools or remove the element being renamed.
    if (Keyboard.FocusedElement is TextBox or ComboBox) return;
    if (Simulating) return;

    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
    {
      switch (e.Key)
      {
        case Key.S:
          Save();
          e.Handled = true;
          break;
        case Key.D:
          DuplicateSelection();
          e.Handled = true;
          break;
        case Key.A:
          SetSelection(_diagram.Elements);
          e.Handled = true;
          break;
        case Key.Z:
          if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) Redo(); else Undo();
          e.Handled = true;
          break;
        case Key.Y:
          Redo();
          e.Handled = true;
          break;
        case Key.T:
          InsertStep();
          e.Handled = true;
          break;
        case Key.P:
          AddParallelBranch();
          e.Handled = true;
          break;
      }

      return;
    }

    switch (e.Key)
    {
      case Key.Back:
      case Key.Delete:
        DeleteSelection();
        e.Handled = true;
        break;

      case Key.Escape:
        SelectTool();
        ClearSelection();
        e.Handled = true;
        break;

      case Key.F1:
        ShowHelp(null);
        e.Handled = true;
        break;

      case Key.D1:
        PressTool(StepTool);
        e.Handled = true;
        break;

      case Key.D2:
        PressTool(EntryTool);
        e.Handled = true;
        break;

      case Key.D3:
        PressTool(ExitTool);
        e.Handled = true;
        break;

      case Key.D4:
        PressTool(ActionTool);
        e.Handled = true;
        break;

      case Key.D5:
        PressTool(JumpTool);
        e.Handled = true;
        break;

      case Key.D6:
        OnAlternativeBranchClick(AlternativeTool, e);
        e.Handled = true;
        break;

      case Key.D7:
        OnSimultaneousBranchClick(SimultaneousTool, e);
        e.Handled = true;
        break;

      case Key.Left:
      case Key.Right:
      case Key.Up:
      case Key.Down:
        Nudge(e.Key);
        e.Handled = true;
        break;
    }
  }

  /// <summary>
  /// Inserts a new step between the selected steps and whatever they were wired to.  Selecting
  /// one step is the ordinary case — it becomes the new step's single parent, and every
  /// transition that used to leave it now leaves the new step instead.  Selecting several
  /// steps at once is the other way round, because it is what parallel branching looks like:
  /// each transition leaving the selection keeps its own causes and gets a second one, into
  /// the new step that collects them again.
  /// </summary>
  void InsertStep()
  {
    var parents = _selection.Where(element => element.Kind == ElementKind.Step).ToList();

    Point position;

    if (parents.Count > 0)
    {
      // With several parents, "below the lowest one" would push the step away from the banks
      // it belongs to — and away from the transitions that come back into it.  Sitting over
      // their average keeps those transitions short and readable.
      var lowest   = parents.Max(step => step.Bounds().Bottom);
      var centreX  = parents.Average(step => step.X + step.Width / 2);
      position     = new Point(centreX - DefaultStepWidth / 2, lowest + InsertedStepGap);
    }
    else
    {
      var zoom = ZoomSlider.Value;

      position = new Point((CanvasScroller.HorizontalOffset + CanvasScroller.ViewportWidth / 2) / zoom - DefaultStepWidth / 2,
                           (CanvasScroller.VerticalOffset   + CanvasScroller.ViewportHeight / 2) / zoom - 30);
    }

    var step = CreateElement(EditorTool.Step, Snap(position));

    _diagram.Elements.Add(step);

    if (parents.Count > 0)
      step.SetParents(parents.Select(parent => parent.Id).ToArray());

    AutoArrangeIfEnabled();
    SetSelection(new DiagramElement[] { step });
    EnsureVisible(step);

    StatusText.Text = parents.Count switch
    {
      0 => "Trin " + step.Text + " indsat.",
      1 => $"Trin {step.Text} indsat efter trin {parents[0].Text}.",
      _ => $"Trin {step.Text} samler {parents.Count} grene: trin {string.Join(", ", parents.Select(p => p.Text))}."
    };
  }

  /// <summary>
  /// Leaves a comfortable margin of diagram around the element, so it is never clipped by the window.
  /// </summary>
  void EnsureVisible(DiagramElement element)
  {
    Dispatcher.BeginInvoke(new Action(() =>
    {
      var zoom = ZoomSlider.Value;
      var (left, top, right, bottom) = element.Bounds();
      const double margin = 40;

      var viewLeft = CanvasScroller.HorizontalOffset / zoom;
      var viewTop = CanvasScroller.VerticalOffset / zoom;
      var viewRight = viewLeft + CanvasScroller.ViewportWidth / zoom;
      var viewBottom = viewTop + CanvasScroller.ViewportHeight / zoom;

      if (left - margin < viewLeft)
        CanvasScroller.ScrollToHorizontalOffset((left - margin) * zoom);
      else if (right + margin > viewRight)
        CanvasScroller.ScrollToHorizontalOffset((right + margin) * zoom - CanvasScroller.ViewportWidth);

      if (top - margin < viewTop)
        CanvasScroller.ScrollToVerticalOffset((top - margin) * zoom);
      else if (bottom + margin > viewBottom)
        CanvasScroller.ScrollToVerticalOffset((bottom + margin) * zoom - CanvasScroller.ViewportHeight);
    }), DispatcherPriority.Loaded);
  }

  /// <summary>
  /// Shows a message in the status bar and, for a moment, in a banner on the canvas that
  /// then fades out again.
  /// </summary>
  void Notice(string message)
  {
    StatusText.Text       = message;
    NoticeText.Text       = message;
    NoticeBanner.Visibility = Visibility.Visible;

    NoticeBanner.BeginAnimation(OpacityProperty, new DoubleAnimation { To = 1, Duration = TimeSpan.FromMilliseconds(120) });

    _noticeTimer?.Stop();

    _noticeTimer = new DispatcherTimer { Interval = NoticeTime };

    _noticeTimer.Tick += (_, _) =>
      {
        _noticeTimer?.Stop();

        var fade = new DoubleAnimation { To = 0, Duration = TimeSpan.FromMilliseconds(400) };

        fade.Completed += (_, _) => NoticeBanner.Visibility = Visibility.Collapsed;

        NoticeBanner.BeginAnimation(UIElement.OpacityProperty, fade);
      };

    _noticeTimer.Start();
  }

  /// <summary>
  /// The palette buttons carry their tool as a <see cref="FrameworkElement.Tag"/>, so they are
  /// looked up by tag rather than named twice.  A tool with no matching button gets a notice,
  /// so it is never silently armed.
  /// </summary>
  void SetTool(EditorTool tool)
  {
    _tool = tool;

    var matched = false;

    foreach (var button in EnumerateVisual<RadioButton>(this))
    {
      if (button.Tag is not string name) continue;

      var active = string.Equals(name, tool.ToString(), StringComparison.Ordinal);

      button.IsChecked = active;
      matched         |= active;
    }

    BuildToolGhost();

    if (!matched && tool != EditorTool.Select)
      Notice(ToolName(tool) + " valgt. Klik på tegnefladen — Esc fortryder.");
  }

  /// <summary>
  /// The tool's name as the palette shows it — used by the notice that a tool is armed.
  /// </summary>
  static string ToolName(EditorTool tool) => tool switch
  {
    EditorTool.Transition  => "Transition",
    EditorTool.Line        => "Linje",
    EditorTool.Label       => "Tekst",
    EditorTool.Step        => "Trin",
    EditorTool.ActionBlock => "Aktion",
    EditorTool.Jump        => "Spring",
    _                      => tool.ToString()
  };

  #region Visual tree helpers

  static IEnumerable<T> EnumerateVisual<T>(DependencyObject root) where T : DependencyObject
  {
    var count = VisualTreeHelper.GetChildrenCount(root);

    for (var i = 0; i < count; i++)
    {
      var child = VisualTreeHelper.GetChild(root, i);

      if (child is T match) yield return match;

      foreach (var descendant in EnumerateVisual<T>(child))
        yield return descendant;
    }
  }

  #endregion

  #region Keyboard editing

  /// <summary>Moves the selection one pixel, or one grid cell with Shift held.</summary>
  void Nudge(Key key)
  {
    var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? GridSize : 1;

    var dx = key == Key.Right ? step : key == Key.Left ? -step : 0;
    var dy = key == Key.Down  ? step : key == Key.Up   ? -step : 0;

    foreach (var element in _selection)
    {
      element.X += dx;
      element.Y += dy;

      if (element.Kind == ElementKind.Line)
      {
        element.EndX += dx;
        element.EndY += dy;
      }
    }

    SyncPropertyPanel();
  }

  #endregion

  #region Selection

  void ClearSelection()
  {
    foreach (var element in _selection) element.IsSelected = false;

    _selection.Clear();
    SyncPropertyPanel();
    UpdateStatus();
  }

  void SetSelection(DiagramElement element) => SetSelection(new[] { element });

  void SetSelection(IEnumerable<DiagramElement> elements)
  {
    foreach (var element in _selection) element.IsSelected = false;

    _selection.Clear();

    foreach (var element in elements)
    {
      element.IsSelected = true;
      _selection.Add(element);
    }

    SyncPropertyPanel();
    UpdateStatus();
  }

  void ToggleSelection(DiagramElement element)
  {
    if (_selection.Remove(element))
      element.IsSelected = false;
    else
    {
      element.IsSelected = true;
      _selection.Add(element);
    }

    SyncPropertyPanel();
    UpdateStatus();
  }

  #endregion

  #region Mouse editing

  double Snap(double value) => SnapToGrid.IsChecked == true ? Math.Round(value / GridSize) * GridSize : Math.Round(value);

  Point Snap(Point point) => new(Snap(point.X), Snap(point.Y));

  void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
  {
    // Presses on in-place editor controls belong to the controls — a Thumb handles its own
    // dragging, and a button inside the designer surface keeps its click to itself.
    if (FindAncestor<System.Windows.Controls.Primitives.Thumb>(e.OriginalSource as DependencyObject) is not null)
      return;

    if (FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource as DependencyObject) is not null)
      return;

    if (Simulating && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
    {
      e.Handled = true;
      return;
    }

    Focus();

    var position = e.GetPosition(DiagramCanvas);

    ClearCrossReference();

    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
    {
      _drag      = DragMode.Pan;
      _panStart  = e.GetPosition(CanvasScroller);
      _panOrigin = new Point(CanvasScroller.HorizontalOffset, CanvasScroller.VerticalOffset);

      GhostRoot.Visibility = Visibility.Collapsed;
      UpdateCursor();
      DiagramCanvas.CaptureMouse();
      e.Handled = true;
      return;
    }

    if (_tool != EditorTool.Select)
    {
      if (_tool == EditorTool.Line)
      {
        _drag       = DragMode.DrawLine;
        _dragStart  = Snap(position);

        LinePreview.X1 = LinePreview.X2 = _dragStart.X;
        LinePreview.Y1 = LinePreview.Y2 = _dragStart.Y;
        LinePreview.Visibility = Visibility.Visible;
        DiagramCanvas.CaptureMouse();
      }
      else
      {
        var created = CreateElement(_tool, ToolPlacement(_tool, position));

        _diagram.Elements.Add(created);

        if (created.Kind == ElementKind.Step)
          AutoArrangeIfEnabled();

        SetSelection(new DiagramElement[] { created });
        SelectTool();

        if (created.Kind is ElementKind.Transition or ElementKind.Label)
          ElementTextBox.Focus();
      }

      e.Handled = true;
      return;
    }

    if (BeginEditCondition(position))
    {
      e.Handled = true;
      return;
    }

    var returnPart = Links.ReturnPartAt(position);

    if (returnPart != LinkLayer.ReturnPart.None)
    {
      _drag        = DragMode.ReturnLane;
      _returnPart  = returnPart;

      DiagramCanvas.CaptureMouse();
      e.Handled = true;
      return;
    }

    var hit = ElementFromSource(e.OriginalSource as DependencyObject);

    if (hit is not null)
    {
      if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        ToggleSelection(hit);
      else if (!hit.IsSelected)
        SetSelection(new DiagramElement[] { hit });

      if (hit.IsSelected)
      {
        _drag = DragMode.MoveElements;
        _dragStart = position;
        _dragOrigins = _selection.ToDictionary(el => el, el => (el.X, el.Y, el.EndX, el.EndY));
        DiagramCanvas.CaptureMouse();
      }
    }
    else
    {
      if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) ClearSelection();

      _drag      = DragMode.Marquee;
      _dragStart = position;

      Canvas.SetLeft(Marquee, position.X);
      Canvas.SetTop(Marquee, position.Y);
      Marquee.Width  = Marquee.Height = 0;
      Marquee.Visibility = Visibility.Visible;
      DiagramCanvas.CaptureMouse();
    }
  }

  void OnCanvasMouseMove(object sender, MouseEventArgs e)
  {
    var position = e.GetPosition(DiagramCanvas);

    if (_drag == DragMode.None || e.LeftButton != MouseButtonState.Pressed)
    {
      UpdateToolGhost(position);

      UpdateConditionTooltip(position);

      if (!Simulating && _tool == EditorTool.Select)
        DiagramCanvas.Cursor = Links.ReturnPartAt(position) switch
          {
            LinkLayer.ReturnPart.Lane                              => Cursors.SizeWE,
            LinkLayer.ReturnPart.Bottom or LinkLayer.ReturnPart.Top => Cursors.SizeNS,
            _                                                      => Cursors.Arrow
          };

      return;
    }

    // A press that turned into a drag is not a hover — drop the condition tooltip rather
    // than let it trail along behind the edit.
    _hoveredCondition = null;
    ShowConditionTip(null);

    // A drag in progress owns the surface; a tool ghost that kept reappearing under the pointer
    // would hide whatever is being dragged.
    GhostRoot.Visibility = Visibility.Collapsed;

    switch (_drag)
    {
      case DragMode.Pan:
        var viewport = e.GetPosition(CanvasScroller);

        CanvasScroller.ScrollToHorizontalOffset(_panOrigin.X - (viewport.X - _panStart.X));
        CanvasScroller.ScrollToVerticalOffset(_panOrigin.Y - (viewport.Y - _panStart.Y));
        break;

      case DragMode.MoveElements:
        var dx = Snap(position.X - _dragStart.X);
        var dy = Snap(position.Y - _dragStart.Y);

        foreach (var (element, origin) in _dragOrigins!)
        {
          element.X = origin.X + dx;
          element.Y = origin.Y + dy;

          if (element.Kind == ElementKind.Line)
          {
            element.EndX = origin.EndX + dx;
            element.EndY = origin.EndY + dy;
          }
        }

        UpdatePendingLink();

        ShowActionBlockTarget();

        SyncPropertyPanel();
        break;

      case DragMode.ReturnLane:
        switch (_returnPart)
        {
          case LinkLayer.ReturnPart.Lane:
            _diagram.ReturnLane = Snap(position.X);
            Links.ReturnLane    = _diagram.ReturnLane;
            break;

          case LinkLayer.ReturnPart.Bottom:
            _diagram.ReturnBottom = Snap(position.Y);
            Links.ReturnBottom    = _diagram.ReturnBottom;
            break;

          case LinkLayer.ReturnPart.Top:
            _diagram.ReturnTop = Snap(position.Y);
            Links.ReturnTop    = _diagram.ReturnTop;
            break;
        }

        break;

      case DragMode.Marquee:
        Canvas.SetLeft(Marquee, Math.Min(position.X, _dragStart.X));
        Canvas.SetTop(Marquee, Math.Min(position.Y, _dragStart.Y));
        Marquee.Width  = Math.Abs(position.X - _dragStart.X);
        Marquee.Height = Math.Abs(position.Y - _dragStart.Y);
        break;

      case DragMode.DrawLine:
        var p = Snap(position);

        // Ortho snapping: hold Alt to draw freely at any angle.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
          if (Math.Abs(p.X - _dragStart.X) >= Math.Abs(p.Y - _dragStart.Y))
            p.Y = _dragStart.Y;
          else
            p.X = _dragStart.X;
        }

        LinePreview.X2 = p.X;
        LinePreview.Y2 = p.Y;
        break;
    }
  }

  #endregion
}
