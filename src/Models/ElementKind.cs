namespace SequenceByRalleLix.Models;

public enum ElementKind
{
    /// <summary>Grafcet step box (bordered, named).</summary>
    Step,

    /// <summary>Action block attached beside a step. Carries no Grafcet condition.</summary>
    ActionBlock,

    /// <summary>Grafcet transition bar (transverse).</summary>
    Transition,

    /// <summary>Dashed jump/feedback link to a label (can cross paths).</summary>
    Jump,

    /// <summary>Named jump target.</summary>
    Label,

    /// <summary>Straight line gesture; never carries simulator semantics.</summary>
    Line,
}
