/*
 * Handles the license command-line switches. Run looks at the first argument and, for one of four
 * exact switches, returns the text to print; otherwise it returns null. Creating a key pair writes
 * a new private key to a file and prints the public key. Issuing reads that file, signs a key
 * through LicenseKey.Issue and immediately verifies it against the public key built into
 * LicenseKey. Checking verifies a pasted key, and status reports the state from LicenseManager.
 */
using System.IO;

namespace SequenceByRalleLix.Services
{
    /// <summary>
    /// Udstedelse af licensnøgler. Kørsel fra en terminal, fordi det er her den private
    /// nøgle rører ved programmet.
    /// </summary>
    public static class LicenseConsole
    {
        /// <param name="args">det dette program fik på kommandolinjen</param>
        /// <returns>teksten der skal stå på skærmen, eller null når argumenterne ikke angik licens</returns>
        public static string? Run(string[] args)
        {
            if (args.Length == 0) return null;

            // Switches are matched exactly and case-sensitively. Any other first argument yields
            // null.
            return args[0] switch
            {
                "--licens-noeglepar" => CreateKeyPair(args),
                "--licens-ny"        => Issue(args),
                "--licens-tjek"      => Check(args),
                "--licens-status"    => Status(),
                _ => null
            };
        }

        private static string Status()
        {
            var state = new LicenseManager(null).Evaluate();
            var lines = new List<string> { $"Tilstand: {state.Status}" };
            // Only Trial and Licensed add details; every other status prints that the program will
            // not open without a valid key.
            switch (state.Status)
            {
                case LicenseStatus.Trial:
                    lines.Add($"    {state.TrialDaysLeft} dage tilbage af prøveperioden");
                    break;
                case LicenseStatus.Licensed:
                    lines.Add("    " + state.License!.TypeLabel);
                    lines.Add("    " + state.License.Licensee);
                    lines.Add("    " + state.License.ExpiryLabel);
                    break;
                default:
                    lines.Add("    Programmet åbner ikke uden en gyldig nøgle.");
                    break;
            }
            return string.Join(Environment.NewLine, lines);
        }

        private static string CreateKeyPair(string[] args)
        {
            if (args.Length < 2)
                return "Brug:  --licens-noeglepar <sti-til-privat-noeglefil>";

            var (privateKey, publicKey) = LicenseKey.CreateKeyPair();
            // File.WriteAllText overwrites any existing file at that path, so running this again
            // on the same path replaces the earlier private key.
            File.WriteAllText(args[1], privateKey);
            return "Nøglepar oprettet.\n\n" +
                   "Privat nøgle gemt i:\n    " + Path.GetFullPath(args[1]) + "\n\n" +
                   "LÆG DEN ET SIKKERT STED. Mister du den, kan du ikke udstede flere\n" +
                   "licenser til dette program. Deler du den, kan andre udstede licenser\n" +
                   "i dit navn.\n\n" +
                   "Offentlig nøgle — indsæt denne linje i LicenseKey.cs:\n\n" +
                   publicKey;
        }

        private static string Issue(string[] args)
        {
            // Needs the switch, the key file, the type, at least one licensee word and the period,
            // which makes five arguments at minimum.
            if (args.Length < 5)
                return "Brug:  --licens-ny <privat-noeglefil> <standard|premium|education|skole|erhverv> \"<licenshaver>\" <loebetid>\n\n" +
                       "Løbetid:\n" +
                       "    365      antal dage — nøglen gælder den sidste dag ud\n" +
                       "    altid    uden udløb\n" +
                       "    5m       antal minutter — til at afprøve hvad der sker når en licens udløber\n\n" +
                       "Eksempel:\n" +
                       "    --licens-ny rallelix-license-private.key premium \"Eksempel Automation A/S\" altid\n" +
                       "    --licens-ny rallelix-license-private.key standard \"Per Eksempel\" altid\n" +
                       "    --licens-ny rallelix-license-private.key education \"Elev Eksempel, elev\" 30\n" +
                       "    --licens-ny rallelix-license-private.key skole \"Eksempel Tekniske Skole\" 365\n" +
                       "    --licens-ny rallelix-license-private.key premium \"Prøve\" 5m";

            try
            {
                var privateKey = File.ReadAllText(args[1]).Trim();
                var typeText = args[2].ToLowerInvariant();
                // The type was lowercased first, so "Premium" works too. An unknown type throws,
                // and its message is shown by the catch below.
                var type = typeText switch
                {
                    "skole" or "school" => LicenseType.School,
                    "erhverv" or "business" => LicenseType.Business,
                    "standard" => LicenseType.Standard,
                    "premium" => LicenseType.Premium,
                    "education" => LicenseType.Education,
                    _ => throw new ArgumentException(
                        "Typen skal være standard, premium, education, skole eller erhverv.")
                };
                // Everything between the type and the last argument is the licensee. An unquoted
                // two-word name that the shell split is rejoined with a single space, and stray
                // quote marks at either end are stripped.
                var licensee = string.Join(' ', args[3..^1]).Trim('"');
                var expiresUtc = ParsePeriod(args[^1]);

                // LicenseKey.Issue throws ArgumentException for a licensee over 255 UTF-8 bytes,
                // or for an expiry before its epoch or more minutes after it than a uint holds.
                var key = LicenseKey.Issue(privateKey, type, licensee, expiresUtc);
                // Verifying the fresh key against the built-in public key tests whether the
                // private key file belongs to it. If it does not, Verify returns null, reading
                // check then throws, and the catch reports it.
                var check = LicenseKey.Verify(key)!;

                return $"Gyldig ved kontrol: {check.TypeLabel} til {check.Licensee}\n" +
                       $"{check.ExpiryLabel}\n\n" +
                       "Licensnøgle — send hele blokken til kunden:\n\n" + key;
            }
            catch (Exception ex)
            {
                // A missing file, an invalid private key or a non-numeric period also lands here
                // as text.
                return "Nøglen kunne ikke laves: " + ex.Message;
            }
        }

        private static DateTime? ParsePeriod(string period)
        {
            var p = period.Trim().ToLowerInvariant();
            // "altid" and "aldrig" give null, which LicenseKey.Issue encodes as no expiry.
            if (p is "altid" or "aldrig") return null;

            // A trailing m or min means minutes, so "5m" and "5min" both trim to 5 and expire five
            // minutes from now. Any other text must be a whole number of days, or int.Parse
            // throws. For example, 365 gives today's UTC midnight plus 366 days minus one minute,
            // which is 23:59 UTC on the 365th day.
            if (p.EndsWith('m') || p.EndsWith("min"))
                return DateTime.UtcNow.AddMinutes(int.Parse(p.TrimEnd('n', 'i', 'm')));

            // Hele dage: 365 = gyldig indtil 24:00 den sidste dag.
            return DateTime.UtcNow.Date.AddDays(int.Parse(p)).AddDays(1).AddMinutes(-1);
        }

        private static string Check(string[] args)
        {
            if (args.Length < 2)
                return "Brug:  --licens-tjek \"<noegle>\"";
            // The remaining arguments are rejoined, so a key pasted unquoted across several
            // arguments still works. LicenseKey keeps only letters and digits, so spaces and
            // dashes do no harm.
            var key = string.Join(' ', args.Skip(1));
            var info = LicenseKey.Verify(key);
            // Verify gives null for any unusable key, so no reason can be shown. An expired but
            // genuine key still verifies and is marked UDLØBET.
            return info is null
                ? "Nøglen er IKKE gyldig."
                : $"Gyldig nøgle.\n    {info.TypeLabel}\n    {info.Licensee}\n    {info.ExpiryLabel}\n    {(info.IsExpired ? "UDLØBET" : "Aktiv")}";
        }
    }
}
