namespace SequenceByRalleLix.Views
{
    /// <summary>
    /// What the user clicked in a dialog.
    /// </summary>
    public enum DialogAnswer
    {
        Primary,
        Secondary,
        Cancel,
    }
}
