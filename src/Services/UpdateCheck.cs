using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using SequenceByRalleLix.Views;

namespace SequenceByRalleLix.Services;

/// <summary>
/// Tjekker om der findes en nyere version, når programmet åbner — højst hver 20. time.
/// </summary>
public static class UpdateCheck
{
    /// <summary>Hvor versionen står.</summary>
    public const string FeedUrl = "https://updates.example/download/version.json";
    public const string DownloadPage = "https://updates.example/#download";

    private static readonly TimeSpan Interval = TimeSpan.FromHours(20);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>Den kørende version; 0.0 hvis den ikke kan læses.</summary>
    public static Version Current
        => Version.TryParse(StartView.AppVersion, out var version) ? version : new Version(0, 0);

    /// <summary>Returnerer en nyere version, eller <c>null</c>. Fejler stille — offline er ikke en fejl.</summary>
    public static async Task<Available?> LookAsync(bool force = false)
        => await LookAsync(force, FeedUrl).ConfigureAwait(false);

    internal static async Task<Available?> LookAsync(bool force, string feedUrl)
    {
        try
        {
            var state = Load();
            if (!force && state.LastCheckUtc is { } last && DateTime.UtcNow - last < Interval) return null;

            var json = await Http.GetStringAsync(feedUrl).ConfigureAwait(false);
            state.LastCheckUtc = DateTime.UtcNow;
            Save(state);

            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (!Version.TryParse(Text(root, "version"), out var version)) return null;
            if (version <= Current) return null;

            // Springes over kun ved det automatiske tjek. Manuelt tjek viser altid sin besked.
            if (!force && Version.TryParse(state.Skipped, out var springOver) && springOver >= version) return null;

            return new Available(version, Text(root, "url") ?? DownloadPage, Text(root, "notes"));
        }
        catch
        {
            return null; // Fx ikke online. Tjeklisten dør aldrig på grund af det.
        }
    }

    /// <summary>Siger ikke fra for stedse — kun for denne version. Kommer der en nyere, vises den.</summary>
    public static void Skip(Version version)
    {
        var state = Load();
        state.Skipped = version.ToString();
        Save(state);
    }

    private static string? Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>Sti til state — sat af testene, så de skriver til et andet sted end brugerens rigtige fil.</summary>
    internal static string? StateOverride;

    private static string Path => StateOverride ?? System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalleLix", "Sequence", "opdatering.json");

    private static State Load()
    {
        try
        {
            return File.Exists(Path)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(Path)) ?? new State()
                : new State();
        }
        catch { return new State(); }
    }

    private static void Save(State state)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllText(Path, JsonSerializer.Serialize(state));
        }
        catch { /* Mister vi tjekket er det ikke ødelæggende — det tjekkes igen næste gang. */ }
    }

    public sealed record Available(Version Version, string Url, string? Notes);

    private sealed class State
    {
        public DateTime? LastCheckUtc { get; set; }
        public string? Skipped { get; set; }
    }
}
