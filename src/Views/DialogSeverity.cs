namespace SequenceByRalleLix.Views
{
    /// <summary>
    /// Visual severity of a dialog.
    /// </summary>
    public enum DialogSeverity
    {
        /// <summary>General information.</summary>
        Info,
        /// <summary>Yes/no question.</summary>
        Question,
        /// <summary>Caution.</summary>
        Warning,
        /// <summary>Destructive / non-recoverable confirm.</summary>
        Danger,
    }
}
