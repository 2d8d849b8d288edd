/*
 * Checks the virtual printers that mirror the broker's routes: the synchronizer installs one per
 * enabled route, renames it when the route's name changes and removes it when the route is
 * disabled. A second test prints files to such a printer through a separate host process. It then
 * runs the worker and checks that only the accepted prints reach the broker, while a malformed
 * outbox entry is set aside. Both tests first remove every virtual printer, so earlier runs leave
 * nothing behind.
 */
using System.Diagnostics;
using Windows.Devices.Printers;
using Xunit;

namespace QuabeVo.Agent.Tests;

[Collection("Machine")]
public class VirtualPrinterTests
{
    private static readonly string Root = FindRoot(AppContext.BaseDirectory);

    /// <summary>
    /// Walks up from the test binaries' folder until it finds QuabeVo.slnx. Trimming the trailing
    /// slash makes GetDirectoryName return the parent rather than the same folder.
    /// </summary>
    private static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "QuabeVo.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);

    private static void RemoveVirtualPrinters()
    {
        foreach (var name in VirtualPrinterManager.FindAllVirtualPrinters())
            VirtualPrinterManager.RemoveVirtualPrinterAsync(name).AsTask().Wait();
    }

    /// <summary>
    /// Prints a file to a virtual printer through the print system's stand-in.
    /// </summary>
    private static (int ExitCode, string Output) PrintToVirtualPrinter(string printer, string file)
    {
        // Uses the Debug build output of the host project, which has to be built before these
        // tests run.
        var host = Path.Combine(Root, "stubs", "VirtualPrinterHost", "bin", "Debug", "net10.0", "VirtualPrinterHost.dll");
        using var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{host}\" \"{printer}\" \"{file}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The exit code and the trimmed output line, such as Caja: Succeeded, are compared as a
        // pair.
        return (process.ExitCode, output.Trim());
    }

    [Fact]
    public async Task SynchronizerInstallsRenamesAndRemovesTheRoutesPrinters()
    {
        Machine.Reset();
        RemoveVirtualPrinters();
        var synchronizer = new VirtualPrinterSynchronizer();

        // The disabled Bodega route gets no printer.
        await synchronizer.SyncAsync([Machine.Route("Caja"), Machine.Route("Bodega", false) with { RouteId = "bodega" }], CancellationToken.None);
        Assert.Equal(["Caja"], VirtualPrinterManager.FindAllVirtualPrinters());
        // Managed names are kept upper-cased.
        Assert.Contains("CAJA", VirtualPrinterSynchronizer.GetManagedPrinterNames());
        var installed = VirtualPrinterManager.Find("Caja")!;
        Assert.Equal(("quabevo://route/caja", "QuabeVo.VirtualPrinter.Tasks.VirtualPrinterBackgroundTask"), (installed.PrinterUri!.ToString(), installed.EntryPoint));
        Assert.Equal(["application/pdf", "application/oxps"], installed.SupportedInputFormats.Select(format => format.ContentType));

        // The route id stays the same and only the name changes, so the printer is renamed rather
        // than added beside the old one.
        await synchronizer.SyncAsync([Machine.Route("Caja Norte")], CancellationToken.None);
        Assert.Equal(["Caja Norte"], VirtualPrinterManager.FindAllVirtualPrinters());

        // Disabling the only route removes its printer and empties the managed list.
        await synchronizer.SyncAsync([Machine.Route("Caja Norte", false)], CancellationToken.None);
        Assert.Empty(VirtualPrinterManager.FindAllVirtualPrinters());
        Assert.Empty(VirtualPrinterSynchronizer.GetManagedPrinterNames());
    }

    [Fact]
    public async Task PdfAndOxpsPrintedToAVirtualPrinterReachTheBrokerPastInvalidMetadataAndOtherTypesFail()
    {
        // The routes endpoint answers an empty list and every other call gets 202, yet queued jobs
        // still go out with the route they were printed to.
        using var broker = new FakeBroker(call => call.Route == "GET /api/agent/routes" ? (200, "[]") : (202, null));
        Machine.Reset(broker.Url);
        RemoveVirtualPrinters();
        await new VirtualPrinterSynchronizer().SyncAsync([Machine.Route("Caja")], CancellationToken.None);
        var pdf = Path.Combine(Path.GetTempPath(), "documento.pdf");
        var text = Path.Combine(Path.GetTempPath(), "documento.txt");
        File.WriteAllBytes(pdf, Machine.Pdf);
        File.WriteAllText(text, "texto");
        Directory.CreateDirectory(MachineAgentStore.OutboxPath);
        // An outbox entry with an empty jobId, which the worker should set aside rather than
        // submit.
        File.WriteAllText(Path.Combine(MachineAgentStore.OutboxPath, "mala.json"), """{"jobId":"","title":"Sin id"}""");

        Assert.Equal((0, "Caja: Succeeded"), PrintToVirtualPrinter("Caja", pdf));
        Assert.Equal((0, "Caja: Succeeded"), PrintToVirtualPrinter("Caja", Path.Combine(Root, "tests", "QuabeVoAgent.Tests", "data", "sample.oxps")));
        Assert.Equal((1, "Caja: Failed"), PrintToVirtualPrinter("Caja", text));
        // Before the worker runs, the outbox holds five files, the malformed entry among them.
        Assert.Equal(5, Directory.GetFiles(MachineAgentStore.OutboxPath).Length);

        await Machine.RunWorkerUntil(() => broker.Routes().Count(route => route == "POST /api/agent/jobs") == 2);

        var submitted = broker.Calls.Where(call => call.Route == "POST /api/agent/jobs").Select(call => call.Text).ToList();
        Assert.Equal(2, submitted.Count);
        Assert.All(submitted, body => Assert.Contains("\"routeId\":\"caja\"", body));
        // Both bodies carry PDF data, including the job printed from OXPS.
        Assert.All(submitted, body => Assert.Contains("%PDF-", body));
        // Submitted jobs leave the outbox; only the malformed entry stays, renamed with .invalid.
        Assert.Equal(["mala.json.invalid"], Directory.GetFiles(MachineAgentStore.OutboxPath).Select(Path.GetFileName));
    }
}
