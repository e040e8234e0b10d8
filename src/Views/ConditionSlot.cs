namespace SequenceByRalleLix.Views
{
    // Which of a step's conditions a label, an edit or a drop refers to:
    //
    //   Incoming — the transition into the step.
    //   Return   — the return to the start.
    //   Branch   — the common condition of a simultaneous split.
    public enum ConditionSlot
    {
        Incoming,
        Return,
        Branch,
    }
}
