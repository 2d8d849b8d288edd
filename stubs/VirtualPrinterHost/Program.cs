// Stands in for the Windows print system's part in printing to a virtual printer: finds the
// installed virtual printer, creates its entry point class, runs it with a session for the
// printer's URI, delivers the document and prints the status the task completed the job with.
// Usage: VirtualPrinterHost "<virtual printer name>" <file.pdf|file.oxps>
using Windows.ApplicationModel.Background;
using Windows.Devices.Printers;
using Windows.Graphics.Printing.Workflow;

if (args.Length != 2)
{
    Console.Error.WriteLine("Uso: VirtualPrinterHost \"<impresora virtual>\" <archivo.pdf|archivo.oxps>");
    return 2;
}

var printer = VirtualPrinterManager.Find(args[0]);
if (printer?.PrinterUri is null)
{
    Console.Error.WriteLine($"La impresora virtual '{args[0]}' no esta instalada.");
    return 1;
}

var contentType = Path.GetExtension(args[1]).ToLowerInvariant() switch
{
    ".pdf" => "application/pdf",
    ".oxps" or ".xps" => "application/oxps",
    _ => "application/octet-stream",
};
var taskType = Type.GetType(printer.EntryPoint + ", QuabeVo.VirtualPrinter.Tasks", true)!;
var task = (IBackgroundTask)Activator.CreateInstance(taskType)!;
var session = new PrintWorkflowVirtualPrinterSession(new IppPrintDevice(printer.PrinterUri));
var instance = new BackgroundTaskInstance(new PrintWorkflowVirtualPrinterTriggerDetails(session));
task.Run(instance);

var document = new PrintWorkflowVirtualPrinterDataAvailableEventArgs(new PrintWorkflowPdlSourceContent(contentType, Path.GetFullPath(args[1])));
session.Deliver(document);
await instance.Deferral.Completed.WaitAsync(TimeSpan.FromMinutes(2));
Console.WriteLine($"{args[0]}: {document.SubmittedStatus}");
return document.SubmittedStatus == PrintWorkflowSubmittedStatus.Succeeded ? 0 : 1;
