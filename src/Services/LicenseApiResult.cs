/*
 * Carries one answer from the license server: an outcome, an optional reason code and optional
 * licence details, all fixed at construction. Two computed properties turn these into Danish
 * user-facing text. Message picks its text from Outcome first and falls back to Reason. SeatLabel
 * formats the seat counts.
 */
using System;

namespace SequenceByRalleLix.Services;

/// <summary>
/// Svaret fra licensserveren, med tekster til brugeren for hvert udfald.
/// </summary>
public sealed record LicenseApiResult(
    ApiOutcome Outcome,
    string? Reason,
    string? Product = null,
    string? Licensee = null,
    string? TypeLabel = null,
    DateTime? ExpiresUtc = null,
    int? SeatsTotal = null,
    int? SeatsUsed = null,
    bool IsTrial = false,
    int? DaysLeft = null,
    string? Plan = null,
    int? TierLevel = null,
    string? LogoUrl = null)
{
    /// <summary>
    /// Valid and Unreachable ignore Reason entirely. Every other outcome is matched on Reason by
    /// exact, case-sensitive string comparison, and a null or unrecognised code gets the generic
    /// rejection text. For seat_limit_reached, SeatsTotal 5 gives "Alle 5 pladser…".
    /// </summary>
    public string Message => Outcome switch
    {
        ApiOutcome.Valid => "Licensen er godkendt.",
        ApiOutcome.Unreachable => "Der kunne ikke skabes forbindelse til licensserveren. Tjek nettet, eller prøv igen senere — nøglen er ikke afvist.",
        _ => Reason switch
        {
            "invalid_key" => "Nøglen kendes ikke. Kontrollér at hele nøglen er kommet med.",
            "revoked" => "Nøglen er trukket tilbage. Kontakt RalleLix.",
            "expired" => "Licensen er udløbet. Kontakt RalleLix for en ny.",
            "seat_limit_reached" => SeatsTotal is int total
                ? $"Alle {total} pladser på licensen er i brug. Frigiv en plads, eller køb flere."
                : "Alle pladser på licensen er i brug.",
            "missing_parameters" => "Forespørgslen manglede oplysninger. Det er en fejl i programmet.",
            "not_configured" => "Onlinelicenser er ikke slået til i denne udgave af programmet.",
            "trial_expired" => "Prøveperioden er udløbet. Indsæt en licensnøgle for at bruge programmet igen.",
            "trial_revoked" => "Prøveperioden er spærret. Kontakt RalleLix.",
            "trial_converted" => "Din prøveperiode er blevet til en rigtig licens. Indsæt licensnøglen for at fortsætte.",
            "invalid_product" => "Serveren kender ikke dette produkt. Det er en fejl i programmet — kontakt RalleLix.",
            _ => "Licensen blev afvist af serveren.",
        },
    };

    public string SeatLabel
    {
        get
        {
            // With no total known, there is nothing to show, so the label is empty.
            if (SeatsTotal is not int total)
                return "";
            // Zero is read as unlimited, whatever SeatsUsed holds.
            if (total == 0)
                return "Ubegrænset antal pladser";
            // Both counts are needed: used 3 and total 10 give "3 af 10 pladser i brug"; a missing
            // used count gives an empty label.
            return SeatsUsed is int used
                ? $"{used} af {total} pladser i brug"
                : "";
        }
    }
}
