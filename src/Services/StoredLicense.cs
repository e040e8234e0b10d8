namespace SequenceByRalleLix.Services;

/// <summary>En onlinelicens eller prøveperiode som serveren har bekræftet, gemt på denne maskine.</summary>
public sealed class StoredLicense
{
    /// <summary>Licensnøglen; tom for en prøveperiode.</summary>
    public string Key { get; set; } = "";
    public string? Licensee { get; set; }
    public string? Product { get; set; }
    public string? TypeLabel { get; set; }
    public string? Plan { get; set; }
    public string? LogoUrl { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public bool IsTrial { get; set; }
    public int? SeatsTotal { get; set; }
    public int? SeatsUsed { get; set; }
    public int? TierLevel { get; set; }

    /// <summary>Hvornår serveren sidst bekræftede licensen.</summary>
    public DateTime ConfirmedUtc { get; set; }
}
