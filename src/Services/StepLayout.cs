using SequenceByRalleLix.Models;

namespace SequenceByRalleLix.Services;

/// <summary>
/// Lays a sequence out like a flowchart: every step gets a slot, positions are snapped
/// to a 20px grid, branches are fanned out so siblings never cross, and a step with several
/// parents is centered over the roots it joins. The chart is then centered on the canvas.
/// </summary>
public static class StepLayout
{
    /// <summary>
    /// The snap grid, in canvas units. Every arranged position is a multiple of this.
    /// </summary>
    public const double Grid = 20;

    private const double ColumnGap = 60;
    private const double RowGap = 80;
    private const double EdgeMargin = 60;

    /// <summary>Room reserved around the chart for a route back to the start.</summary>
    private const double ReturnLeft = 48;
    private const double ReturnTop = 14;
    private const double ReturnBottom = 40;

    private static double UpToGrid(double value) => Math.Ceiling(value / Grid) * Grid;

    /// <summary>Snaps a value to the nearest grid multiple.</summary>
    public static double ToGrid(double value) => Math.Round(value / Grid) * Grid;

    /// <summary>
    /// Arranges the steps.
    /// </summary>
    public static void Arrange(SequenceDiagram diagram)
    {
        var steps = diagram.Elements.Where(element => element.Kind is ElementKind.Step or ElementKind.Jump).ToList();
        if (steps.Count == 0)
            return;
        var byId = steps.ToDictionary(step => step.Id);

        // The step directly above — the first parent that is an actual node.
        string? Primary(DiagramElement step) =>
            step.ParentIds.FirstOrDefault(id => id != step.Id && byId.ContainsKey(id));

        // ----- 1. Depth: longest distance from any root, on real edges.
        var depth = ComputeDepths(steps, byId, Primary);

        // ----- 2. Columns: flatten the tree of steps onto a horizontal slot axis. Each child's
        // subtree claims a contiguous run of slots, so sibling subtrees can never interleave
        // — that is what keeps fork edges from crossing the boxes between the branches.
        var children = steps.Where(step => Primary(step) is not null)
            .GroupBy(step => Primary(step)!).ToDictionary(group => group.Key!, group => group.OrderBy(step => step.X).ToList());
        var roots = steps.Where(step => Primary(step) is null).OrderBy(step => step.X).ToList();

        var slots = new Dictionary<string, double>();
        double nextSlot = 0;
        // After the roots, steps that only lead into each other and hang under no root.
        foreach (var start in roots.Concat(steps.OrderBy(step => step.X)))
            nextSlot += AssignSlots(start, nextSlot, children, slots);

        // ----- 3. A step reachable from more than one parent is centered over its real
        // parents by shifting its whole branch — spreading a subtree never moves another
        // subtree's slots. A join whose centre is taken by a box in its row stays where it is.
        CenterJoins(steps, byId, depth, children, slots);

        // ----- 4. Rows. Each row is padded to the height of its tallest content, so the
        // rows stay evenly spaced.
        var rowContentHeight = new Dictionary<int, double>();
        foreach (var step in steps)
        {
            var row = depth[step.Id];
            var height = ContentHeight(step);
            if (!rowContentHeight.TryGetValue(row, out var best) || height > best) rowContentHeight[row] = height;
        }
        var rowY = new Dictionary<int, double>();
        double top = 0;
        foreach (var row in rowContentHeight.Keys.OrderBy(value => value))
        {
            rowY[row] = top;
            top += UpToGrid(rowContentHeight[row] + RowGap);
        }

        // Uniform column width: the widest box in the chart plus the gap.
        var slotWidth = UpToGrid(steps.Max(TotalWidth) + ColumnGap);

        foreach (var step in steps)
        {
            step.X = slots[step.Id] * slotWidth;
            step.Y = rowY[depth[step.Id]];
        }
        CenterOnCanvas(diagram, steps);
    }

    /// <summary>
    /// Moves the chart to the center of the canvas, growing the canvas first when the chart
    /// and its margins do not fit. Every step is snapped to the grid afterwards.
    /// </summary>
    private static void CenterOnCanvas(SequenceDiagram diagram, List<DiagramElement> steps)
    {
        var minX = steps.Min(step => step.Bounds().Left);
        var minY = steps.Min(step => step.Bounds().Top);
        var maxX = steps.Max(step => step.Bounds().Right);
        var maxY = steps.Max(step => step.Bounds().Bottom);

        // A route back to the start stands to the left of and below the chart; reserve room for it.
        if (steps.Any(step => step.ReturnsToStart))
        {
            minX -= ReturnLeft;
            minY -= ReturnTop;
            maxY += ReturnBottom;
        }

        var width = maxX - minX;
        var height = maxY - minY;

        // Grow the canvas only if the chart does not already fit, rounding up to a whole unit.
        if (width + 2 * EdgeMargin > diagram.CanvasWidth) diagram.CanvasWidth = Math.Ceiling(width + 2 * EdgeMargin);
        if (height + 2 * EdgeMargin > diagram.CanvasHeight) diagram.CanvasHeight = Math.Ceiling(height + 2 * EdgeMargin);

        var shiftX = Math.Round((diagram.CanvasWidth - width) / 2 - minX);
        var shiftY = Math.Round((diagram.CanvasHeight - height) / 2 - minY);
        foreach (var step in steps)
        {
            step.X = ToGrid(step.X + shiftX);
            step.Y = ToGrid(step.Y + shiftY);
        }
    }

    private static Dictionary<string, int> ComputeDepths(
        List<DiagramElement> steps, Dictionary<string, DiagramElement> byId, Func<DiagramElement, string?> primaryParent)
    {
        // depth(n) = 1 + max(depth(parent)); roots are 0. Bounded by the step count, so no
        // infinite loop even where the parents form a cycle.
        var depth = steps.ToDictionary(step => step.Id, _ => 0);
        for (var pass = 0; pass < steps.Count; pass++)
        {
            var changed = false;
            foreach (var step in steps)
                foreach (var parentId in step.ParentIds)
                {
                    if (parentId == step.Id || !byId.ContainsKey(parentId)) continue;
                    if (depth[parentId] + 1 > depth[step.Id]) { depth[step.Id] = depth[parentId] + 1; changed = true; }
                }
            if (!changed) break;
        }
        // A step must lie below its primary parent, the one it is drawn under.
        foreach (var step in steps)
        {
            var onlyParent = primaryParent(step);
            if (onlyParent is not null && depth[step.Id] <= depth[onlyParent]) depth[step.Id] = depth[onlyParent] + 1;
        }
        return depth;
    }

    private static void CenterJoins(
        List<DiagramElement> steps, Dictionary<string, DiagramElement> byId, Dictionary<string, int> depth,
        Dictionary<string, List<DiagramElement>> children, Dictionary<string, double> slots)
    {
        // Top-down, so a join below another join is centered over parents that are themselves
        // already centered.
        foreach (var step in steps.OrderBy(candidate => depth[candidate.Id]))
        {
            var parents = step.ParentIds.Where(id => id != step.Id && byId.ContainsKey(id) && slots.ContainsKey(id)).ToList();
            if (parents.Count < 2 || !slots.ContainsKey(step.Id)) continue;
            var shift = parents.Average(id => slots[id]) - slots[step.Id];
            if (Math.Abs(shift) < 0.01) continue;
            if (steps.Any(other => other != step && depth[other.Id] == depth[step.Id]
                && Math.Abs(slots[other.Id] - slots[step.Id] - shift) < 1)) continue;
            ShiftBranch(step, shift, children, slots, new HashSet<string>());
        }
    }

    private static void ShiftBranch(
        DiagramElement step, double shift, Dictionary<string, List<DiagramElement>> children,
        Dictionary<string, double> slots, HashSet<string> visited)
    {
        if (!visited.Add(step.Id)) return;
        if (slots.ContainsKey(step.Id)) slots[step.Id] += shift;
        if (!children.TryGetValue(step.Id, out var direct)) return;
        foreach (var child in direct) ShiftBranch(child, shift, children, slots, visited);
    }

    /// <summary>
    /// Gives <paramref name="step"/> and its subtree slots starting at
    /// <paramref name="startSlot"/>, returns the slot width the subtree needs, and centers the
    /// step above its children. A child shared by two parents keeps the first slot it was
    /// given; the join is centered over its parents afterwards.
    /// </summary>
    private static double AssignSlots(
        DiagramElement step, double startSlot,
        Dictionary<string, List<DiagramElement>> children, Dictionary<string, double> slots)
    {
        if (slots.ContainsKey(step.Id)) return 0;
        if (!children.TryGetValue(step.Id, out var direct) || direct.Count == 0)
        {
            slots[step.Id] = startSlot;
            return 1;
        }
        slots[step.Id] = startSlot; // provisional — marks the step as placed while its children are laid out
        var next = startSlot;
        foreach (var child in direct) next += AssignSlots(child, next, children, slots);
        var width = Math.Max(1, next - startSlot);
        slots[step.Id] = startSlot + (width - 1) / 2;
        return width;
    }

    /// <summary>
    /// Room a box needs horizontally: the width of its bounds.
    /// </summary>
    private static double TotalWidth(DiagramElement step) => step.Bounds().Right - step.Bounds().Left;

    // The content a row's height depends on, measured from the box's own top down to the
    // bottom of its bounds; anything sticking out above the box is not counted.
    private static double ContentHeight(DiagramElement step) => step.Bounds().Bottom - step.Y;
}
