using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SequenceByRalleLix.Services;

// Der skal være forbindelse første gang programmet åbnes: forsøgsperioden
// hentes hos serveren, og licensen kan være blevet inddraget ved forbindelse
// en sjælden gang bagefter (<see cref="OnlineLicenseStore"/>).
// Programmet kontakter kun serveren og bliver ved med at virke hvis serveren
// er utilgængelig. En nøgle der lader sig læse er dens endelige afgørelse og
// virker også offline.

// Hvis nøglen ikke lader sig læse, skal den bekræftes hos serveren, som er
// den der kender virkningstiden.

/// <summary>Hvad der kendes om den licens der er aktiv.</summary>
public sealed record ActiveLicense(
    string Licensee,
    string TypeLabel,
    DateTime? ExpiresUtc,
    bool Online = false,
    string SeatLabel = "",
    bool CanGenerateCode = true,
    string? LogoUrl = null)
{
    public string ExpiryLabel => LicenseText.Expiry(ExpiresUtc);

    public static ActiveLicense From(LicenseInfo license) =>
        // Nøglen bærer ingen grænse for hvem den gælder for, og er aldrig
        // onlinelicens.
        new(license.Licensee, license.TypeLabel, license.ExpiresUtc,
            CanGenerateCode: license.CanGenerateCode);

    private const int EducationLevel = 10, StandardLevel = 20, PremiumLevel = 30;

    /// <summary>Hvad licensen hedder: det serveren selv siger, ellers udledt af niveauet.</summary>
    private static string TierLabel(int? level, string? plan, string? gammel)
    {
        if (!string.IsNullOrWhiteSpace(plan)) return plan.Trim();
        return level switch
        {
            >= PremiumLevel => "Premium",
            >= StandardLevel => "Standard",
            >= EducationLevel => "Education",
            _ => string.IsNullOrWhiteSpace(gammel) ? "Licens" : gammel,
        };
    }

    /// <summary>Sequence genererer først kode på Premiumniveau. Siger serveren ikke
    /// niveauet, udledes det af planens navn i stedet.</summary>
    private static bool Allows(int? level, string? plan)
    {
        if (level is { } niveau) return niveau >= PremiumLevel;
        if (string.IsNullOrWhiteSpace(plan)) return true;
        var tekst = new string(plan.Where(char.IsLetter).ToArray()).ToLowerInvariant();
        if (tekst.Contains("standard") || tekst.Contains("education")
            || tekst.Contains("elev")) return false;
        return tekst.Contains("premium") || tekst.Contains("skole") || tekst.Contains("school")
            || tekst.Contains("erhverv") || tekst.Contains("business");
    }

    public static ActiveLicense From(StoredLicense stored) => new(
        stored.Licensee ?? stored.Product ?? "Onlinelicens",
        TierLabel(stored.TierLevel, stored.Plan, stored.TypeLabel),
        stored.ExpiresUtc, Online: true,
        SeatLabel: stored.SeatsTotal is int total && stored.SeatsUsed is int brugt
            ? $"{brugt} af {total} pladser i brug" : "",
        CanGenerateCode: Allows(stored.TierLevel, stored.Plan),
        LogoUrl: stored.LogoUrl);
}

/// <summary>Den samlede licenstilstand programmet forholder sig til.</summary>
public sealed record LicenseState(LicenseStatus Status, int TrialDaysLeft, ActiveLicense? License)
{
    /// <summary>Licensen giver ret til at <i>generere</i> kode, som er hvad Sequence
    /// betaler for. Programmet kan altid åbnes, men der dannes ingen kode på en licens
    /// der ikke dækker det.</summary>
    public bool CanGenerateCode => Status switch
    {
        LicenseStatus.Trial => true,
        LicenseStatus.Licensed => License?.CanGenerateCode ?? true,
        _ => false,
    };

    public bool IsUsable => Status != LicenseStatus.Expired;

    public string ShortLabel => Status switch
    {
        LicenseStatus.Trial => TrialDaysLeft == 1
            ? "Prøveperiode · 1 dag tilbage"
            : $"Prøveperiode · {TrialDaysLeft} dage tilbage",
        LicenseStatus.Licensed => License!.Licensee,
        _ => "Ingen gyldig licens",
    };
}

public sealed class LicenseManager
{
    private const string RegistryPath = @"Software\RalleLix\Sequence";
    private const string KeyValue = "License";

    private readonly OnlineLicenseStore _online;

    public LicenseManager(OnlineLicenseStore? online = null) =>
        _online = online ?? new OnlineLicenseStore();

    // --- tilstand -------------------------------------------------------------------

    public LicenseState Evaluate()
    {
        // Den indtastede nøgle er den faktiske licens og gælder forud for en
        // onlinelicens.
        var nøgle = ReadStoredKey();
        if (nøgle is not null)
        {
            var indtastet = LicenseKey.Verify(nøgle);
            if (indtastet is not null && !indtastet.IsExpired)
                return new LicenseState(LicenseStatus.Licensed, 0, ActiveLicense.From(indtastet));
        }

        var stored = _online.Read();
        if (stored is not null)
        {
            return stored.IsTrial
                ? new LicenseState(LicenseStatus.Trial, DaysLeft(stored.ExpiresUtc),
                    ActiveLicense.From(stored))
                : new LicenseState(LicenseStatus.Licensed, 0, ActiveLicense.From(stored));
        }

        // Her er ingen licens på denne maskine. Der skal kontaktes serveren.
        return new LicenseState(LicenseStatus.Expired, 0, null);
    }

    private static int DaysLeft(DateTime? expiresUtc) =>
        expiresUtc is not { } udløb
        ? 0
        : (int)Math.Max(0, Math.Ceiling((udløb - DateTime.UtcNow).TotalDays)) is var d && d <= 0
            ? 0 : Math.Max(1, d);

    // --- prøveperiode og onlinelicens -----------------------------------------------

    /// <summary>Resultat af et forsøg på at gå i gang.</summary>
    public sealed record TrialRequest(bool Granted, string Message, LicenseState State);

    /// <summary>Resultat af et forsøg på at aktivere en licensnøgle.</summary>
    public sealed record ActivationResult(bool Success, string Message, ActiveLicense? License);

    /// <summary>Sørger for at der findes en licens – en prøveperiode <i>hentet hos
    /// serveren</i> – hvis programmet ikke allerede har en. Serveren kender virkningstiden –
    /// den bliver aldrig gættet her.</summary>
    public async Task<TrialRequest> EnsureTrialAsync(CancellationToken cancel = default)
    {
        var current = Evaluate();
        if (current.IsUsable)
            return new TrialRequest(true, "", current);

        var previous = _online.ReadIncludingExpired();
        if (!LicenseApi.IsConfigured)
            return new TrialRequest(false,
                "Onlinelicenser er ikke slået til i denne udgave af programmet.", current);

        var result = await LicenseApi.RequestTrialAsync(cancel).ConfigureAwait(false);
        if (result.Outcome != ApiOutcome.Valid)
        {
            var besked = result.Outcome == ApiOutcome.Unreachable
                ? "Der kunne ikke skabes forbindelse til licensserveren. Programmet skal"
                  + " have forbindelse første gang det åbnes, for at prøveperioden kan hentes."
                  + " Har du allerede en licensnøgle, kan du indsætte den her."
                : result.Message;
            if (result.Reason == "trial_expired" && previous?.ExpiresUtc is { } udløb)
                besked = $"Prøveperioden udløb {udløb.ToLocalTime():d. MMMM yyyy}. "
                       + "Indsæt en licensnøgle for at bruge programmet igen.";
            return new TrialRequest(false, besked, current);
        }

        // Prøveperioden er givet. Svaret gemmes, og den virker straks.
        _online.Save("", result);
        var state = Evaluate();
        return new TrialRequest(state.IsUsable, "", state);
    }

    /// <summary>Udfaldet af en genkontrol hos serveren.</summary>
    public enum RecheckOutcome { Unchanged, Confirmed, Withdrawn }

    /// <summary>
    /// Accepterer en licensnøgle. Lader nøglen sig læse skrives den i registreringsdatabasen
    /// med det samme. Ellers skal serveren bekræfte den først, eftersom virkningstiden er
    /// bestemt der; der skal da være forbindelse.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string key, CancellationToken cancel = default)
    {
        var trimmed = new string(key.Where(tegn => !char.IsWhiteSpace(tegn)).ToArray());
        if (trimmed.Length == 0)
            return new ActivationResult(false, "Skriv en licensnøgle.", null);

        if (Activate(trimmed) is { } gyldig)
            return new ActivationResult(true, "Programmet er aktiveret.",
                ActiveLicense.From(gyldig));

        if (!LicenseApi.IsConfigured)
            return new ActivationResult(false,
                "Nøglen er ikke gyldig. Kontrollér at hele nøglen er kommet med.", null);

        var api = await LicenseApi.ValidateAsync(trimmed, registerSeat: true, cancel).ConfigureAwait(false);
        if (api.Outcome != ApiOutcome.Valid)
            return new ActivationResult(false, api.Message, null);

        _online.Save(trimmed, api);
        return new ActivationResult(true, "Programmet er aktiveret.",
            ActiveLicense.From(_online.Read() ?? throw new InvalidOperationException()));
    }

    /// <summary>Den onlinelicens der er gemt på denne maskine kan ikke udledes af en nøgle.
    /// Den bekræftes derfor igen hos serveren når der er forbindelse, og fjernes hvis
    /// serveren afviser den.</summary>
    public async Task<RecheckOutcome> RecheckAsync(CancellationToken cancel = default)
    {
        if (!LicenseApi.IsConfigured) return RecheckOutcome.Unchanged;
        var stored = _online.Read();
        if (stored is null) return RecheckOutcome.Unchanged;

        var result = stored.IsTrial
            ? await LicenseApi.RequestTrialAsync(cancel).ConfigureAwait(false)
            : await LicenseApi.ValidateAsync(stored.Key, false, cancel).ConfigureAwait(false);

        switch (result.Outcome)
        {
            case ApiOutcome.Valid:
                _online.Save(stored.Key, result);
                return RecheckOutcome.Confirmed;

            case ApiOutcome.Rejected:
                _online.Clear();
                return RecheckOutcome.Withdrawn;

            default:
                return RecheckOutcome.Unchanged;
        }
    }

    /// <summary>Dage indtil programmet <i>skal</i> bekræfte licensen hos serveren igen.
    /// <c>null</c> når der ikke er en frist, eller licensen ikke kræver netkontakt i det
    /// hele (en nøgle).</summary>
    public int? OfflineDaysLeft => _online.Read() is { } stored && _online.NeedsRecheck(stored)
        ? OnlineLicenseStore.GraceDaysLeft(stored)
        : null;

    // --- handlinger -----------------------------------------------------------------

    /// <summary>Gemmer en nøgle hvis den er gyldig og ikke udløbet.</summary>
    public LicenseInfo? Activate(string key)
    {
        var info = LicenseKey.Verify(key);
        if (info is null || info.IsExpired) return null;

        try
        {
            using var registry = Registry.CurrentUser.CreateSubKey(RegistryPath);
            registry?.SetValue(KeyValue, key, RegistryValueKind.String);
        }
        catch { /* uden mulighed for at skrive må licensen gælde denne gang alligevel */ }

        return info;
    }

    /// <summary>Tager licensen af denne maskine, uanset om det er en nøgle eller en onlinelicens.</summary>
    public void Deactivate()
    {
        _online.Clear();
        try
        {
            using var registry = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: true);
            registry?.DeleteValue(KeyValue, throwOnMissingValue: false);
        }
        catch { }
    }

    private static string? ReadStoredKey()
    {
        try
        {
            using var registry = Registry.CurrentUser.OpenSubKey(RegistryPath);
            return registry?.GetValue(KeyValue) as string;
        }
        catch { return null; }
    }
}
