/*
 * Runs as the background task for a Windows virtual printer and turns each print job it receives
 * into a PDF plus a JSON metadata file in an outbox folder under common application data. Run
 * takes a deferral, attaches the data handler and starts the printer session. When job data
 * arrives, the handler does three things: it gets PDF bytes (passing PDF through or converting
 * OXPS), it writes both files, and it completes the job as succeeded or failed. The handler also
 * releases the deferral.
 */
using System.Text.Json;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel.Background;
using Windows.Graphics.Printing.Workflow;
using Windows.Storage.Streams;

namespace QuabeVo.VirtualPrinter.Tasks;

public sealed class VirtualPrinterBackgroundTask : IBackgroundTask
{
    /// <summary>
    /// Kept from Run until the data handler has finished, which keeps the task alive while the
    /// session waits for job data.
    /// </summary>
    private BackgroundTaskDeferral? _deferral;

    public void Run(IBackgroundTaskInstance taskInstance)
    {
        _deferral = taskInstance.GetDeferral();
        // Any other trigger brings no printer session to serve, so the deferral is released at
        // once.
        if (taskInstance.TriggerDetails is not PrintWorkflowVirtualPrinterTriggerDetails details)
        {
            _deferral.Complete();
            return;
        }

        // The handler is attached before Start, so it is in place when the session begins
        // delivering data.
        details.VirtualPrinterSession.VirtualPrinterDataAvailable += OnDataAvailable;
        details.VirtualPrinterSession.Start();
    }

    private void OnDataAvailable(PrintWorkflowVirtualPrinterSession sender, PrintWorkflowVirtualPrinterDataAvailableEventArgs args)
    {
        var status = PrintWorkflowSubmittedStatus.Failed;
        try
        {
            var pdf = ConvertToPdf(args);
            // The "N" format gives 32 hex digits with no dashes. The same id names both the PDF
            // and the JSON, which pairs them.
            var jobId = Guid.NewGuid().ToString("N");
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Oblevo", "NormeRen", "outbox");
            Directory.CreateDirectory(root);
            var pdfPath = Path.Combine(root, jobId + ".pdf");
            var pdfTemp = pdfPath + ".tmp";
            // Each file is written under a .tmp name and then moved onto its final name, so a
            // final name only ever holds complete content. The PDF is moved before the metadata is
            // written, so a .json appears only after its PDF exists.
            File.WriteAllBytes(pdfTemp, pdf);
            File.Move(pdfTemp, pdfPath, true);

            var metaPath = Path.Combine(root, jobId + ".json");
            var metaTemp = metaPath + ".tmp";
            var routeId = GetRouteId(sender.Printer.PrinterUri);
            var meta = JsonSerializer.Serialize(new
            {
                jobId,
                title = "Documento de Windows",
                copies = 1,
                printerId = (string?)null,
                routeId
            });
            File.WriteAllText(metaTemp, meta);
            File.Move(metaTemp, metaPath, true);
            status = PrintWorkflowSubmittedStatus.Succeeded;
        }
        catch (Exception)
        {
            // A conversion or write error stays in this handler: status is left as Failed, and the
            // job is completed with it below.
        }
        finally
        {
            // The job is always completed and the deferral released.
            args.CompleteJob(status);
            _deferral?.Complete();
        }
    }

    private static string? GetRouteId(Uri uri)
    {
        // For example, a URI with the matching scheme, host "route" and path "/abc" yields "abc".
        // A path of "/a/b", an empty path, another host or another scheme yields null.
        if (!uri.Scheme.Equals("quabevo", StringComparison.OrdinalIgnoreCase)) return null;
        var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return uri.Host.Equals("route", StringComparison.OrdinalIgnoreCase) && segments.Length == 1 ? segments[0] : null;
    }

    private static byte[] ConvertToPdf(PrintWorkflowVirtualPrinterDataAvailableEventArgs args)
    {
        var source = args.SourceContent;
        using var memory = new InMemoryRandomAccessStream();
        using var output = memory.GetOutputStreamAt(0);
        using var input = source.GetInputStream();

        if (source.ContentType.Equals("application/pdf", StringComparison.OrdinalIgnoreCase))
        {
            RandomAccessStream.CopyAsync(input, output).AsTask().GetAwaiter().GetResult();
        }
        else if (source.ContentType.Equals("application/oxps", StringComparison.OrdinalIgnoreCase))
        {
            var converter = args.GetPdlConverter(PrintWorkflowPdlConversionType.XpsToPdf);
            converter.ConvertPdlAsync(args.GetJobPrintTicket(), input, output).AsTask().GetAwaiter().GetResult();
        }
        else
        {
            throw new InvalidOperationException("Formato de impresion no compatible: " + source.ContentType);
        }

        output.FlushAsync().AsTask().GetAwaiter().GetResult();
        // The stream is rewound after the flush so the managed copy reads the converted data from
        // its start.
        memory.Seek(0);
        using var managed = memory.AsStreamForRead();
        using var target = new MemoryStream();
        managed.CopyTo(target);
        return target.ToArray();
    }
}
