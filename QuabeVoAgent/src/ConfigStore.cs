/*
 * Loads and saves the agent settings as indented JSON in the local application data folder, and
 * encrypts secrets with Windows DPAPI for the current user. A missing, unreadable or unparsable
 * settings file makes Load return null.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuabeVo.Agent;

internal static class ConfigStore {
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Oblevo", "NormeRen");
    private static readonly string FilePath = Path.Combine(DirectoryPath, "config.json");
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NORMEREN-v1");

    public static AgentConfig? Load() {
        if (!File.Exists(FilePath)) return null;
        try {
            return JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(FilePath));
        } catch {
            return null;
        }
    }

    public static void Save(AgentConfig config) {
        Directory.CreateDirectory(DirectoryPath);
        var tmpPath = FilePath + ".tmp";
        File.WriteAllText(tmpPath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        // The settings are fully written to the temporary file before the move replaces
        // config.json.
        File.Move(tmpPath, FilePath, overwrite: true);
    }

    /// <summary>
    /// The output is Base64 so it can be stored in JSON. Only the same Windows user, using the same
    /// entropy bytes, can reverse it with UnprotectSecret.
    /// </summary>
    public static string ProtectSecret(string secret) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser));

    public static string UnprotectSecret(string protectedSecret) {
        var encrypted = Convert.FromBase64String(protectedSecret);
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser));
    }
}
