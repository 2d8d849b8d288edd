/*
 * Runs the real worker against a fake broker and the machine's CUPS queue named PDF. It covers the
 * heartbeat, a claim-download-print-complete round, a hash mismatch, and a completion the broker
 * first refuses. Broker scripts each endpoint: routes always return the single Route, claims hand
 * out queued jobs and then 204, the PDF endpoint always serves Machine.Pdf, and completions take
 * queued statuses. Prints are counted with lpstat before and after each run, so one print shows as
 * a rise of exactly one.
 */
using System.Security.Cryptography;
using Xunit;

namespace QuabeVo.Agent.Tests;

[Collection("Machine")]
public class PrintWorkerTests
{
    /// <summary>
    /// The printer id agente-1:PDF pairs the agent id that Machine.Reset stores with the CUPS queue
    /// PDF.
    /// </summary>
    private const string Route = """[{"routeId":"caja","name":"Caja","printerId":"agente-1:PDF","printerName":"PDF","agentName":"vm","branchName":"Centro","enabled":true,"isOnline":true}]""";

    /// <summary>
    /// pdfSha256 is the upper-case hex SHA-256 of the given bytes, with the dashes removed. Passing
    /// bytes other than Machine.Pdf makes the claimed hash disagree with what the broker serves.
    /// </summary>
    private static string Claim(string jobId, byte[] pdf) =>
        $$"""{"jobId":"{{jobId}}","printerId":"agente-1:PDF","windowsName":"PDF","title":"Prueba","fileName":"{{jobId}}.pdf","pdfSha256":"{{BitConverter.ToString(SHA256.Create().ComputeHash(pdf)).Replace("-", "")}}","copies":2,"paperWidthMm":null,"attempt":1}""";

    /// <summary>
    /// A broker that hands out the given claims once each, serves Machine.Pdf, and answers complete with
    /// the given statuses in turn (204 once they run out).
    /// </summary>
    private static FakeBroker Broker(Queue<string> claims, params int[] completeStatuses)
    {
        var completes = new Queue<int>(completeStatuses);
        // The broker's serve loop awaits each request before taking the next, so this handler and
        // its queues are never run concurrently.
        return new FakeBroker(call => call.Route switch
        {
            "GET /api/agent/routes" => (200, Route),
            "POST /api/agent/jobs/claim" => claims.Count > 0 ? (200, claims.Dequeue()) : (204, null),
            var route when route.EndsWith("/pdf") => (200, Machine.Pdf),
            var route when route.EndsWith("/complete") => (completes.Count > 0 ? completes.Dequeue() : 204, null),
            _ => (204, null),
        });
    }

    [Fact]
    public async Task ServiceSendsItsPrintersFetchesRoutesAndReportsConnected()
    {
        using var broker = Broker(new Queue<string>());
        Machine.Reset(broker.Url);

        // Waits until the status file reports Conectado, or until 30 seconds pass.
        await Machine.RunWorkerUntil(() => MachineAgentStore.ReadStatus()?.Message == "Conectado");

        var heartbeat = broker.Calls.First(call => call.Route == "POST /api/agent/heartbeat");
        Assert.Contains("\"windowsName\":\"PDF\",\"isDefault\":true", heartbeat.Text);
        Assert.Contains("\"agentName\":\"Agente de prueba\"", heartbeat.Text);
        // The heartbeat authenticates with the agent id and the plain secret, which Reset stored
        // in protected form.
        Assert.Equal("Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("agente-1:" + Machine.Secret)), heartbeat.Authorization);
        Assert.Contains("GET /api/agent/routes", broker.Routes());
        var status = MachineAgentStore.ReadStatus()!;
        Assert.True(status.Connected);
        Assert.Equal(("demo", "Agente de prueba"), (status.TenantKey, status.AgentName));
        Assert.Contains(new PrinterRegistration("PDF", true), status.Printers);
    }

    [Fact]
    public async Task ClaimedJobIsDownloadedPrintedAndConfirmed()
    {
        using var broker = Broker(new Queue<string>([Claim("j-ok", Machine.Pdf)]));
        Machine.Reset(broker.Url);
        var printed = Machine.PrintedJobs();

        await Machine.RunWorkerUntil(() => broker.Routes().Contains("POST /api/agent/jobs/j-ok/complete"));

        Assert.Contains("GET /api/agent/jobs/j-ok/pdf", broker.Routes());
        Assert.Equal(printed + 1, Machine.PrintedJobs());
        // The journal is emptied once the job is confirmed.
        Assert.Empty(new MachineJobJournal().GetAll());
        Assert.Equal("Impreso: Prueba", MachineAgentStore.ReadStatus()!.Message);
    }

    [Fact]
    public async Task PdfWhoseHashDoesNotMatchIsReportedFailedAndNeverPrinted()
    {
        using var broker = Broker(new Queue<string>([Claim("j-bad", [1, 2, 3])]));
        Machine.Reset(broker.Url);
        var printed = Machine.PrintedJobs();

        await Machine.RunWorkerUntil(() => broker.Routes().Contains("POST /api/agent/jobs/j-bad/fail"));

        // The job is reported failed with a reason that mentions the signature mismatch.
        Assert.Contains("no coincide con su firma", broker.Calls.Single(call => call.Route.EndsWith("/fail")).Text);
        Assert.DoesNotContain("POST /api/agent/jobs/j-bad/complete", broker.Routes());
        Assert.Equal(printed, Machine.PrintedJobs());
    }

    [Fact]
    public async Task JobPrintedButNotConfirmedIsConfirmedOnALaterRoundWithoutASecondPrint()
    {
        // The first completion is answered 500 and later ones 204.
        using var broker = Broker(new Queue<string>([Claim("j-lost", Machine.Pdf)]), 500);
        Machine.Reset(broker.Url);
        var printed = Machine.PrintedJobs();

        await Machine.RunWorkerUntil(() => broker.Routes().Count(route => route.EndsWith("j-lost/complete")) == 2);

        Assert.Equal(2, broker.Routes().Count(route => route.EndsWith("j-lost/complete")));
        Assert.DoesNotContain("POST /api/agent/jobs/j-lost/fail", broker.Routes());
        // The retry confirms the job without a second print, since the queue grew by exactly one.
        Assert.Equal(printed + 1, Machine.PrintedJobs());
        Assert.Empty(new MachineJobJournal().GetAll());
    }
}
