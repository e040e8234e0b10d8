/*
 * Holds two read-only list models. DiagramIssue is an immutable finding whose optional ElementId
 * lets a click move the selection to that element, with a label and glyph chosen by severity.
 * DiagramSummary describes one saved diagram in a browser list. It raises change events only for
 * IsSelected and IsFavourite, and its modification time is worked out relative to now each time it
 * is read.
 */
namespace SequenceByRalleLix.Models;

/// <summary>
/// Et enkelt, handlingsrettet fund i validering eller forklaring. Alle henvisninger er
/// stabile IDs – aldrig navnet eller listepositionen, der ændrer sig ved redigering.
/// </summary>
public sealed record DiagramIssue(
    IssueSeverity Severity, string Title, string Detail, string? ElementId = null)
{
    /// <summary>Kan klikket flytte markeringen hen til et element i diagrammet?</summary>
    public bool CanNavigate => ElementId is not null;

    /// <summary>
    /// Any severity other than Error or Warning gets the note label.
    /// </summary>
    public string SeverityLabel => Severity switch
    {
        IssueSeverity.Error => "Fejl",
        IssueSeverity.Warning => "Advarsel",
        _ => "Bemærkning"
    };
    /// <summary>
    /// Error and Warning share the same glyph; every other severity gets "i".
    /// </summary>
    public string Glyph => Severity switch
    {
        IssueSeverity.Error => "!",
        IssueSeverity.Warning => "!",
        _ => "i"
    };
}

public sealed class DiagramSummary : System.ComponentModel.INotifyPropertyChanged
{
    public required string Id { get; init; }
    public required string FilePath { get; init; }
    public required string Name { get; init; }
    public DiagramMode Mode { get; init; }
    public DateTime ModifiedUtc { get; init; }
    public int StepCount { get; init; }
    public int VariableCount { get; init; }
    public string Description { get; init; } = "";
    public string? ThumbnailPath { get; init; }
    public string? FolderName { get; init; }
    /// <summary>
    /// A null folder gives an empty label; otherwise DiagramStore.NameOf builds it.
    /// </summary>
    public string FolderLabel => FolderName is null ? "" : Services.DiagramStore.NameOf(FolderName);
    public bool ShowFolder { get; set; }
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        // An unchanged value returns early, so no event fires.
        set { if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new(nameof(IsSelected))); }
    }
    private bool _isFavourite;
    public bool IsFavourite
    {
        get => _isFavourite;
        set { if (_isFavourite == value) return;
            _isFavourite = value;
            PropertyChanged?.Invoke(this, new(nameof(IsFavourite))); }
    }
    public bool ShowActions { get; set; } = true;
    /// <summary>
    /// Empty when actions are hidden.
    /// </summary>
    public string FootLabel => ShowActions ? ModifiedLabel : "";
    public string ModifiedLabel
    {
        get
        {
            var local = ModifiedUtc.ToLocalTime();
            // A future timestamp gives a negative age, below one minute, so it shows "Lige nu"; 45
            // minutes gives "For 45 min. siden".
            var age = DateTime.Now - local;
            if (age.TotalMinutes < 1) return "Lige nu";
            if (age.TotalMinutes < 60) return $"For {(int)age.TotalMinutes} min. siden";
            // Older than an hour but still today shows the clock time; yesterday gets its own
            // wording; anything older shows the full date.
            if (local.Date == DateTime.Today) return $"I dag {local:HH:mm}";
            if (local.Date == DateTime.Today.AddDays(-1)) return $"I går {local:HH:mm}";
            return local.ToString("d. MMM yyyy HH:mm");
        }
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
