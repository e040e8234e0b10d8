/*
 * Manages the editor's variable list and the drag-and-drop routes that put variables and new steps
 * onto the diagram, along with saving, exporting and leaving the editor. Imported variables are
 * merged by name into _diagram.Variables. From the list they are dragged onto the canvas, where
 * OnCanvasDragOver shows a target marker and OnCanvasDrop applies that same target to a condition
 * slot, an existing element or a new action block. The step tool follows a parallel route:
 * StepPreview computes both the ghost shown while dragging and the placement used on drop. Save,
 * PNG and PDF export all render DiagramSurface with selection highlights switched off for the
 * duration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SequenceByRalleLix.Common;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;

namespace SequenceByRalleLix.Views
{
    public partial class EditorView : UserControl
    {
        /// <summary>
        /// Lets the user pick a tag table file, reads it with TiaImport.Read and merges the result
        /// into the diagram's variables. Any exception from reading is shown as a warning and
        /// leaves the diagram untouched.
        /// </summary>
        private void OnImportVariablesClick(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Importér variabler",
                Filter = "Tagtabel eller variabelliste (*.xml;*.xlsx;*.csv;*.txt)|*.xml;*.xlsx;*.csv;*.txt|" +
                         "Tagtabel fra TIA Portal (*.xml;*.xlsx)|*.xml;*.xlsx|" +
                         "Variabelliste fra CODESYS (*.xml)|*.xml|" +
                         "CSV-fil (*.csv)|*.csv|Alle filer (*.*)|*.*",
            };

            // ShowDialog returns a nullable bool, so a cancel or a closed dialog ends here without
            // importing anything.
            if (dialog.ShowDialog() != true) return;

            VariableImport result;
            try
            {
                result = TiaImport.Read(dialog.FileName);
            }
            catch (Exception ex)
            {
                MessageDialog.Inform(Window.GetWindow(this), "Importér variabler", "Filen kunne ikke læses", ex.Message, DialogSeverity.Warning);
                return;
            }

            // An empty result is never merged. The reader's notes are shown instead, so the user
            // can see why nothing was found.
            if (result.Variables.Count == 0)
            {
                MessageDialog.Inform(
                    Window.GetWindow(this),
                    "Importér variabler",
                    "Der blev ikke fundet nogen variabler",
                    string.Join("\n", result.Notes),
                    DialogSeverity.Warning);
                return;
            }

            // Imported variables are added — existing ones with the same name are updated, so importing
            // the program twice never leaves two copies of a variable to choose between.
            var added = 0;
            var updated = 0;
            foreach (var incoming in result.Variables)
            {
                // Names are matched case-insensitively under the current culture, so an incoming
                // "Motor_On" updates an existing "motor_on". The lookup runs against the list as
                // it grows, so a name repeated within one file is added once and then updated by
                // its later copy.
                var existing = _diagram.Variables.FirstOrDefault(variable =>
                    string.Equals(variable.Name, incoming.Name, StringComparison.CurrentCultureIgnoreCase));

                if (existing is null)
                {
                    _diagram.Variables.Add(incoming);
                    added++;
                    continue;
                }

                // The existing object is updated in place rather than replaced, so references
                // already held to it stay valid.
                existing.CopyFrom(incoming);
                updated++;
            }

            // The list view, when one exists, is refreshed so it shows the changed fields; the
            // diagram is then flagged as unsaved.
            _variableView?.Refresh();
            MarkDirty();

            // The summary is built from the counts. For example, 3 added and 1 updated gives "3
            // nye variabler og 1 opdateret." A zero count drops its part. At least one part is
            // always present, because the list held at least one variable.
            var parts = new List<string>();
            if (added > 0) parts.Add(added == 1 ? "1 ny variabel" : $"{added} nye variabler");
            if (updated > 0) parts.Add(updated == 1 ? "1 opdateret" : $"{updated} opdateret");

            var summary = string.Join(" og ", parts) + ".";
            if (result.Notes.Count > 0)
            {
                summary += "\n\n" + string.Join("\n", result.Notes);
            }

            MessageDialog.Inform(Window.GetWindow(this), "Importér variabler", "Variablerne er indlæst", summary, DialogSeverity.Info);
            // The status line repeats the counts but leaves out the reader's notes.
            StatusText.Text = "Importerede variabler: " + string.Join(", ", parts) + ".";
        }

        private void OnDeleteVariableClick(object sender, RoutedEventArgs e)
        {
            DeleteSelectedVariables();
        }

        /// <summary>
        /// Removes every selected PlcVariable after the user confirms; the button and the Delete
        /// key both call this. The selection is first copied to a list, so the removal loop does
        /// not read SelectedItems while items are being taken out.
        /// </summary>
        private void DeleteSelectedVariables()
        {
            var selected = VariableList.SelectedItems.OfType<PlcVariable>().ToList();
            if (selected.Count == 0) return;

            // Only the list entry goes away. Element text in the diagram that names the variable
            // stays, so elements can still refer to a name that is no longer in the list.
            var question = selected.Count == 1
                ? MessageDialog.Confirm(
                    Window.GetWindow(this),
                    "Slet variabel",
                    "Slet variablen “" + selected[0].Name + "”?",
                    "Tekst der allerede står i diagrammet bliver ikke fjernet — kun selve variablen i listen.",
                    "Slet", "Behold", true)
                : MessageDialog.Confirm(
                    Window.GetWindow(this),
                    "Slet variabler",
                    $"Slet {selected.Count} variabler?",
                    NameList(selected.Select(variable => variable.Name)) + "\n\nTekst der allerede står i diagrammet bliver ikke fjernet — kun selve variablen i listen.",
                    $"Slet {selected.Count}", "Behold", true);

            if (!question) return;

            foreach (var variable in selected)
            {
                _diagram.Variables.Remove(variable);
            }

            StatusText.Text = selected.Count == 1
                ? "“" + selected[0].Name + "” er slettet."
                : $"{selected.Count} variabler er slettet.";
        }

        /// <summary>
        /// Caps the names shown in the confirmation at eight. For example, 11 names give the first
        /// eight, comma-separated, followed by " og 3 mere".
        /// </summary>
        private static string NameList(IEnumerable<string> names)
        {
            var list = names.ToList();
            if (list.Count <= 8)
            {
                return string.Join(", ", list);
            }

            return string.Join(", ", list.Take(8)) + $" og {list.Count - 8} mere";
        }

        private void OnVariableListKeyDown(object sender, KeyEventArgs e)
        {
            // Only Delete is acted on; every other key passes through unhandled to the list box.
            if (e.Key != Key.Delete) return;

            DeleteSelectedVariables();
            // Marking the event handled stops other handlers from also reacting to this key press.
            e.Handled = true;
        }

        private void OnVariableSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The delete label shows the count only when more than one item is selected, and
            // editing needs exactly one.
            var selectedCount = VariableList.SelectedItems.Count;
            DeleteVariableButton.Content = selectedCount > 1 ? $"Slet {selectedCount}" : "Slet";
            DeleteVariableButton.IsEnabled = selectedCount > 0;
            EditVariableButton.IsEnabled = selectedCount == 1;
        }

        private void OnVariableRightClick(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked visual to its ListBoxItem. A click on empty list space
            // finds no item, so no menu opens.
            var item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            var variable = item?.DataContext as PlcVariable;
            if (variable is null) return;

            // Right-clicking selects the variable, so the menu acts on the one under the pointer.
            VariableList.SelectedItem = variable;

            var menu = new ContextMenu();
            menu.Items.Add(MenuItemFor("Vis hvor “" + variable.Name + "” bruges", () => ShowCrossReference(variable.Name)));
            // The hide entry is offered only while a cross reference is shown; passing null to
            // ShowCrossReference clears it.
            if (_crossReference is not null)
            {
                menu.Items.Add(MenuItemFor("Skjul krydshenvisning", () => ShowCrossReference(null)));
            }

            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItemFor("Rediger…", EditSelectedVariable));

            // The menu is opened directly instead of through the ContextMenu property, and the
            // click is marked handled so nothing else reacts to it.
            menu.IsOpen = true;
            e.Handled = true;
        }

        private void OnVariableMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Records the press point; OnVariableMouseMove measures from it to decide when a drag
            // begins.
            _variableDragStart = e.GetPosition(this);
        }

        private void OnVariableMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;

            var modifiers = Keyboard.Modifiers;
            // With Ctrl or Alt held no drag starts, so those clicks and movements stay with the
            // list box's own handling.
            if (modifiers.HasFlag(ModifierKeys.Control) || modifiers.HasFlag(ModifierKeys.Alt))
            {
                return;
            }

            var position = e.GetPosition(this);
            // The drag is skipped only while the pointer is within the system minimum on both
            // axes. Moving far enough on either axis starts it.
            if (Math.Abs(position.X - _variableDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - _variableDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            var item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (item?.DataContext is not PlcVariable variable) return;

            // The data is keyed by the type's full name, the same key OnCanvasDragOver and
            // OnCanvasDrop look for. DoDragDrop does not return until the drag ends.
            var data = new DataObject(typeof(PlcVariable).FullName!, variable);
            DragDrop.DoDragDrop(VariableList, data, DragDropEffects.Copy);
        }

        private void OnStepToolMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Arming records that the press happened on the tool itself; only an armed press can
            // turn into a drag.
            _toolDragStart = e.GetPosition(this);
            _toolDragArmed = true;
        }

        private void OnStepToolMouseMove(object sender, MouseEventArgs e)
        {
            // _toolDragging blocks a second drag from starting while DoDragDrop is still running.
            // No step can be dragged out while simulating.
            if (_toolDragging || !_toolDragArmed || Simulating) return;

            // Releasing the button before the threshold is crossed disarms the tool, so hovering
            // afterwards starts nothing.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _toolDragArmed = false;
                return;
            }

            var position = e.GetPosition(this);
            if (Math.Abs(position.X - _toolDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - _toolDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            // The tool is disarmed before the drag begins, so one press yields at most one drag.
            _toolDragArmed = false;
            _toolDragging = true;
            try
            {
                DragDrop.DoDragDrop(
                    (DependencyObject)sender,
                    new DataObject(StepToolFormat, ToolName(EditorTool.Step)),
                    DragDropEffects.Copy);
            }
            finally
            {
                // Runs however the drag ends (dropped, cancelled or thrown), so the flag is reset
                // and the ghost and pending link always disappear.
                _toolDragging = false;
                ClearStepPreview();
            }
        }

        /// <summary>
        /// Where the dragged step would be placed, and the element it would be linked after. Also used when the
        /// step is dropped, so the preview never promises something the drop will not do.
        /// </summary>
        private (Point Position, DiagramElement Block, DiagramElement? Under) StepPreview(Point position)
        {
            // Builds a throwaway element with the step's footprint at the placed position, only to
            // ask FindLinkCandidate which element it would follow. It is never added to the
            // diagram.
            var (width, height, _) = ToolFootprint(EditorTool.Step);
            var placed = ToolPlacement(EditorTool.Step, position);
            var block = new DiagramElement
            {
                Kind = ElementKind.Step,
                X = placed.X,
                Y = placed.Y,
                Width = width,
                Height = height,
            };

            return (placed, block, FindLinkCandidate(block));
        }

        private void ShowStepPreview(Point position)
        {
            // Moves the ghost to the position StepPreview returns and fills in its label, so the
            // ghost sits exactly where DropStep would place the step.
            var (place, block, under) = StepPreview(position);

            var (width, height, _) = ToolFootprint(EditorTool.Step);
            GhostShape.Width = width;
            GhostShape.Height = height;
            GhostShape.Visibility = Visibility.Visible;
            GhostLabel.Text = under is null
                ? "Slip for at placere trinnet"
                : "Slippes her følger trinnet efter trin " + under.Text;
            Canvas.SetLeft(GhostRoot, place.X);
            Canvas.SetTop(GhostRoot, place.Y);
            GhostRoot.Visibility = Visibility.Visible;
            // Handing Links the pair of the candidate and the ghost block lets a provisional link
            // be drawn to the ghost. With no candidate the pending link is cleared.
            Links.PendingLink = under is null ? null : (under, block);
            StatusText.Text = GhostLabel.Text;
        }

        private void ClearStepPreview()
        {
            GhostRoot.Visibility = Visibility.Collapsed;
            Links.PendingLink = null;
            BuildToolGhost();
        }

        private void OnCanvasDragOver(object sender, DragEventArgs e)
        {
            // Step-tool drags are checked first and end here. While simulating, the effect is None
            // and no preview is shown.
            if (e.Data.GetDataPresent(StepToolFormat))
            {
                e.Effects = Simulating ? DragDropEffects.None : DragDropEffects.Copy;
                e.Handled = true;
                if (!Simulating)
                {
                    ShowStepPreview(e.GetPosition(DiagramCanvas));
                }

                return;
            }

            // For variable drags the marker shows the StickyDropTarget result, which OnCanvasDrop
            // computes again for the drop point.
            var carriesVariable = e.Data.GetDataPresent(typeof(PlcVariable).FullName);
            e.Effects = carriesVariable && !Simulating ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            if (!carriesVariable || Simulating) return;

            ShowDropTarget(StickyDropTarget(e.GetPosition(DiagramCanvas)));
        }

        private void OnCanvasDragLeave(object sender, DragEventArgs e)
        {
            // Leaving the canvas clears both kinds of feedback, since either kind of drag may have
            // put some up.
            ClearStepPreview();
            ClearDropTarget();
        }

        private void DropStep(Point position)
        {
            // Reuses StepPreview for the drop point, so the position and link partner match what
            // the ghost showed there. The ghost and pending link are cleared before the real step
            // is created.
            var (place, _, under) = StepPreview(position);
            ClearStepPreview();

            var step = CreateElement(EditorTool.Step, place);

            // The step is linked after the element the preview pointed at.
            _diagram.Elements.Add(step);
            // A step dropped with no candidate stays unlinked.
            if (under is not null)
            {
                step.SetParents(new[] { under.Id });
            }

            // Arranging runs before EnsureVisible, so scrolling uses the step's position after any
            // rearranging. The editor then switches back to the select tool.
            AutoArrangeIfEnabled();
            SetSelection(step);
            EnsureVisible(step);
            SelectTool();

            StatusText.Text = under is null
                ? "Trin " + step.Text + " placeret."
                : "Trin " + step.Text + " placeret efter trin " + under.Text + ".";
        }

        private void OnCanvasDrop(object sender, DragEventArgs e)
        {
            // Drops are ignored while simulating, which matches the None effect OnCanvasDragOver
            // reports.
            if (Simulating) return;

            if (e.Data.GetDataPresent(StepToolFormat))
            {
                DropStep(e.GetPosition(DiagramCanvas));
                e.Handled = true;
                return;
            }

            // Any data that is neither a step tool nor a PlcVariable is ignored.
            if (e.Data.GetData(typeof(PlcVariable).FullName!) is not PlcVariable variable) return;

            var position = e.GetPosition(DiagramCanvas);
            // The target is taken before the marker is cleared, so the drop uses the slot the
            // marker showed.
            var target = StickyDropTarget(position);
            ClearDropTarget();

            // The marker said which slot the drop went to, and the drop must use the same target.
            if (target.Kind == DropKind.Condition && target.Element is { } container)
            {
                // Each slot is extended with AND, as CombineCondition does: a slot holding "Start"
                // becomes "Start AND Ready" when Ready is dropped. Any slot other than Return or
                // Branch goes to the main Condition.
                switch (target.Slot)
                {
                    case ConditionSlot.Return:
                        container.ReturnCondition = CombineCondition(container.ReturnCondition, variable.Name);
                        break;
                    case ConditionSlot.Branch:
                        container.BranchCondition = CombineCondition(container.BranchCondition, variable.Name);
                        break;
                    default:
                        container.Condition = CombineCondition(container.Condition, variable.Name);
                        break;
                }

                SetSelection(container);
                RefreshCrossReference();
                StatusText.Text = $"“{variable.Name}” er lagt i {SlotName(target.Slot)} på trin {Label(container)}.";
                e.Handled = true;
                return;
            }

            // Every other target goes through InsertVariable at the drop point snapped to the
            // grid; a null element there makes a new action block.
            InsertVariable(variable, target.Element, Snap(position));

            RefreshCrossReference();
            e.Handled = true;
        }

        private void OnInsertVariableClick(object sender, RoutedEventArgs e)
        {
            var variable = (sender as FrameworkElement)?.Tag as PlcVariable;
            if (variable is null) return;

            // Only a single selected element receives the variable. With none or several selected,
            // a new action block is made at the visible centre.
            var selected = _selection.Count == 1 ? _selection[0] : null;

            // Placed near the middle of what is currently visible.
            InsertVariable(variable, selected, VisibleCenter());
        }

        /// <summary>The middle of the part of the canvas the zoom level and the scroll position let you see.</summary>
        private Point VisibleCenter()
        {
            // Scroll offsets and viewport sizes are in zoomed pixels, so dividing by the zoom
            // gives canvas coordinates. For example, offset 400, viewport 800 and zoom 2 give (400
            // + 400) / 2 = 400.
            double zoom = ZoomSlider.Value;
            var x = (CanvasScroller.HorizontalOffset + CanvasScroller.ViewportWidth / 2) / zoom;
            var y = (CanvasScroller.VerticalOffset + CanvasScroller.ViewportHeight / 2) / zoom;
            return Snap(new Point(x, y));
        }

        /// <summary>
        /// A step or block holds a name once: dropping one that is already there selects it and tells where it is
        /// instead of writing the same name twice.
        /// </summary>
        private bool AlreadyThere(DiagramElement target, string name)
        {
            // Each item is reduced with StepAction.NameOf and compared with StepNames.Same. On a
            // match the element is selected, the status says where the name is, and the caller
            // stops.
            if (!target.Items.Any(item => StepNames.Same(StepAction.NameOf(item), name))) return false;

            SetSelection(target);
            StatusText.Text = target.Kind == ElementKind.Step
                ? $"“{name}” står allerede på trin {Label(target)}."
                : $"“{name}” står allerede i blokken.";
            return true;
        }

        private void InsertVariable(PlcVariable variable, DiagramElement? target, Point position)
        {
            // Because a null target is also refused, an input can never create a new block. It can
            // land only on a transition or a label here, or on a condition slot through
            // OnCanvasDrop.
            var isInput = variable.Kind == VariableKind.Input;

            // An input is set from outside and cannot be written by a step.
            if (isInput && (target is null || target.Kind is ElementKind.Step or ElementKind.ActionBlock))
            {
                Notice("“" + variable.Name + "” er en indgang og kan ikke sættes af et trin. Slip den på betingelsen i stedet — stregen over trinnet.");
                return;
            }

            // A null target, or any kind not listed below, falls through to a new action block at
            // the given position.
            switch (target?.Kind)
            {
                case ElementKind.ActionBlock:
                    if (AlreadyThere(target, variable.Name)) return;

                    target.Items.Add(variable.Name);
                    SetSelection(target);
                    return;

                case ElementKind.Transition:
                    // On a transition the variable becomes part of its condition.
                    target.Text = CombineCondition(target.Text, variable.Name);
                    SetSelection(target);
                    return;

                case ElementKind.Step:
                    if (AlreadyThere(target, variable.Name)) return;

                    target.Items.Add(variable.Name);
                    // Only the step case triggers auto-arrange after adding a name.
                    AutoArrangeIfEnabled();
                    SetSelection(target);
                    return;

                case ElementKind.Label:
                    // A blank label takes the name alone; otherwise the name is appended after a
                    // space.
                    target.Text = string.IsNullOrWhiteSpace(target.Text)
                        ? variable.Name
                        : target.Text + " " + variable.Name;

                    SetSelection(target);
                    return;
            }

            // The fallback creates a fixed 150 by 30 action block holding just this name and
            // selects it.
            var block = NewActionBlock(position, variable);
            _diagram.Elements.Add(block);
            SetSelection(block);
        }

        private static DiagramElement NewActionBlock(Point position, PlcVariable variable)
        {
            return new DiagramElement
            {
                Kind = ElementKind.ActionBlock,
                X = position.X,
                Y = position.Y,
                Width = 150,
                Height = 30,
                Items = { variable.Name },
            };
        }

        /// <summary>
        /// Trims only the existing text. When nothing is left, the addition stands alone: an empty
        /// existing value with "Ready" gives "Ready", and "Start " with "Ready" gives "Start AND
        /// Ready".
        /// </summary>
        private static string CombineCondition(string existing, string addition)
        {
            existing = existing.Trim();
            return existing.Length == 0 ? addition : existing + " AND " + addition;
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            Save();
        }

        /// <returns>Whether the diagram could be written to disk.</returns>
        private bool Save()
        {
            // Writes the diagram first. The unsaved flag and recovery data are cleared only after
            // that write succeeds, and thumbnail errors are swallowed so they never turn a good
            // save into a failure. The false return after the warning is what lets OnBackClick
            // keep the editor open.
            try
            {
                _store.Save(_diagram, null);
                SaveThumbnailQuietly();
                _hasUnsavedChanges = false;
                UpdateSaveStatus(true);
                ClearRecovery();
                return true;
            }
            catch (Exception ex)
            {
                MessageDialog.Inform(
                    Window.GetWindow(this),
                    "Gem sekvensdiagram",
                    "Diagrammet kunne ikke gemmes",
                    ex.Message,
                    DialogSeverity.Warning);
                return false;
            }
        }

        /// <summary>
        /// Runs the action with the selection highlight switched off, so pictures of the diagram show no selection
        /// frame. The selected elements are marked selected again afterwards.
        /// </summary>
        private void WithoutSelectionHighlight(Action action)
        {
            // The selection is copied before highlights are cleared. UpdateLayout makes the
            // surface re-render without them before the action captures it, and the finally block
            // restores the highlights even if the action throws.
            var previous = _selection.ToList();
            foreach (var element in previous)
            {
                element.IsSelected = false;
            }

            DiagramCanvas.UpdateLayout();
            try
            {
                action();
            }
            finally
            {
                foreach (var element in previous)
                {
                    element.IsSelected = true;
                }
            }
        }

        private void SaveThumbnailQuietly()
        {
            try
            {
                // Any exception from writing the thumbnail is discarded; the diagram has already
                // been saved.
                WithoutSelectionHighlight(() =>
                    ExportService.SaveThumbnail(DiagramSurface, _diagram, _store.ThumbnailPathFor(_diagram.Id), MeasureDrawnContent()));
            }
            catch
            {
            }
        }

        private void OnExportPngClick(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Gem som billede",
                Filter = "PNG-billede (*.png)|*.png",
                FileName = SafeFileName(_diagram.Name) + ".png",
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                // A failure here is reported to the user and changes nothing in the diagram.
                WithoutSelectionHighlight(() => ExportService.ExportPng(DiagramSurface, _diagram, dialog.FileName, MeasureDrawnContent(), 2));
                StatusText.Text = "Billede gemt: " + dialog.FileName;
            }
            catch (Exception ex)
            {
                MessageDialog.Inform(Window.GetWindow(this), "Eksportér PNG", "Billedet kunne ikke gemmes", ex.Message, DialogSeverity.Warning);
            }
        }

        private void OnExportPdfClick(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Gem som PDF",
                Filter = "PDF-dokument (*.pdf)|*.pdf",
                FileName = SafeFileName(_diagram.Name) + ".pdf",
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                WithoutSelectionHighlight(() => ExportService.ExportPdf(DiagramSurface, _diagram, dialog.FileName, MeasureDrawnContent(), true));
                StatusText.Text = "PDF gemt: " + dialog.FileName;
            }
            catch (Exception ex)
            {
                MessageDialog.Inform(Window.GetWindow(this), "Eksportér PDF", "PDF'en kunne ikke skrives", ex.Message, DialogSeverity.Warning);
            }
        }

        private static string SafeFileName(string name)
        {
            // Replaces each invalid file name character with an underscore and trims the result.
            // For example, "Linje 1/2" becomes "Linje 1_2", and a name that ends up empty falls
            // back to "Sekvensdiagram".
            var cleaned = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
            return cleaned.Length == 0 ? "Sekvensdiagram" : cleaned;
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            // Cancel keeps the editor open. Primary saves and stays open if the save failed.
            // Secondary discards the recovery data and closes. Without unsaved changes the editor
            // closes directly.
            if (_hasUnsavedChanges)
            {
                var answer = MessageDialog.Show(
                    Window.GetWindow(this),
                    "Sequence by RalleLix",
                    "Du har ændringer der ikke er gemt",
                    "Vil du gemme dem inden du går tilbage til oversigten?",
                    DialogSeverity.Question,
                    "Gem og luk",
                    "Kassér ændringer",
                    "Fortryd",
                    false);

                if (answer == DialogAnswer.Cancel) return;
                if (answer == DialogAnswer.Primary && !Save()) return;
                if (answer == DialogAnswer.Secondary) ClearRecovery();
            }

            // The null-conditional means nothing happens when no handler is attached to
            // CloseRequested.
            CloseRequested?.Invoke();
        }
    }
}
