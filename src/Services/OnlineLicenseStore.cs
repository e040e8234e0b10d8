using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SequenceByRalleLix.Services;

/// <summary>
/// Gemmer serverens svar på denne maskine, forseglet med en nøgle der er udledt af maskinens id,
/// så en kopieret eller rettet fil læses som ingen licens.
/// </summary>
public sealed class OnlineLicenseStore
{
    // Licensen bekræftes igen efter 7 dage; uden forbindelse virker den 30 dage efter sidste bekræftelse.
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromDays(7);
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(30);

    private readonly string _path;

    /// <param name="filePath">Erstatter brugerens egen fil.</param>
    public OnlineLicenseStore(string? filePath = null) =>
        _path = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalleLix", "Sequence", "onlinelicens.bin");

    private static byte[] SealKey =>
        SHA256.HashData(Encoding.UTF8.GetBytes("Sequence.OnlineLicense:" + MachineId.Current));

    /// <summary>Licensen der er gemt, også en udløbet; null når der ingen er, eller filen ikke kan læses.</summary>
    public StoredLicense? ReadIncludingExpired()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var plain = Sealing.Unseal(File.ReadAllBytes(_path), SealKey);
            return plain is null ? null : JsonSerializer.Deserialize<StoredLicense>(plain);
        }
        catch { return null; }
    }

    /// <summary>Licensen der gælder nu: ikke udløbet, ikke for længe uden bekræftelse.</summary>
    public StoredLicense? Read()
    {
        var stored = ReadIncludingExpired();
        if (stored is null) return null;
        if (stored.ExpiresUtc is { } udløb ? udløb <= DateTime.UtcNow : stored.IsTrial) return null;
        return GraceDaysLeft(stored) > 0 ? stored : null;
    }

    public void Save(string key, LicenseApiResult result)
    {
        var stored = new StoredLicense
        {
            Key = key,
            Licensee = result.Licensee,
            Product = result.Product,
            TypeLabel = result.TypeLabel,
            Plan = result.Plan,
            LogoUrl = result.LogoUrl,
            ExpiresUtc = result.ExpiresUtc,
            IsTrial = result.IsTrial,
            SeatsTotal = result.SeatsTotal,
            SeatsUsed = result.SeatsUsed,
            TierLevel = result.TierLevel,
            ConfirmedUtc = DateTime.UtcNow,
        };
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + ".tmp";
        File.WriteAllBytes(temporary, Sealing.Seal(JsonSerializer.SerializeToUtf8Bytes(stored), SealKey));
        File.Move(temporary, _path, overwrite: true);
    }

    public void Clear()
    {
        try { File.Delete(_path); }
        catch { }
    }

    public bool NeedsRecheck(StoredLicense stored)
    {
        var age = DateTime.UtcNow - stored.ConfirmedUtc;
        return age < TimeSpan.Zero || age > RecheckInterval;
    }

    /// <summary>Hele dage tilbage af tiden uden forbindelse; 0 når den er brugt.</summary>
    public static int GraceDaysLeft(StoredLicense stored)
    {
        var left = stored.ConfirmedUtc + OfflineGrace - DateTime.UtcNow;
        return left <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(left.TotalDays);
    }
}
