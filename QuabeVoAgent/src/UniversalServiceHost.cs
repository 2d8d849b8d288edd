/*
 * Runs the machine agent as a Windows service whose single worker loops until stopped, waiting
 * five seconds after each round, or ten when the machine is not linked. Each round loads the
 * linked configuration and, at most every 30 seconds, sends a heartbeat, fetches routes and
 * refreshes the virtual printers and AirPrint publication. It then uploads PDFs left in the
 * outbox, confirms journaled jobs and claims one broker job to print. A status record is written
 * after key steps, and the job journal lets a job the spooler accepted be confirmed later rather
 * than printed again.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuabeVo.Agent;

internal static class UniversalServiceHost
{
    /// <summary>
    /// Builds the generic host with the live file logger added, registers the Windows service
    /// integration and the print worker, and runs until the host stops.
    /// </summary>
    public static async Task RunAsync(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Logging.AddProvider(new LiveFileLoggerProvider());
        builder.Services.AddWindowsService(options => options.ServiceName = "QuabeVo Service");
        builder.Services.AddHostedService<UniversalPrintWorker>();
        await builder.Build().RunAsync();
    }
}

internal sealed class UniversalPrintWorker : BackgroundService
{
    /// <summary>
    /// The virtual printer task writes the outbox metadata with camelCase names.
    /// </summary>
    private static readonly JsonSerializerOptions OutboxJson = new(JsonSerializerDefaults.Web);
    private readonly ILogger<UniversalPrintWorker> _logger;
    private readonly QuabeVoApiClient _api;
    private readonly PdfPrinter _printer;
    private readonly MachineJobJournal _journal;
    private readonly VirtualPrinterSynchronizer _virtualPrinters;
    /// <summary>
    /// Stays null if creating the bridge throws, and the later calls use ?. so the rest of the
    /// worker runs without AirPrint.
    /// </summary>
    private AirPrintBridge? _airPrint;
    /// <summary>
    /// Starting at MinValue makes the first round send a heartbeat at once.
    /// </summary>
    private DateTimeOffset _nextHeartbeat;

    public UniversalPrintWorker(ILogger<UniversalPrintWorker> logger)
    {
        _logger = logger;
        _api = new();
        _printer = new();
        _journal = new();
        _virtualPrinters = new();
        _nextHeartbeat = DateTimeOffset.MinValue;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("QuabeVo Service {Version} iniciado en {Machine}.", AgentVersion.Current, Environment.MachineName);
        // An AirPrint failure is only logged. If Start throws after creation, the field still
        // holds the bridge and route updates are still attempted.
        try
        {
            _airPrint = CreateAirPrintBridge();
            _airPrint.Start(stoppingToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "No se pudo iniciar el puente AirPrint; el motor normal continuara activo.");
        }
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The configuration is reloaded every round, so linking or relinking the machine
                // takes effect without a restart.
                var config = MachineAgentStore.Load();
                if (config is null)
                {
                    SetStatus(false, "Sin vincular", null, []);
                    await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                    continue;
                }
                var secret = MachineAgentStore.UnprotectSecret(config.ProtectedSecret);
                var installedPrinters = GetInstalledPrinters();
                // If anything in this block throws, _nextHeartbeat is not advanced, so the
                // heartbeat and route sync are retried on the next round.
                if (DateTimeOffset.UtcNow >= _nextHeartbeat)
                {
                    await _api.HeartbeatAsync(config, secret, installedPrinters, stoppingToken);
                    var routes = await _api.GetRoutesAsync(config, secret, stoppingToken);
                    await _virtualPrinters.SyncAsync(routes, stoppingToken);
                    try
                    {
                        _airPrint?.UpdateRoutes(config, secret, routes);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "No se pudieron publicar las rutas AirPrint; el motor normal continuara activo.");
                    }
                    _nextHeartbeat = DateTimeOffset.UtcNow.AddSeconds(30);
                    SetStatus(true, "Conectado", config, installedPrinters);
                    _logger.LogInformation(
                        "Conectado al broker: {Printers} impresora(s) fisica(s), {Routes} ruta(s) virtual(es).",
                        installedPrinters.Count,
                        routes.Count
                    );
                }
                // Outbound jobs are handled before polling, so an exception while uploading skips
                // the claim for that round.
                await ProcessOutboundAsync(config, secret, stoppingToken);
                await PollAsync(config, secret, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fallo del motor universal de impresion.");
                // The configuration is read again here because the failure may have happened
                // before or during loading.
                SetStatus(false, ex.Message, MachineAgentStore.Load(), []);
            }
            // This delay sits outside the try, so cancellation throws from here and ends
            // ExecuteAsync.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }
    }

    private async Task ProcessOutboundAsync(AgentConfig config, string secret, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(MachineAgentStore.OutboxPath);
        // Jobs go out oldest first by file creation time. A metadata file whose PDF is not there
        // yet is skipped and tried again next round, while invalid metadata (a job id that is not
        // a plain file name of the outbox) or a file without the PDF header is set aside as
        // .invalid, so the other jobs and the poll go on.
        foreach (var metadataPath in Directory.EnumerateFiles(MachineAgentStore.OutboxPath, "*.json").OrderBy(File.GetCreationTimeUtc))
        {
            OutboundPrintJob? job;
            try
            {
                job = JsonSerializer.Deserialize<OutboundPrintJob>(
                    await File.ReadAllTextAsync(metadataPath, cancellationToken), OutboxJson);
            }
            catch (JsonException) { job = null; }
            if (job is null || string.IsNullOrWhiteSpace(job.JobId) || job.JobId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                SetAside(metadataPath, "Trabajo virtual invalido: " + Path.GetFileName(metadataPath));
                continue;
            }
            var pdfPath = Path.Combine(MachineAgentStore.OutboxPath, job.JobId + ".pdf");
            // The metadata stays in place, so the job is picked up again once its PDF has been
            // written.
            if (!File.Exists(pdfPath)) continue;
            var pdf = await File.ReadAllBytesAsync(pdfPath, cancellationToken);
            if (pdf.Length < 5 || !pdf.AsSpan(0, 5).SequenceEqual("%PDF-"u8))
            {
                SetAside(metadataPath, "El trabajo " + job.JobId + " no contiene un PDF valido.");
                continue;
            }
            _logger.LogInformation("Cola virtual recibida: '{Title}', ruta {Route}, {Bytes} bytes.", job.Title, job.RouteId, pdf.Length);
            // Both files are deleted only after the broker accepts the upload. If SubmitAsync
            // throws, the loop stops, the files stay and the job is retried next round.
            await _api.SubmitAsync(config, secret, job, pdf, cancellationToken);
            _logger.LogInformation("Cola virtual enviada al broker: trabajo {JobId}.", job.JobId);
            File.Delete(metadataPath);
            File.Delete(pdfPath);
            SetStatus(true, "Enviado: " + job.Title, config, GetInstalledPrinters());
        }
    }

    private void SetAside(string metadataPath, string error)
    {
        _logger.LogError("{Error} (se aparto como .invalid)", error);
        // Overwrite is allowed, so an older .invalid file of the same name is replaced. The
        // renamed file no longer matches *.json and is not enumerated again.
        File.Move(metadataPath, metadataPath + ".invalid", true);
    }

    private async Task PollAsync(AgentConfig config, string secret, CancellationToken cancellationToken)
    {
        // Journaled ids are jobs the spooler accepted but the broker never confirmed. The first
        // failed confirmation returns without claiming, so no new job is printed while
        // confirmations are pending.
        foreach (var printedJobId in _journal.GetAll())
        {
            try
            {
                _logger.LogInformation("Confirmando trabajo ya impreso {JobId}.", printedJobId);
                await _api.CompleteAsync(config, secret, printedJobId, cancellationToken);
                _journal.Remove(printedJobId);
                _logger.LogInformation("Trabajo {JobId} confirmado al broker.", printedJobId);
            }
            catch
            {
                return;
            }
        }
        // Only one job is claimed per round. A null result means there is nothing to print.
        var job = await _api.ClaimAsync(config, secret, cancellationToken);
        if (job is null) return;
        _logger.LogInformation("Trabajo reclamado: {JobId}, '{Title}', destino '{Printer}', {Copies} copia(s).", job.JobId, job.Title, job.WindowsName, job.Copies);
        // A claimed job already in the journal was printed before its completion was lost, so it
        // is confirmed without printing it again.
        if (_journal.Contains(job.JobId))
        {
            await _api.CompleteAsync(config, secret, job.JobId, cancellationToken);
            _journal.Remove(job.JobId);
            return;
        }
        // Once the spooler accepts the job, this flag stops a later failure from reporting the job
        // as failed to the broker, which could lead to a reprint.
        var physicallyPrinted = false;
        try
        {
            SetStatus(true, "Imprimiendo: " + job.Title, config, GetInstalledPrinters());
            _logger.LogInformation("Descargando PDF del trabajo {JobId}.", job.JobId);
            var pdf = await _api.DownloadAsync(config, secret, job.JobId, cancellationToken);
            // Convert.ToHexString yields uppercase hex, so the comparison ignores case to accept
            // the broker's hash in either case.
            if (!Convert.ToHexString(SHA256.HashData(pdf)).Equals(job.PdfSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("El PDF recibido no coincide con su firma de seguridad.");
            _logger.LogInformation("PDF validado: trabajo {JobId}, {Bytes} bytes.", job.JobId, pdf.Length);
            var workDirectory = Path.Combine(MachineAgentStore.DirectoryPath, "temp");
            Directory.CreateDirectory(workDirectory);
            var pdfPath = Path.Combine(workDirectory, job.JobId + ".pdf");
            await File.WriteAllBytesAsync(pdfPath, pdf, cancellationToken);
            try
            {
                _logger.LogInformation("Enviando trabajo {JobId} al spooler de Windows, impresora '{Printer}'.", job.JobId, job.WindowsName);
                await _printer.PrintAsync(pdfPath, job.WindowsName, job.Copies, cancellationToken);
                physicallyPrinted = true;
                _logger.LogInformation("El spooler acepto el trabajo {JobId}.", job.JobId);
                // The id is journaled before CompleteAsync. If confirmation fails, the id stays
                // and is confirmed at the start of a later poll.
                _journal.Add(job.JobId);
                await _api.CompleteAsync(config, secret, job.JobId, cancellationToken);
                _journal.Remove(job.JobId);
                SetStatus(true, "Impreso: " + job.Title, config, GetInstalledPrinters());
                _logger.LogInformation("Trabajo {JobId} marcado como impreso.", job.JobId);
            }
            finally
            {
                // The temporary PDF is removed whether printing succeeded or not, and a failed
                // delete is ignored.
                try { File.Delete(pdfPath); } catch { }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fallo el trabajo {JobId} antes de finalizar.", job.JobId);
            if (!physicallyPrinted)
                await _api.FailAsync(config, secret, job.JobId, ex.Message, cancellationToken);
            // Rethrowing lets ExecuteAsync log the failure and write a disconnected status with
            // the error message.
            throw;
        }
    }

    private static List<PrinterRegistration> GetInstalledPrinters()
    {
        // The default printer is read from a fresh PrinterSettings and used only to flag which
        // reported printer is the default.
        var defaultPrinter = new System.Drawing.Printing.PrinterSettings().PrinterName;
        var virtualPrinters = VirtualPrinterSynchronizer.GetManagedPrinterNames();
        // The printer named "QuabeVo" and the virtual printers this service manages are left out,
        // so only physical printers are reported to the broker.
        return System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>()
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .Where(name => !name.Equals("QuabeVo", StringComparison.OrdinalIgnoreCase)
                && !virtualPrinters.Contains(name))
            .Select(name => new PrinterRegistration(name, name.Equals(defaultPrinter, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Writes a fresh snapshot stamped with the current UTC time. With a null config, the tenant
    /// and agent fields are recorded as null.
    /// </summary>
    private static void SetStatus(
        bool connected,
        string message,
        AgentConfig? config,
        IReadOnlyList<PrinterRegistration> printers)
    {
        MachineAgentStore.WriteStatus(new MachineAgentStatus(
            connected,
            message,
            config?.TenantKey,
            config?.AgentName,
            printers,
            DateTimeOffset.UtcNow));
    }

    public override void Dispose()
    {
        // Each owned component is disposed before the base class. The bridge may be null if it was
        // never created.
        _printer.Dispose();
        _airPrint?.Dispose();
        _api.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Because this is never inlined, the bridge and its own API client are only constructed when
    /// called inside the try in ExecuteAsync, where a failure is caught and logged.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private AirPrintBridge CreateAirPrintBridge() => new(new QuabeVoApiClient(), _logger);
}
