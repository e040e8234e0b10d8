/*
 * Talks to a remote license service over HTTP. ValidateAsync and RequestTrialAsync each build a
 * small string dictionary and send it as JSON through the shared PostAsync, which returns a
 * LicenseApiResult. PostAsync turns transport failures and empty error responses into Unreachable
 * results and hands any other body to Parse. Parse reads the JSON fields leniently through the
 * Text, Number, Flag, Expiry, TypeLabelOf and WebAddress helpers. Only cancellation by the caller
 * escapes as an exception; other failures become results with a short reason code.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace SequenceByRalleLix.Services
{
    public static class LicenseApi
    {
        public const string ApiUrl = "https://license.example/api/validate.php";
        public const string TrialUrl = "https://license.example/api/trial.php";
        public const string ProductCode = "SQBH";

        /// <summary>
        /// False when ApiUrl contains the marker text, compared ignoring case. Both public calls
        /// then return a Rejected result with reason "not_configured" and never touch the network.
        /// </summary>
        public static bool IsConfigured =>
            !ApiUrl.Contains("dit-dom", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// One client is shared by every call. A 12-second timeout surfaces as an exception that
        /// PostAsync turns into an Unreachable "no_connection" result, because the caller's own
        /// token was not the one cancelled.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(12)
        };

        public static async Task<LicenseApiResult> ValidateAsync(
            string licenseKey, bool registerSeat = true,
            CancellationToken cancel = default)
        {
            if (!IsConfigured)
                return new LicenseApiResult(ApiOutcome.Rejected, "not_configured",
                    null, null, null, null, null, null, false, null, null, null, null);

            // The key is trimmed so whitespace pasted around it is not sent.
            var payload = new Dictionary<string, string>
            {
                ["license_key"] = licenseKey.Trim(),
                ["product_code"] = ProductCode
            };
            // With registerSeat false, no machine_id is added, so the request carries only the key
            // and the product code.
            if (registerSeat)
                payload["machine_id"] = MachineId.Current;

            return await PostAsync(ApiUrl, payload, cancel).ConfigureAwait(false);
        }

        public static async Task<LicenseApiResult> RequestTrialAsync(
            CancellationToken cancel = default)
        {
            if (!IsConfigured)
                return new LicenseApiResult(ApiOutcome.Rejected, "not_configured",
                    null, null, null, null, null, null, false, null, null, null, null);

            var payload = new Dictionary<string, string>
            {
                ["product_code"] = ProductCode,
                ["machine_id"] = MachineId.Current
            };
            return AsTrial(await PostAsync(TrialUrl, payload, cancel).ConfigureAwait(false));
        }

        /// <summary>
        /// Results that are not Valid pass through unchanged. A valid one gets IsTrial set, and
        /// when the server sent days_left, ExpiresUtc is recomputed from now: days_left 14 gives
        /// now plus 14 days, while 0 or a negative value gives now plus half a day. Without
        /// days_left, the parsed expires_at is kept.
        /// </summary>
        internal static LicenseApiResult AsTrial(LicenseApiResult result)
        {
            if (result.Outcome != ApiOutcome.Valid)
                return result;
            return result with
            {
                IsTrial = true,
                ExpiresUtc = result.DaysLeft is { } days
                    ? DateTime.UtcNow.AddDays(days > 0 ? days : 0.5)
                    : result.ExpiresUtc
            };
        }

        private static async Task<LicenseApiResult> PostAsync(
            string url, Dictionary<string, string> payload, CancellationToken cancel)
        {
            try
            {
                using var content = new StringContent(
                    JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                using var response = await Http.PostAsync(url, content, cancel)
                                               .ConfigureAwait(false);
                // The body is read even for an error status, because an error response may still
                // carry JSON that Parse can use.
                var body = await response.Content.ReadAsStringAsync(cancel)
                                         .ConfigureAwait(false);
                // An error status with an empty body has nothing to parse, so it becomes
                // Unreachable with the status in the reason; for example, a 503 gives "http_503".
                // An error status with a body still goes to Parse.
                if (!response.IsSuccessStatusCode && body.Length == 0)
                    return new LicenseApiResult(ApiOutcome.Unreachable,
                        $"http_{(int)response.StatusCode}",
                        null, null, null, null, null, null, false, null, null, null, null);

                return Parse(body, response.IsSuccessStatusCode, (int)response.StatusCode);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                // Rethrown only when the caller's token fired. A timeout from the client also
                // raises a cancellation exception, but it falls through to the catch below.
                throw;
            }
            catch
            {
                // Every other exception, such as a failed connection or a timeout, becomes
                // Unreachable "no_connection".
                return new LicenseApiResult(ApiOutcome.Unreachable, "no_connection",
                    null, null, null, null, null, null, false, null, null, null, null);
            }
        }

        internal static LicenseApiResult Parse(string body, bool httpOk, int statusCode)
        {
            try
            {
                // JsonDocument.Parse throws JsonException on malformed input, including an empty
                // body that arrived with a success status.
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // A JSON array, string or number at the root gives Unreachable "bad_response"
                // instead of a rejection.
                if (root.ValueKind != JsonValueKind.Object)
                    return new LicenseApiResult(ApiOutcome.Unreachable, "bad_response",
                        null, null, null, null, null, null, false, null, null, null, null);

                // Only a JSON true counts as valid; the string "true" or the number 1 leaves valid
                // false.
                var valid = root.TryGetProperty("valid", out var v)
                            && v.ValueKind == JsonValueKind.True;
                var reason = Text(root, "reason") ?? (valid ? "ok" : "unknown");
                // An error status whose JSON is neither valid nor gives a reason counts as
                // unreachable rather than rejected; for example, a 500 with {} gives "http_500".
                // An error status with a reason of its own stays Rejected.
                if (!valid && !httpOk && reason == "unknown")
                    return new LicenseApiResult(ApiOutcome.Unreachable,
                        $"http_{statusCode}", null, null, null, null, null, null, false, null, null, null, null);

                // Several fields accept alternative names, and the first one present as a string
                // wins: licensee, customer, customer_name; type, license_type; tier_name, plan,
                // edition. The result is a trial if either trial or is_trial is truthy.
                return new LicenseApiResult(valid ? ApiOutcome.Valid : ApiOutcome.Rejected,
                    reason,
                    Text(root, "product"),
                    Text(root, "licensee") ?? Text(root, "customer") ?? Text(root, "customer_name"),
                    TypeLabelOf(Text(root, "type") ?? Text(root, "license_type")),
                    Expiry(Text(root, "expires_at")),
                    Number(root, "seats_total"),
                    Number(root, "seats_used"),
                    Flag(root, "trial") || Flag(root, "is_trial"),
                    Number(root, "days_left"),
                    Text(root, "tier_name") ?? Text(root, "plan") ?? Text(root, "edition"),
                    Number(root, "tier"),
                    WebAddress(Text(root, "logo_url")));
            }
            catch (JsonException)
            {
                return LogicResultUnreachable();
            }

            static LicenseApiResult LogicResultUnreachable() =>
                new(ApiOutcome.Unreachable, "bad_response",
                    null, null, null, null, null, null, false, null, null, null, null);
        }

        /// <summary>
        /// Anførselstegn rundt om adressen, mellemrum før eller efter, eller et link
        /// til noget andet end en hjemmeside må aldrig nå frem.
        /// </summary>
        private static string? WebAddress(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Surrounding whitespace is trimmed before parsing. Only absolute http or https
            // addresses are returned, in the normalized AbsoluteUri form, so a relative path or
            // any other scheme gives null.
            return Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri)
                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                ? uri.AbsoluteUri : null;
        }

        /// <summary>
        /// Only JSON strings count. A number or null under the name gives null, which lets the ??
        /// chains in Parse move on to the next name.
        /// </summary>
        private static string? Text(JsonElement root, string name) =>
            root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
                ? el.GetString() : null;

        private static bool Flag(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var el)) return false;
            // Accepts true, a nonzero integer, or exactly the strings "1", "true" and "yes"
            // (case-sensitive). Anything else, including a missing property, is false.
            return el.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.Number => el.TryGetInt32(out var n) && n != 0,
                JsonValueKind.String => el.GetString() is "1" or "true" or "yes",
                _ => false
            };
        }

        /// <summary>
        /// Only JSON numbers that fit an Int32 are returned; a numeric string such as "5" or a
        /// fraction such as 2.5 gives null.
        /// </summary>
        private static int? Number(JsonElement root, string name) =>
            root.TryGetProperty(name, out var el)
            && el.ValueKind == JsonValueKind.Number
            && el.TryGetInt32(out var n)
                ? n
                : null;

        /// <summary>Salgssiden skriver "skole"/"erhverv"; det er det samme som skolelicens og erhvervslicens.</summary>
        private static string? TypeLabelOf(string? raw) => raw?.Trim().ToLowerInvariant() switch
        {
            "skole" or "school" or "1" => "Skolelicens",
            "erhverv" or "business" or "commercial" or "2" => "Erhvervslicens",
            "privat" or "private" => "Privatlicens",
            "andet" or "other" => "Licens",
            "" or null => null,
            _ => null
        };

        private static DateTime? Expiry(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Parsed with invariant culture. Text without an offset is taken as UTC, and text with
            // an offset is converted to it, so 12:00 at +02:00 comes back as 10:00 UTC.
            // Unparseable text gives null.
            return DateTime.TryParse(raw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var utc)
                ? DateTime.SpecifyKind(utc, DateTimeKind.Utc)
                : null;
        }
    }
}
