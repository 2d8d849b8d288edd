using System.Text.Json;
using Windows.Devices.Printers;

namespace QuabeVo.Agent;

/// <summary>
/// Keeps one Windows virtual printer per enabled route, named after the route, whose documents
/// reach the virtual printer task. The printers it installed are recorded by route id in
/// MachineAgentStore.VirtualRoutesPath.
/// </summary>
internal sealed class VirtualPrinterSynchronizer
{
    private const string EntryPoint = "QuabeVo.VirtualPrinter.Tasks.VirtualPrinterBackgroundTask";

    /// <summary>
    /// The record file is written only after every route is handled. If a removal or installation
    /// throws, or the call is cancelled, the file keeps its previous content.
    /// </summary>
    public async Task SyncAsync(IReadOnlyList<PrintRoute> routes, CancellationToken cancellationToken)
    {
        var managed = ReadManaged();
        // ToDictionary throws on two enabled routes whose ids differ only in case.
        var wanted = routes.Where(route => route.Enabled).ToDictionary(route => route.RouteId, StringComparer.OrdinalIgnoreCase);
        // A printer whose route is gone, disabled or renamed is removed; a renamed one is then
        // installed again under its new name.
        foreach (var entry in managed.ToList())
        {
            // Names are compared with ==, so a change only in letter case counts as a rename and
            // the printer is reinstalled.
            if (wanted.TryGetValue(entry.Key, out var route) && route.Name == entry.Value) continue;
            cancellationToken.ThrowIfCancellationRequested();
            await VirtualPrinterManager.RemoveVirtualPrinterAsync(entry.Value).AsTask();
            managed.Remove(entry.Key);
        }

        var installed = VirtualPrinterManager.FindAllVirtualPrinters();
        foreach (var route in wanted.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A virtual printer already installed under the route's name is not reinstalled, but
            // it is still recorded as managed below.
            if (!installed.Contains(route.Name, StringComparer.OrdinalIgnoreCase))
            {
                // The route id is the single path segment of the URI, which GetRouteId reads back
                // in the task.
                var parameters = new VirtualPrinterInstallationParameters
                {
                    PrinterName = route.Name,
                    PrinterUri = new Uri($"quabevo://route/{route.RouteId}"),
                    EntryPoint = EntryPoint
                };
                parameters.SupportedInputFormats.Add(new VirtualPrinterSupportedFormat("application/pdf", "1.7"));
                parameters.SupportedInputFormats.Add(new VirtualPrinterSupportedFormat("application/oxps", "1.0"));
                var result = await VirtualPrinterManager.InstallVirtualPrinterAsync(parameters).AsTask();
                if (result.Status != VirtualPrinterInstallationStatus.InstallationSucceeded)
                    throw new InvalidOperationException($"No se pudo instalar la impresora virtual '{route.Name}': {result.Status}.");
            }
            managed[route.RouteId] = route.Name;
        }

        Directory.CreateDirectory(MachineAgentStore.DirectoryPath);
        MachineAgentStore.AtomicWrite(MachineAgentStore.VirtualRoutesPath, JsonSerializer.Serialize(managed));
    }

    public static HashSet<string> GetManagedPrinterNames() =>
        new(ReadManaged().Values, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A missing, unreadable or malformed file gives an empty map. Printers listed only in that
    /// file are then no longer removed by SyncAsync.
    /// </summary>
    private static Dictionary<string, string> ReadManaged()
    {
        if (!File.Exists(MachineAgentStore.VirtualRoutesPath)) return new(StringComparer.OrdinalIgnoreCase);
        try
        {
            return new(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(MachineAgentStore.VirtualRoutesPath))
                ?? [], StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }
}
