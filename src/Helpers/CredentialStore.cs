using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lanvatro.Helpers;

/// <summary>
/// Keeps credentials in credentials.json beside settings.json, each value encrypted with DPAPI
/// for the current user.
/// </summary>
public static class CredentialStore
{
    private static readonly object Lock = new();

    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanvatro");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "credentials.json");
        }
    }

    public static string? Get(string key)
    {
        lock (Lock)
        {
            // A value that can no longer be decrypted (another user, another machine) reads as
            // missing.
            if (!Load().TryGetValue(key, out var protectedValue)) return null;
            try
            {
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch { return null; }
        }
    }

    public static void Set(string key, string value)
    {
        lock (Lock)
        {
            var values = Load();
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            values[key] = Convert.ToBase64String(bytes);
            Save(values);
        }
    }

    public static void Remove(string key)
    {
        lock (Lock)
        {
            var values = Load();
            if (values.Remove(key)) Save(values);
        }
    }

    private static Dictionary<string, string> Load()
    {
        // A missing or unreadable file means no stored values.
        try
        {
            var path = FilePath;
            if (!File.Exists(path)) return new();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
        }
        catch { return new(); }
    }

    private static void Save(Dictionary<string, string> values) =>
        File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
}
