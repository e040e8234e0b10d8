namespace SequenceByRalleLix.Views
{
    // Identifies which expression arm a Condition's editor is currently
    // populating:
    //
    //   Incoming — the incoming expression.
    //   Return   — the return expression.
    //   Branch   — an automatism's `if` condition.
    public enum ConditionSlot
    {
        Incoming,
        Return,
        Branch,
    }
}
