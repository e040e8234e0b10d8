using System.Security.Cryptography;
using System.Text;

namespace SequenceByRalleLix.Services
{
    /// <summary>
    /// Licensnøglerne. Programmet bærer kun den OFFENTLIGE del af et ECDSA-nøglepar,
    /// og en nøgle kan kun fremstilles med den PRIVATE. At bryde programmet giver ingen
    /// adgang til at lave nøgler.
    ///
    /// Den private nøgle bor ikke i koden. Opret et nyt nøglepar med
    /// RalleLix.exe --licens-noeglepar privat.key  og læg filen i et sikkert arkiv
    /// (password manager eller offline). Mister du den, kan programmet ikke udstede
    /// flere licenser — og får du brug for ny nøgle, må alle der skal bruge programmet
    /// bruge den nye.
    /// </summary>
    public static class LicenseKey
    {
        // ECDSA P-256 — den offentlige del som kun kan verificere signaturer.
        // Oprettet med  RalleLix.exe --licens-noeglepar
        private const string PublicKeyBase64 =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE6AqIteYSpG3Fn+6GM1H23yclxVp35bp7bm402rmVeU2ny1R1sYL11mZoxZEYvw9fjjTPIN3h2kl6mqTij0JrlA==";

        private static readonly DateTime Epoch = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private const byte FormatVersion = 2;

        /// <summary>Undersøg en nøgle og hvad den indeholder. Null hvis den ikke er gyldig.</summary>
        public static LicenseInfo? Verify(string key)
        {
            try
            {
                var bytes = Base32.Decode(Clean(key));
                if (bytes.Length < 72)
                    return null; // for kort til version, type, tid, længde og signatur

                var payloadLength = bytes.Length - 64;
                var payload = bytes.AsSpan(0, payloadLength);
                var signature = bytes.AsSpan(payloadLength, 64);

                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
                if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
                    return null;

                if (payload[0] != FormatVersion)
                    return null;

                var type = (LicenseType)payload[1];
                if (!Enum.IsDefined(type))
                    return null;
                // Udløbet gemmes i minutter efter Epoch.
                var minutes = BitConverter.ToUInt32(payload.Slice(2, 4));
                // Evighedslicensen koder vi som 0 minutter.
                DateTime? expiresUtc = minutes == 0 ? null : Epoch.AddMinutes(minutes);

                int licenseeLength = payload[6];
                if (7 + licenseeLength > payloadLength)
                    return null;
                var licensee = Encoding.UTF8.GetString(payload.Slice(7, licenseeLength));

                return new LicenseInfo(type, licensee, expiresUtc);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Opret et nyt nøglepar: den private (base64) skal i et sikkert arkiv, den offentlige i koden.</summary>
        public static (string privateKeyBase64, string publicKeyBase64) CreateKeyPair()
        {
            using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            return (Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()),
                    Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
        }

        /// <summary>Fremstil en licensnøgle — kun den der har den private nøgle kan.</summary>
        /// <param name="expiresUtc">Udløbstidspunkt i UTC, eller null for evigt</param>
        public static string Issue(string privateKeyBase64, LicenseType type,
                                   string licensee, DateTime? expiresUtc)
        {
            var licenseeBytes = Encoding.UTF8.GetBytes(licensee.Trim());
            if (licenseeBytes.Length > 255)
                throw new ArgumentException("Navnet er for langt.", nameof(licensee));

            var exp = expiresUtc is { } until ? (long)(until - Epoch).TotalMinutes : 0L;
            if (exp < 0 || exp > uint.MaxValue)
                throw new ArgumentException("Udløbstidspunktet ligger uden for det gyldige område.");

            var payload = new byte[1 + 1 + 4 + 1 + licenseeBytes.Length];
            payload[0] = FormatVersion;
            payload[1] = (byte)type;
            BitConverter.TryWriteBytes(payload.AsSpan(2, 4), (uint)exp);
            payload[6] = (byte)licenseeBytes.Length;
            licenseeBytes.CopyTo(payload, 7);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyBase64), out _);
            var signature = ecdsa.SignData(payload, HashAlgorithmName.SHA256);

            var full = new byte[payload.Length + signature.Length];
            payload.CopyTo(full, 0);
            signature.CopyTo(full, payload.Length);

            return Group(Base32.Encode(full));
        }

        private static string Clean(string key) =>
            new(key.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

        private static string Group(string key)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < key.Length; i += 5)
            {
                if (i > 0) sb.Append(i % 40 == 0 ? '\n' : '-');
                sb.Append(key.AsSpan(i, Math.Min(5, key.Length - i)));
            }
            return sb.ToString();
        }

        // ---- Base32 (bogstaver og tal, bekvemt at gruppere) ----------------

        private static class Base32
        {
            private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

            public static string Encode(byte[] data)
            {
                var sb = new StringBuilder();
                int buffer = 0, bits = 0;
                foreach (var b in data)
                {
                    buffer = (buffer << 8) | b;
                    bits += 8;
                    while (bits >= 5)
                    {
                        sb.Append(Alphabet[(buffer >> (bits - 5)) & 0x1F]);
                        bits -= 5;
                    }
                }
                if (bits > 0)
                    sb.Append(Alphabet[(buffer << (5 - bits)) & 0x1F]);
                return sb.ToString();
            }

            public static byte[] Decode(string text)
            {
                var output = new List<byte>();
                int buffer = 0, bits = 0;
                foreach (var c in text)
                {
                    var value = Alphabet.IndexOf(Forgive(c));
                    if (value < 0)
                        throw new FormatException("Nøglen indeholder et ugyldigt tegn.");
                    buffer = (buffer << 5) | value;
                    bits += 5;
                    if (bits >= 8)
                    {
                        output.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                        bits -= 8;
                    }
                }
                return output.ToArray();
            }

            /// <summary>Almindelige forvekslinger hjælper med at læse nøglen af en mail.</summary>
            private static char Forgive(char c) => c switch
            {
                'O' => '0',
                'I' or 'L' => '1',
                'U' => 'V',
                _ => c
            };
        }
    }
}
