namespace SequenceByRalleLix.Services
{
    /// <summary>
    /// Indhold i en gyldig licensnøgle: hvad det er for en licens, hvem den er til,
    /// og hvornår den stopper med at virke. For evig er <see cref="ExpiresUtc"/> null.
    /// </summary>
    public sealed record LicenseInfo(LicenseType Type, string Licensee, DateTime? ExpiresUtc)
    {
        public bool IsExpired => ExpiresUtc is { } until && DateTime.UtcNow > until;

        /// <summary>Hvad licensen hedder.</summary>
        public string TypeLabel => Type switch
        {
            LicenseType.School => "Skolelicens",
            LicenseType.Business => "Erhvervslicens",
            LicenseType.Standard => "Standard",
            LicenseType.Premium => "Premium",
            LicenseType.Education => "Education",
            _ => "Licens"
        };

        public bool CanGenerateCode => LicenseFeatures.CanGenerateCode(Type);

        /// <summary>Hvornår licensen udløber, som læsbar tekst.</summary>
        public string ExpiryLabel => LicenseText.Expiry(ExpiresUtc);
    }

    public static class LicenseText
    {
        /// <summary>Hvornår licensen udløber, som læsbar tekst.</summary>
        public static string Expiry(DateTime? expiresUtc)
        {
            if (expiresUtc is not { } utc) return "Uden udløb";

            var local = utc.ToLocalTime();

            // Under et døgn dækker dagsformen ikke — en test-licens på fem minutter viste "til den 28.",
            // og så kan man ikke se om den løber ud nu eller i morgen.
            var untilday = utc - DateTime.UtcNow < TimeSpan.FromDays(1)
                ? local.ToString("d. MMMM yyyy HH:mm")
                : local.ToString("d. MMMM yyyy");

            return "Gyldig til " + untilday;
        }
    }
}
