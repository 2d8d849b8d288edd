/*
 * Keeps a persisted, case-insensitive list of job ids in a JSON file under local application data.
 * Each public method takes the same lock and rereads the file, so calls within this process are
 * serialized. Add and Remove rewrite the whole list through a temporary file that then replaces
 * the original.
 */
using System.Text.Json;

namespace QuabeVo.Agent;

internal static class CompletedJobStore {
    private static readonly object Sync = new();
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Oblevo", "NormeRen");
    private static readonly string FilePath = Path.Combine(DirectoryPath, "printed-pending-confirmation.json");

    public static bool Contains(string jobId) {
        lock (Sync) {
            // Matching ignores case, so "ABC" and "abc" count as one id.
            return Read().Contains(jobId, StringComparer.OrdinalIgnoreCase);
        }
    }

    public static IReadOnlyList<string> GetAll() {
        lock (Sync) {
            return Read();
        }
    }

    public static void Add(string jobId) {
        lock (Sync) {
            var ids = Read();
            if (!ids.Contains(jobId, StringComparer.OrdinalIgnoreCase)) {
                ids.Add(jobId);
            }

            // The file is written even when the id was already present; its content is then
            // unchanged.
            Write(ids);
        }
    }

    public static void Remove(string jobId) {
        lock (Sync) {
            var ids = Read();
            ids.RemoveAll(value => value.Equals(jobId, StringComparison.OrdinalIgnoreCase));
            Write(ids);
        }
    }

    private static List<string> Read() {
        if (!File.Exists(FilePath)) return [];
        // Only a file gone since the check reads as empty; an unreadable or damaged file throws,
        // so Add and Remove never overwrite the pending ids with an empty list.
        try {
            return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? [];
        } catch (FileNotFoundException) {
            return [];
        }
    }

    private static void Write(List<string> values) {
        Directory.CreateDirectory(DirectoryPath);
        var tmpPath = FilePath + ".tmp";
        File.WriteAllText(tmpPath, JsonSerializer.Serialize(values));
        // Writing to the temporary file first means an interrupted write leaves the previous list
        // in place.
        File.Move(tmpPath, FilePath, overwrite: true);
    }
}
