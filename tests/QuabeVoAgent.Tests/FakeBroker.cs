using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace QuabeVo.Agent.Tests;

/// <summary>
/// Tests that use the machine's data folder, the CUPS queue or port 8631 run one at a time.
/// </summary>
[CollectionDefinition("Machine", DisableParallelization = true)]
public class MachineCollection;

internal sealed record BrokerCall(string Route, byte[] Body, string? Authorization)
{
    public string Text => Encoding.UTF8.GetString(Body);
}

/// <summary>
/// A broker on 127.0.0.1 that records each call and answers with the handler's status and body:
/// a string is sent as JSON, bytes as a PDF.
/// </summary>
internal sealed class FakeBroker : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<BrokerCall, (int Status, object? Body)> _handler;

    public FakeBroker(Func<BrokerCall, (int Status, object? Body)> handler)
    {
        _handler = handler;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }
    public List<BrokerCall> Calls { get; } = [];

    public List<string> Routes()
    {
        lock (Calls) return Calls.Select(call => call.Route).ToList();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            var call = new BrokerCall($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath}", body.ToArray(), context.Request.Headers["Authorization"]);
            lock (Calls) Calls.Add(call);
            var (status, answer) = _handler(call);
            context.Response.StatusCode = status;
            var bytes = answer as byte[] ?? Encoding.UTF8.GetBytes(answer as string ?? "");
            context.Response.ContentType = answer is byte[] ? "application/pdf" : "application/json";
            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

internal static class Machine
{
    public const string Secret = "secreto";

    /// <summary>
    /// A one-page white Apple Raster document, and the PDF the agent makes of it.
    /// </summary>
    public static readonly byte[] Raster = AppleRasterConverterTests.Raster(1, AppleRasterConverterTests.Page(8, 0, 1, 1), [0x00, 0x80]);
    public static readonly byte[] Pdf = AppleRasterConverter.ToPdf(Raster);

    public static PrintRoute Route(string name, bool enabled = true) => new("caja", name, "agente-1:PDF", "PDF", "vm", "Centro", enabled, true);

    /// <summary>
    /// Empties the machine's data folder and, given a broker, stores a pairing with it.
    /// </summary>
    public static AgentConfig Reset(string? brokerUrl = null)
    {
        if (Directory.Exists(MachineAgentStore.DirectoryPath)) Directory.Delete(MachineAgentStore.DirectoryPath, true);
        var config = new AgentConfig(brokerUrl ?? "http://127.0.0.1:9", "agente-1", MachineAgentStore.ProtectSecret(Secret), "demo", 1, "Centro", "Agente de prueba");
        if (brokerUrl is not null) MachineAgentStore.Save(config);
        return config;
    }

    /// <summary>
    /// Runs the service's worker, as the host does, until the condition holds or time runs out.
    /// </summary>
    public static async Task RunWorkerUntil(Func<bool> done, int seconds = 30)
    {
        using var worker = new UniversalPrintWorker(NullLogger<UniversalPrintWorker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        for (var waited = 0; !done() && waited < seconds * 10; waited++) await Task.Delay(100);
        await worker.StopAsync(CancellationToken.None);
    }

    /// <summary>
    /// How many jobs the CUPS queue PDF has been given, finished or not.
    /// </summary>
    public static int PrintedJobs()
    {
        using var lpstat = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("lpstat", "-W all -o PDF")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        var output = lpstat.StandardOutput.ReadToEnd();
        lpstat.WaitForExit();
        return output.Split('\n').Count(line => line.StartsWith("PDF-"));
    }
}
