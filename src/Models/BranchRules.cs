using System.Linq;

namespace SequenceByRalleLix.Models;

/// <summary>
/// Reglerne for en parallelgren [P] — ét sted, så alle dele tolker samme gren ens.
/// </summary>
public static class BranchRules
{
    /// <summary>Trin og spring der peger på denne gren.</summary>
    public static List<DiagramElement> ChildrenOf(DiagramElement parent, IEnumerable<DiagramElement> elements)
        => elements.Where(element =>
            (element.Kind is ElementKind.Step or ElementKind.Jump)
            && element != parent
            && element.ParentIds.Contains(parent.Id)).ToList();

    /// <summary>Samtidig kræver mindst to grene, og at alle grenene er trin — et spring i dem ses ikke.</summary>
    public static bool CanRunTogether(IReadOnlyList<DiagramElement> children)
        => children.Count > 1 && children.All(child => child.Kind == ElementKind.Step);

    /// <summary>Både <see cref="BranchMode.Simultaneous"/> og en genkendelig gren.</summary>
    public static bool RunsTogether(DiagramElement parent, IReadOnlyList<DiagramElement> children)
        => parent.BranchMode == BranchMode.Simultaneous && CanRunTogether(children);
}
