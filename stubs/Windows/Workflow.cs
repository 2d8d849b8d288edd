// Stands in for Windows' print workflow for virtual printers (Windows.Graphics.Printing.Workflow).
// The print system starts a session for the virtual printer, delivers the printed document to the
// task, and reads the status the task completes the job with. XPS to PDF conversion is handed on
// to Debian's xpstopdf.
using System.Diagnostics;
using Windows.Devices.Printers;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Printing.Workflow;

public enum PrintWorkflowSubmittedStatus
{
    Succeeded,
    Canceled,
    Failed
}

public enum PrintWorkflowPdlConversionType
{
    XpsToPdf
}

public sealed class PrintWorkflowVirtualPrinterTriggerDetails(PrintWorkflowVirtualPrinterSession session)
{
    public PrintWorkflowVirtualPrinterSession VirtualPrinterSession { get; } = session;
}

public sealed class PrintWorkflowVirtualPrinterSession(IppPrintDevice printer)
{
    private bool _started;

    public IppPrintDevice Printer { get; } = printer;

    public event TypedEventHandler<PrintWorkflowVirtualPrinterSession, PrintWorkflowVirtualPrinterDataAvailableEventArgs>? VirtualPrinterDataAvailable;

    public void Start() => _started = true;

    /// <summary>
    /// Not a Windows member: the print system hands the started session its document.
    /// </summary>
    public void Deliver(PrintWorkflowVirtualPrinterDataAvailableEventArgs args)
    {
        if (!_started) throw new InvalidOperationException("La sesion de la impresora virtual no se ha iniciado.");
        VirtualPrinterDataAvailable?.Invoke(this, args);
    }
}

public sealed class PrintWorkflowVirtualPrinterDataAvailableEventArgs(PrintWorkflowPdlSourceContent sourceContent)
{
    public PrintWorkflowPdlSourceContent SourceContent { get; } = sourceContent;

    /// <summary>
    /// Not a Windows member: the status the task completed the job with, null until then.
    /// </summary>
    public PrintWorkflowSubmittedStatus? SubmittedStatus { get; private set; }

    public void CompleteJob(PrintWorkflowSubmittedStatus status) => SubmittedStatus = status;

    public WorkflowPrintTicket GetJobPrintTicket() => new();

    public PrintWorkflowPdlConverter GetPdlConverter(PrintWorkflowPdlConversionType conversionType) => new();
}

public sealed class PrintWorkflowPdlSourceContent(string contentType, string path)
{
    public string ContentType { get; } = contentType;

    public IInputStream GetInputStream() => new StreamAdapter(File.OpenRead(path), true);
}

public sealed class WorkflowPrintTicket;

public sealed class PrintWorkflowPdlConverter
{
    public AsyncAction ConvertPdlAsync(WorkflowPrintTicket printTicket, IInputStream inputStream, IOutputStream outputStream) =>
        new(ConvertAsync(inputStream.Stream, outputStream.Stream));

    private static async Task ConvertAsync(Stream input, Stream output)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        try
        {
            var xps = Path.Combine(folder.FullName, "document.oxps");
            var pdf = Path.Combine(folder.FullName, "document.pdf");
            using (var file = File.Create(xps)) await input.CopyToAsync(file);
            using var converter = Process.Start(new ProcessStartInfo("xpstopdf", $"\"{xps}\" \"{pdf}\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            })!;
            var error = await converter.StandardError.ReadToEndAsync();
            converter.WaitForExit();
            if (converter.ExitCode != 0) throw new InvalidOperationException("xpstopdf: " + error.Trim());
            using var converted = File.OpenRead(pdf);
            await converted.CopyToAsync(output);
        }
        finally
        {
            folder.Delete(true);
        }
    }
}
