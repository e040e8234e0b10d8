/*
 * Wires the editor's diagram elements to the UI. It copies the diagram's appearance into
 * resources, runs optional auto-layout and scrolls to the result, and builds right-click and
 * action-line menus. It also handles z-order, resize and line-end thumbs, Ctrl+wheel zoom, new
 * elements with step numbering, duplicate and delete. All of these work on the shared `_diagram`
 * and `_selection`. Paths that edit elements usually end by calling `AutoArrangeIfEnabled`, then
 * `SyncPropertyPanel`, which rebuilds the side panel from `_selection`. `_suppressSync` is raised
 * while that rebuild runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SequenceByRalleLix.Common;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;

namespace SequenceByRalleLix.Views
{
    public partial class EditorView
    {
        // -------------------------------------------------------- diagram ------
        private void ApplyAppearance()
        {
            // Writes the appearance into this view's own resource dictionary, where the element
            // templates look it up. It then hands `Links` the same font and the diagram's three
            // return settings, which come from `_diagram` rather than from `Appearance`.
            var appearance = _diagram.Appearance;
            WriteAppearance(Resources, appearance);

            Links.SetConditionFont(appearance.FontFamily, appearance.FontSize);
            Links.ReturnLane = _diagram.ReturnLane;
            Links.ReturnBottom = _diagram.ReturnBottom;
            Links.ReturnTop = _diagram.ReturnTop;
        }

        /// <summary>The resources the element templates read; the appearance dialog's preview step reads them too.</summary>
        internal static void WriteAppearance(ResourceDictionary resources, DiagramAppearance appearance)
        {
            // Stored colours are text. `ToBrush` swaps in the default colour when the text can't
            // be parsed. A blank or whitespace font name also falls back to the default family.
            resources["StepFillBrush"] = ToBrush(appearance.StepFill, DiagramAppearance.DefaultStepFill);
            resources["StepStrokeBrush"] = ToBrush(appearance.StepStroke, DiagramAppearance.DefaultStepStroke);
            resources["DiagramFontFamily"] = new FontFamily(
                string.IsNullOrWhiteSpace(appearance.FontFamily) ? DiagramAppearance.DefaultFontFamily : appearance.FontFamily);
            // Font size is stored without any fallback. The corner radius is applied equally to
            // all four corners.
            resources["DiagramFontSize"] = appearance.FontSize;
            resources["StepCornerRadius"] = new CornerRadius(appearance.CornerRadius);
        }

        /// <summary>
        /// Any exception from parsing `hex` sends it to the fallback. The fallback's own conversion
        /// is not caught, so `fallback` must always be a valid colour string.
        /// </summary>
        private static SolidColorBrush ToBrush(string hex, string fallback)
        {
            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            }
            catch
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback));
            }
        }

        // -------------------------------------------------- auto layout --------
        private void OnAutoLayoutToggled(object sender, RoutedEventArgs e)
        {
            // `IsChecked` is a nullable bool; `== true` treats the indeterminate state as off.
            // Switching on tidies at once, while switching off leaves every element where it is.
            _diagram.AutoLayout = AutoLayoutCheck.IsChecked == true;
            if (_diagram.AutoLayout)
            {
                Tidy();
            }
        }

        /// <summary>
        /// Arranges the diagram, then refreshes the panel so the X/Y boxes show the new positions,
        /// then scrolls the arranged steps into view.
        /// </summary>
        private void Tidy()
        {
            StepLayout.Arrange(_diagram);
            SyncPropertyPanel();
            ScrollToDiagram();
            StatusText.Text = "Trinnene er placeret midt på tegnefladen.";
        }

        // Trinnene ligger midt i fladen efter “Sorter trinnene”, så der ses ingenting
        // hvis rullepanelet blev stående hvor det var. Vi vender hen mod dem, og forrest,
        // så lang en udgang der løber til højre stadig kan ses til ende.
        private void ScrollToDiagram()
        {
            // An empty element list has no bounds, and `Min`/`Max` over an empty sequence would
            // throw, so nothing is scrolled.
            if (_diagram.Elements.Count == 0)
            {
                return;
            }
            // Bounding box of all elements in diagram units. It is multiplied by the zoom below to
            // get scroll-viewer units.
            var left = _diagram.Elements.Min(element => element.Bounds().Left);
            var top = _diagram.Elements.Min(element => element.Bounds().Top);
            var right = _diagram.Elements.Max(element => element.Bounds().Right);
            var bottom = _diagram.Elements.Max(element => element.Bounds().Bottom);
            var zoom = ZoomSlider.Value;

            // Example: left 100, right 500 and zoom 1.5 give `centerX` (100+500)/2*1.5 = 450.
            var centerX = (left + right) / 2 * zoom;
            var centerY = (top + bottom) / 2 * zoom;
            // Queued at `Loaded` priority so the offsets are applied after the pending layout
            // pass, when the viewport reflects the rearranged content.
            Dispatcher.BeginInvoke(() =>
            {
                // Taking the smaller offset centres the content, but never scrolls past 40 pixels
                // before the leftmost (or topmost) element. A long exit running to the right
                // therefore stays readable from its start. Example: left 100, zoom 1, `centerX`
                // 1000, viewport 800 give min(600, 60) = 60.
                CanvasScroller.ScrollToHorizontalOffset(Math.Min(centerX - CanvasScroller.ViewportWidth / 2,
                    left * zoom - 40));
                CanvasScroller.ScrollToVerticalOffset(Math.Min(centerY - CanvasScroller.ViewportHeight / 2,
                    top * zoom - 40));
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Unlike `Tidy`, this neither syncs the panel nor scrolls, so callers refresh the panel
        /// themselves afterwards.
        /// </summary>
        private void AutoArrangeIfEnabled()
        {
            if (_diagram.AutoLayout)
            {
                StepLayout.Arrange(_diagram);
            }
        }

        private void OnCanvasRightClick(object sender, MouseButtonEventArgs e)
        {
            // During simulation the click is swallowed, so no menu opens and no selection changes.
            if (Simulating)
            {
                e.Handled = true;
                return;
            }
            var hit = ElementFromSource(e.OriginalSource as DependencyObject);
            // A right-click on empty canvas only clears the selection.
            if (hit == null)
            {
                ClearSelection();
                return;
            }
            // Right-clicking an element that is already part of a multi-selection keeps the whole
            // selection, so duplicate, z-order and delete act on all of it. An unselected element
            // replaces the selection instead.
            if (!hit.IsSelected)
            {
                SetSelection([hit]);
            }

            var menu = new ContextMenu();
            // Only shown for steps that have predecessors. It detaches just the clicked step, not
            // the rest of the selection.
            if (hit.Kind == ElementKind.Step && hit.ParentIds.Count > 0)
            {
                menu.Items.Add(MenuItemFor("Frakobl fra forgængere", () =>
                {
                    hit.ClearParents();
                    AutoArrangeIfEnabled();
                    SyncPropertyPanel();
                }));
                menu.Items.Add(new Separator());
            }
            menu.Items.Add(MenuItemFor("Dublér", DuplicateSelection));
            menu.Items.Add(MenuItemFor("Læg forrest", () => MoveInZOrder(toFront: true)));
            menu.Items.Add(MenuItemFor("Læg bagest", () => MoveInZOrder(toFront: false)));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItemFor("Slet", DeleteSelection));
            // The menu is opened directly instead of being assigned as the element's
            // `ContextMenu`. Marking the event handled stops the right-click going any further.
            menu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Wraps a parameterless action as a menu item's `Click` handler, ignoring sender and event
        /// args.
        /// </summary>
        private static MenuItem MenuItemFor(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            return item;
        }

        /// <summary>
        /// The order of `_diagram.Elements` is the drawing order, with the end drawn in front. Each
        /// chosen element is removed and re-added in selection order. Bringing to front keeps the
        /// elements' relative order; sending back reverses it, because each one is inserted at
        /// index 0. Example: a selection [A, B] sent back ends as B, A, followed by the rest.
        /// </summary>
        private void MoveInZOrder(bool toFront)
        {
            var chosenElements = _selection.ToList();
            foreach (var chosen in chosenElements)
            {
                _diagram.Elements.Remove(chosen);
                if (toFront)
                {
                    _diagram.Elements.Add(chosen);
                }
                else
                {
                    _diagram.Elements.Insert(0, chosen);
                }
            }
            // The selection is reapplied with the same elements after they have been moved in the
            // list.
            SetSelection(chosenElements);
        }

        // -------------------------------------------------- resizers -----------
        private void OnThumbDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (Simulating)
            {
                return;
            }
            // The thumb's `Tag` string picks the edit and its `DataContext` supplies the element.
            // Anything else is ignored.
            if (e.OriginalSource is not System.Windows.Controls.Primitives.Thumb thumb || thumb.Tag is not string kind)
            {
                return;
            }
            if (thumb.DataContext is not DiagramElement element)
            {
                return;
            }

            switch (kind)
            {
                case "resize":
                    // Size grows by the drag delta and is snapped, but never drops below one grid
                    // cell in either direction.
                    element.Width = Math.Max(GridSize, Snap(element.Width + e.HorizontalChange));
                    element.Height = Math.Max(GridSize, Snap(element.Height + e.VerticalChange));
                    break;
                // Moves only the line's start point; `lineEnd` below moves only its end point. An
                // unknown tag changes nothing but still refreshes the panel.
                case "lineStart":
                    element.X = Snap(element.X + e.HorizontalChange);
                    element.Y = Snap(element.Y + e.VerticalChange);
                    break;
                case "lineEnd":
                    element.EndX = Snap(element.EndX + e.HorizontalChange);
                    element.EndY = Snap(element.EndY + e.VerticalChange);
                    break;
            }
            SyncPropertyPanel();
        }

        // ---------------------------------------------------- zoom -------------
        private void OnCanvasWheel(object sender, MouseWheelEventArgs e)
        {
            // Only Ctrl+wheel zooms. Without Ctrl the event is left unhandled, so the scroll
            // viewer scrolls as usual.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                return;
            }
            // Each wheel event steps 0.1 up or down whatever the size of `Delta`, clamped to the
            // slider's range. Example: 1.95 with a max of 2 becomes 2.
            ZoomSlider.Value = Math.Clamp(ZoomSlider.Value + (e.Delta > 0 ? 0.1 : -0.1),
                ZoomSlider.Minimum, ZoomSlider.Maximum);
            e.Handled = true;
        }

        private void OnZoomResetClick(object sender, RoutedEventArgs e)
        {
            // Back to 100 %, that is zoom factor 1.
            ZoomSlider.Value = 1;
        }

        // ----------------------------------------------- element creation ------
        private Rect MeasureDrawnContent()
        {
            // Starts from the drawn bounds of the `Links` layer. It then unions the rendered
            // rectangle of each item container, transformed into `DiagramSurface` coordinates.
            // Containers not yet generated, or with zero size, are skipped. The result is
            // `Rect.Empty` when nothing has been drawn.
            var bounds = VisualTreeHelper.GetDescendantBounds(Links);
            for (var index = 0; index < DiagramCanvas.Items.Count; index++)
            {
                if (DiagramCanvas.ItemContainerGenerator.ContainerFromIndex(index) is not FrameworkElement element
                    || element.ActualWidth <= 0 || element.ActualHeight <= 0)
                {
                    continue;
                }
                var rect = element.TransformToAncestor(DiagramSurface)
                    .TransformBounds(new Rect(element.RenderSize));
                bounds = bounds.IsEmpty ? rect : Rect.Union(bounds, rect);
            }
            return bounds;
        }

        // Walks up the visual tree to find which diagram element owns a hit.
        private static DiagramElement? ElementFromSource(DependencyObject? source)
        {
            // Climbs from the hit visual to the nearest `ContentPresenter` whose `DataContext` is
            // a `DiagramElement`, counting the source itself, and returns that element. It returns
            // null for a null source or when no such ancestor exists.
            while (source != null)
            {
                if (source is FrameworkElement { DataContext: DiagramElement direct }
                    && source is ContentPresenter)
                {
                    return direct;
                }
                if (source is ContentPresenter { DataContext: DiagramElement byContent })
                {
                    return byContent;
                }
                source = TreeSearch.ParentOf(source);
            }
            return null;
        }

        /// <summary>
        /// Thin wrapper over `TreeSearch.FindAncestor`.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? start) where T : DependencyObject
        {
            return TreeSearch.FindAncestor<T>(start);
        }

        private DiagramElement CreateElement(EditorTool tool, Point position)
        {
            // Size comes from the tool's footprint, and its third value is not used here. Steps
            // get the next free number, while transitions and labels get placeholder text. Action
            // blocks and jumps keep the default text, and any other tool throws
            // `ArgumentOutOfRangeException`.
            var (width, height, _) = ToolFootprint(tool);
            return tool switch
            {
                EditorTool.Step => new DiagramElement
                {
                    Kind = ElementKind.Step,
                    X = position.X,
                    Y = position.Y,
                    Width = width,
                    Height = height,
                    Text = NextStepNumber(),
                },
                EditorTool.ActionBlock => new DiagramElement
                {
                    Kind = ElementKind.ActionBlock,
                    X = position.X,
                    Y = position.Y,
                    Width = width,
                    Height = height,
                },
                EditorTool.Transition => new DiagramElement
                {
                    Kind = ElementKind.Transition,
                    X = position.X,
                    Y = position.Y,
                    Width = width,
                    Height = height,
                    Text = "Betingelse",
                },
                EditorTool.Jump => new DiagramElement
                {
                    Kind = ElementKind.Jump,
                    X = position.X,
                    Y = position.Y,
                    Width = width,
                    Height = height,
                },
                EditorTool.Label => new DiagramElement
                {
                    Kind = ElementKind.Label,
                    X = position.X,
                    Y = position.Y,
                    Width = width,
                    Height = height,
                    Text = "Tekst",
                },
                _ => throw new ArgumentOutOfRangeException(nameof(tool)),
            };
        }

        /// <summary>
        /// Reads only the leading digits of each step's text: "12a" counts as 12, while "a12" or ""
        /// are ignored. Digit runs too large for an int also fail `TryParse` and are skipped.
        /// Starting at -1 makes the first step in an empty diagram "0". Example: steps "0", "3" and
        /// "7b" give "8".
        /// </summary>
        private string NextStepNumber()
        {
            var highest = -1;
            foreach (var step in _diagram.Elements.Where(el => el.Kind == ElementKind.Step))
            {
                var digits = new string(step.Text.TakeWhile(char.IsDigit).ToArray());
                if (int.TryParse(digits, out var number))
                {
                    highest = Math.Max(highest, number);
                }
            }
            return (highest + 1).ToString(CultureInfo.InvariantCulture);
        }

        // -------------------------------------------------- selection ----------
        private void OnDuplicateClick(object sender, RoutedEventArgs e)
        {
            DuplicateSelection();
        }

        private void DuplicateSelection()
        {
            // Nothing selected means no copies are made and the selection stays as it is.
            if (_selection.Count == 0)
            {
                return;
            }
            var copies = new List<DiagramElement>();
            foreach (var original in _selection.ToList())
            {
                var copy = original.Clone();
                // Each copy is offset one grid cell right and down so it doesn't sit exactly over
                // its original.
                copy.X += GridSize;
                copy.Y += GridSize;
                // A line also shifts its end point, so the whole line moves rather than being
                // stretched.
                if (copy.Kind == ElementKind.Line)
                {
                    copy.EndX += GridSize;
                    copy.EndY += GridSize;
                }
                // Copied steps get a fresh number and no predecessors, so they start unattached.
                // Each copy is added before the next is numbered. Example: duplicating steps 3 and
                // 4 when 4 is the highest number yields 5 and 6.
                if (copy.Kind == ElementKind.Step)
                {
                    copy.Text = NextStepNumber();
                    copy.ClearParents();
                }
                _diagram.Elements.Add(copy);
                copies.Add(copy);
            }
            SetSelection(copies);
        }

        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            DeleteSelection();
        }

        /// <summary>
        /// Collects the removed ids before removing anything, so the loop below can find every
        /// dangling reference.
        /// </summary>
        private void DeleteSelection()
        {
            if (_selection.Count == 0)
            {
                return;
            }
            var removed = _selection.Select(element => element.Id).ToHashSet();
            foreach (var chosen in _selection.ToList())
            {
                _diagram.Elements.Remove(chosen);
            }
            // Steps that were attached to a removed step become disconnected.
            foreach (var step in _diagram.Elements.Where(el => el.Kind == ElementKind.Step))
            {
                // Only steps that referred to a removed element are rewritten. A step whose every
                // predecessor was removed ends up with no parents.
                if (step.ParentIds.Any(removed.Contains))
                {
                    step.SetParents(step.ParentIds.Where(id => !removed.Contains(id)).ToArray());
                }
            }
            // The selection is emptied before the panel refresh, so the no-selection panel is
            // shown.
            _selection.Clear();
            AutoArrangeIfEnabled();
            SyncPropertyPanel();
            UpdateStatus();
        }

        private void SyncMultiSelectionPanel()
        {
            // The wording says "trin" only when every selected element is a step.
            var steps = _selection.Where(element => element.Kind == ElementKind.Step).ToList();
            MultiSelectionLabel.Text = steps.Count == _selection.Count
                ? $"{_selection.Count} trin markeret"
                : $"{_selection.Count} elementer markeret";

            // Joining needs at least two selected steps. The hint lists their texts in selection
            // order, and other selected kinds are left out.
            var canJoin = steps.Count >= 2;
            JoinBranchesButton.IsEnabled = canJoin;
            JoinBranchesHint.Text = canJoin
                ? "Opretter ét nyt trin der følger efter trin " +
                  string.Join(", ", steps.Select(step => step.Text)) + ". Genvej: Ctrl+T"
                : "Markér mindst to trin for at samle dem i ét.";
        }

        private void OnJoinBranchesClick(object sender, RoutedEventArgs e)
        {
            // The join button runs `InsertStep`.
            InsertStep();
        }

        private void SyncPropertyPanel()
        {
            // `_suppressSync` is true only while this method writes into the controls. The
            // `finally` resets it even after the early return for no single selection.
            _suppressSync = true;
            try
            {
                // Exactly one of the three panels shows: none, single or multiple selection.
                var single = _selection.Count == 1 ? _selection[0] : null;
                var multiple = _selection.Count > 1;
                SelectionPanel.Visibility = single != null ? Visibility.Visible : Visibility.Collapsed;
                NoSelectionPanel.Visibility = _selection.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                MultiSelectionPanel.Visibility = multiple ? Visibility.Visible : Visibility.Collapsed;
                // Item rows are cleared for every selection and rebuilt below only for a single
                // step or action block.
                _itemRows.Clear();
                if (multiple)
                {
                    SyncMultiSelectionPanel();
                }
                if (single == null)
                {
                    return;
                }

                SelectionKindLabel.Text = KindName(single.Kind);
                TextFieldPanel.Visibility = single.Kind == ElementKind.Line
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                TextFieldLabel.Text = single.Kind switch
                {
                    ElementKind.Step => "Trinnummer",
                    ElementKind.Jump => "Springer til trin",
                    ElementKind.Transition => "Overgangsbetingelse",
                    ElementKind.ActionBlock => "Overskrift (valgfri)",
                    _ => "Tekst",
                };
                ElementTextBox.Text = single.Text;

                var isStep = single.Kind == ElementKind.Step;
                InitialStepCheck.Visibility = isStep ? Visibility.Visible : Visibility.Collapsed;
                InitialStepCheck.IsChecked = single.IsInitial;

                StepActionPanel.Visibility = isStep ? Visibility.Visible : Visibility.Collapsed;
                EntryActionList.ItemsSource = ActionSummary(single.EntryAction);
                ExitActionList.ItemsSource = ActionSummary(single.ExitAction);

                ReturnPanel.Visibility = isStep ? Visibility.Visible : Visibility.Collapsed;
                ReturnToStartCheck.IsChecked = single.ReturnsToStart;
                // The return-condition field appears only for a step that has "return to start"
                // ticked.
                ReturnConditionPanel.Visibility = isStep && single.ReturnsToStart
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                ReturnConditionBox.Text = single.ReturnCondition;

                // Conditions, predecessors and branching apply to steps and jumps only.
                var hasCondition = isStep || single.Kind == ElementKind.Jump;
                ConditionPanel.Visibility = hasCondition ? Visibility.Visible : Visibility.Collapsed;
                if (hasCondition)
                {
                    ConditionBox.Text = single.Condition;

                    // Parent ids that no longer resolve to an element are dropped from this list.
                    // The model's `ParentIds` is not changed.
                    var parents = single.ParentIds
                        .Select(id => _diagram.Elements.FirstOrDefault(el => el.Id == id))
                        .Where(parent => parent != null)
                        .Select(parent => new ParentRow(parent!.Id,
                            string.IsNullOrWhiteSpace(parent.Text)
                                ? "Følger efter trin"
                                : "Følger efter trin " + parent.Text))
                        .ToList();
                    ParentList.ItemsSource = parents;

                    // The join mode only matters with more than one resolved parent. Any mode
                    // other than `Simultaneous` shows as alternative.
                    JoinModePanel.Visibility = parents.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                    JoinSimultaneous.IsChecked = single.JoinMode == BranchMode.Simultaneous;
                    JoinAlternative.IsChecked = single.JoinMode != BranchMode.Simultaneous;

                    // Branch options show only when more than one child follows. The simultaneous
                    // choice is disabled, with its hint shown, when the children can't run
                    // together. The branch condition is shown only when they already do.
                    var children = BranchRules.ChildrenOf(single, _diagram.Elements);
                    var runsTogether = BranchRules.RunsTogether(single, children);
                    var canRunTogether = BranchRules.CanRunTogether(children);
                    BranchModePanel.Visibility = children.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                    BranchCountLabel.Text = $"{children.Count} grene følger efter dette trin.";
                    BranchSimultaneous.IsEnabled = canRunTogether;
                    BranchSimultaneousHint.Visibility = canRunTogether ? Visibility.Collapsed : Visibility.Visible;
                    BranchSimultaneous.IsChecked = runsTogether;
                    BranchAlternative.IsChecked = !runsTogether;
                    BranchConditionBox.Text = single.BranchCondition;
                    BranchConditionPanel.Visibility = runsTogether ? Visibility.Visible : Visibility.Collapsed;

                    // No parents shows a how-to hint and more than one shows the join text.
                    // Exactly one leaves the text empty, which collapses the label.
                    ParentLabel.Text = parents.Count switch
                    {
                        0 => "Ikke koblet på. Træk trinnet op under et andet trin, eller tilføj en forgænger herunder.",
                        1 => "",
                        _ => "Eller-samling: grenene løber sammen i dette trin.",
                    };
                    ParentLabel.Visibility = ParentLabel.Text.Length == 0
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                }

                // Steps list their exits and action blocks their lines, in the same panel under a
                // different header.
                var hasItems = single.Kind == ElementKind.ActionBlock || single.Kind == ElementKind.Step;
                ItemsPanel.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
                ItemsPanel.Header = single.Kind == ElementKind.Step ? "Trin-udgange" : "Linjer i blokken";
                if (hasItems)
                {
                    for (var index = 0; index < single.Items.Count; index++)
                    {
                        _itemRows.Add(CreateItemRow(single, index));
                    }
                }

                // A line has no size, so the width and height boxes edit its end point instead.
                var isLine = single.Kind == ElementKind.Line;
                WidthLabel.Text = isLine ? "Slut X" : "Bredde";
                HeightLabel.Text = isLine ? "Slut Y" : "Højde";
                PosXBox.Text = Format(single.X);
                PosYBox.Text = Format(single.Y);
                SizeWBox.Text = Format(isLine ? single.EndX : single.Width);
                SizeHBox.Text = Format(isLine ? single.EndY : single.Height);
            }
            finally
            {
                _suppressSync = false;
            }
        }

        /// <summary>
        /// Up to two decimals in the user's culture. Example: 3 gives "3", and 12.5 gives "12,5" in
        /// a culture that uses a decimal comma.
        /// </summary>
        private static string Format(double value)
        {
            return value.ToString("0.##", CultureInfo.CurrentCulture);
        }

        // -------------------------------------------------- action line edit ---
        private void OnRemoveActionCommand(object sender, ExecutedRoutedEventArgs e)
        {
            if (Simulating)
            {
                return;
            }
            // The command parameter is the line's text, and the owning element is found from the
            // visual that raised the command.
            if (e.Parameter is not string item)
            {
                return;
            }
            if (ElementFromSource(e.OriginalSource as DependencyObject) is not DiagramElement owner)
            {
                return;
            }
            // Removes the first line equal to the text, so with duplicate lines the earliest one
            // goes.
            owner.Items.Remove(item);
            SyncPropertyPanel();
            e.Handled = true;
        }

        private void OnEditActionCommand(object sender, ExecutedRoutedEventArgs e)
        {
            if (Simulating)
            {
                return;
            }
            if (e.Parameter is not string current)
            {
                return;
            }
            if (ElementFromSource(e.OriginalSource as DependencyObject) is not DiagramElement owner)
            {
                return;
            }
            // Marked handled before the index check, so the command is consumed even when the text
            // is no longer among the lines.
            e.Handled = true;
            // Position of the first matching line. The menu closures below keep this index, so
            // they act on that position when clicked.
            var index = owner.Items.IndexOf(current);
            if (index < 0)
            {
                return;
            }

            // The owner becomes the only selection so the panel shows the element being edited.
            SetSelection([owner]);
            var action = StepAction.Parse(current);
            // The menu opens at the mouse. It starts with a disabled header holding the action's
            // name, then one checkable entry per known qualifier, with the current one ticked.
            var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
            menu.Items.Add(new MenuItem { Header = action.Name, IsEnabled = false });
            menu.Items.Add(new Separator());
            foreach (var qualifier in StepAction.Known)
            {
                var item = new MenuItem
                {
                    Header = qualifier + "   —   " + StepAction.Describe(qualifier),
                    IsCheckable = true,
                    IsChecked = qualifier == action.Qualifier,
                    StaysOpenOnClick = false,
                };
                // Choosing a qualifier rewrites the line at the captured index through
                // `SetActionQualifier`.
                item.Click += (_, _) => SetActionQualifier(owner, index, qualifier);
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItemFor("Fjern linjen", () =>
            {
                // The bounds check skips the removal if the list has shrunk below the captured
                // index since the menu opened.
                if (index < owner.Items.Count)
                {
                    owner.Items.RemoveAt(index);
                }
                // Removing a line can change a step's size, so layout runs again before the panel
                // refresh and the status message.
                AutoArrangeIfEnabled();
                SyncPropertyPanel();
                StatusText.Text = $"{action.Name} fjernet fra trin {Label(owner)}.";
            }));
            menu.IsOpen = true;
        }
    }
}
