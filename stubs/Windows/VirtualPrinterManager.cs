// Stands in for Windows' virtual printer manager (Windows.Devices.Printers). Each installed virtual
// printer is a small JSON record in one folder under CommonApplicationData.
using System.Text.Json;
using Windows.Foundation;

namespace Windows.Devices.Printers;

public static class VirtualPrinterManager
{
    private static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Windows", "VirtualPrinters");

    public static IReadOnlyList<string> FindAllVirtualPrinters() =>
        Directory.Exists(DirectoryPath)
            ? Directory.GetFiles(DirectoryPath, "*.json").Select(path => Read(path).PrinterName).ToList()
            : [];

    public static AsyncOperation<VirtualPrinterInstallationResult> InstallVirtualPrinterAsync(VirtualPrinterInstallationParameters parameters)
    {
        var path = RecordPath(parameters.PrinterName);
        if (File.Exists(path))
            return new(Task.FromResult(new VirtualPrinterInstallationResult(VirtualPrinterInstallationStatus.PrinterAlreadyInstalled)));
        Directory.CreateDirectory(DirectoryPath);
        File.WriteAllText(path, JsonSerializer.Serialize(parameters));
        return new(Task.FromResult(new VirtualPrinterInstallationResult(VirtualPrinterInstallationStatus.InstallationSucceeded)));
    }

    public static AsyncOperation<bool> RemoveVirtualPrinterAsync(string printerName)
    {
        var path = RecordPath(printerName);
        var existed = File.Exists(path);
        File.Delete(path);
        return new(Task.FromResult(existed));
    }

    /// <summary>
    /// Not a Windows member: the print system's own lookup, used by the VirtualPrinterHost stand-in.
    /// </summary>
    public static VirtualPrinterInstallationParameters? Find(string printerName)
    {
        var path = RecordPath(printerName);
        return File.Exists(path) ? Read(path) : null;
    }

    private static string RecordPath(string printerName) =>
        Path.Combine(DirectoryPath, Uri.EscapeDataString(printerName) + ".json");

    private static VirtualPrinterInstallationParameters Read(string path) =>
        JsonSerializer.Deserialize<VirtualPrinterInstallationParameters>(File.ReadAllText(path))!;
}

public sealed class VirtualPrinterInstallationParameters
{
    public string PrinterName { get; set; } = "";
    public Uri? PrinterUri { get; set; }
    public string EntryPoint { get; set; } = "";
    public List<VirtualPrinterSupportedFormat> SupportedInputFormats { get; set; } = [];
}

public sealed class VirtualPrinterSupportedFormat(string contentType, string maxSupportedVersion)
{
    public string ContentType { get; } = contentType;
    public string MaxSupportedVersion { get; } = maxSupportedVersion;
}

public sealed class VirtualPrinterInstallationResult(VirtualPrinterInstallationStatus status)
{
    public VirtualPrinterInstallationStatus Status { get; } = status;
}

public enum VirtualPrinterInstallationStatus
{
    InstallationSucceeded,
    PrinterAlreadyInstalled
}

public sealed class IppPrintDevice(Uri printerUri)
{
    public Uri PrinterUri { get; } = printerUri;
}
