using System.Text.Json;

namespace QuabeVo.Agent;

/// <summary>
/// Job ids printed but not yet confirmed to the broker, kept at MachineAgentStore.JournalPath as a
/// JSON array compared case-insensitively, with the rules of CompletedJobStore.
/// </summary>
internal sealed class MachineJobJournal
{
    private static readonly object Sync = new();

    public IReadOnlyList<string> GetAll()
    {
        lock (Sync) return Read();
    }

    public bool Contains(string jobId)
    {
        lock (Sync) return Read().Contains(jobId, StringComparer.OrdinalIgnoreCase);
    }

    public void Add(string jobId) => Update(ids =>
    {
        if (!ids.Contains(jobId, StringComparer.OrdinalIgnoreCase)) ids.Add(jobId);
    });

    public void Remove(string jobId) =>
        Update(ids => ids.RemoveAll(value => value.Equals(jobId, StringComparison.OrdinalIgnoreCase)));

    private static void Update(Action<List<string>> change)
    {
        lock (Sync)
        {
            var ids = Read();
            change(ids);
            Directory.CreateDirectory(MachineAgentStore.DirectoryPath);
            MachineAgentStore.AtomicWrite(MachineAgentStore.JournalPath, JsonSerializer.Serialize(ids));
        }
    }

    private static List<string> Read()
    {
        if (!File.Exists(MachineAgentStore.JournalPath)) return [];
        // Only a file gone since the check reads as empty; an unreadable or damaged file throws,
        // so Add and Remove never overwrite the pending ids with an empty list.
        try { return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(MachineAgentStore.JournalPath)) ?? []; }
        catch (FileNotFoundException) { return []; }
    }
}
