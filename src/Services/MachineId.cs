using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SequenceByRalleLix.Services;

/// <summary>
/// Maskinens identitet over for licensserveren: Windows' maskine-GUID, hashet, så det rå id aldrig
/// sendes. Kan det ikke læses, bruges maskinens navn, så svaret stadig er det samme hver gang.
/// </summary>
public static class MachineId
{
    private static readonly Lazy<string> Value = new(Compute);

    public static string Current => Value.Value;

    private static string Compute()
    {
        string? raw = null;
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            raw = key?.GetValue("MachineGuid") as string;
        }
        catch { /* ikke Windows, eller ingen adgang */ }

        if (string.IsNullOrWhiteSpace(raw))
            raw = "maskine:" + Environment.MachineName;

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("RalleLix.Sequence:" + raw.Trim().ToLowerInvariant()));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
