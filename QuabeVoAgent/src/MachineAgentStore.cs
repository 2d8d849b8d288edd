/*
 * Keeps the agent's machine-wide files in one folder under common application data. Configuration
 * and status are written through AtomicWrite. Configuration is then locked down with icacls, which
 * drops inherited permissions and grants full control to SYSTEM and Administrators. Secrets are
 * encrypted with DPAPI in local-machine scope plus fixed entropy and stored as Base64.
 * MigrateCurrentUserConfiguration copies a ConfigStore config into this store, re-encrypting its
 * secret.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuabeVo.Agent;

internal static class MachineAgentStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("QUABEVO-UNIVERSAL-v1");

    public static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Oblevo", "NormeRen");

    public static string ConfigPath => Path.Combine(DirectoryPath, "config.json");
    public static string JournalPath => Path.Combine(DirectoryPath, "printed-pending-confirmation.json");
    public static string StatusPath => Path.Combine(DirectoryPath, "status.json");
    public static string LiveLogPath => Path.Combine(DirectoryPath, "live-monitor.log");
    public static string OutboxPath => Path.Combine(DirectoryPath, "outbox");
    public static string VirtualRoutesPath => Path.Combine(DirectoryPath, "virtual-routes.json");

    public static AgentConfig? Load()
    {
        // A missing, unreadable or malformed file all yield null, so callers cannot tell these
        // cases apart.
        if (!File.Exists(ConfigPath)) return null;
        try { return JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(ConfigPath)); }
        catch { return null; }
    }

    public static void Save(AgentConfig config)
    {
        Directory.CreateDirectory(DirectoryPath);
        AtomicWrite(ConfigPath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        RestrictSensitiveFile(ConfigPath);
    }

    public static string ProtectSecret(string secret)
    {
        // Local-machine scope ties the blob to this computer rather than to one user account, and
        // the same entropy is needed to decrypt it.
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(encrypted);
    }

    public static string UnprotectSecret(string value)
    {
        // Throws FormatException for non-Base64 input, and CryptographicException for a blob
        // protected on another machine or with other entropy.
        var encrypted = Convert.FromBase64String(value);
        var clear = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(clear);
    }

    public static void WriteStatus(object status)
    {
        Directory.CreateDirectory(DirectoryPath);
        AtomicWrite(StatusPath, JsonSerializer.Serialize(status, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static MachineAgentStatus? ReadStatus()
    {
        if (!File.Exists(StatusPath))
            return null;

        try
        {
            using var stream = new FileStream(
                StatusPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<MachineAgentStatus>(stream);
        }
        catch
        {
            return null;
        }
    }

    public static bool MigrateCurrentUserConfiguration()
    {
        var old = ConfigStore.Load();
        // Runs only when an old config exists and the machine config is absent. Because Load also
        // returns null for a corrupt file, such a file is overwritten here as well.
        if (old is null || Load() is not null) return false;
        var clear = ConfigStore.UnprotectSecret(old.ProtectedSecret);
        Save(old with { ProtectedSecret = ProtectSecret(clear) });
        return true;
    }

    internal static void AtomicWrite(string path, string content)
    {
        // The temp file sits beside the target, so the overwriting move is a rename within one
        // folder and readers never see a half-written file. A leftover .tmp is simply overwritten
        // next time.
        var temp = path + ".tmp";
        File.WriteAllText(temp, content);
        File.Move(temp, path, true);
    }

    private static void RestrictSensitiveFile(string path)
    {
        if (!OperatingSystem.IsWindows())
            return;

        // The two SIDs are the well-known LocalSystem (S-1-5-18) and built-in Administrators
        // (S-1-5-32-544).
        using var icacls = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "icacls.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList =
            {
                path,
                "/inheritance:r",
                "/grant:r",
                "*S-1-5-18:(F)",
                "*S-1-5-32-544:(F)"
            }
        });

        icacls?.WaitForExit();
        // This catches both a process that failed to start (null) and a nonzero exit code; the
        // config file is already written when it throws.
        if (icacls is not { ExitCode: 0 })
            throw new InvalidOperationException(
                "No se pudieron proteger los permisos de la configuracion del agente.");
    }
}
