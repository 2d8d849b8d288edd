/*
 * Drives the AirPrint bridge end to end over real HTTP on port 8631. A fake broker accepts every
 * submission with 202, and the bridge is started and given two routes. IPP requests built by the
 * IppProtocolTests helpers are posted, and their replies are parsed. Accepted Print-Job requests
 * must reach the broker as PDF bodies, refused ones must not, and a later UpdateRoutes call must
 * switch the credentials used for submission. The Machine collection keeps this test from running
 * alongside others that use the same port and data folder.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static QuabeVo.Agent.Tests.IppProtocolTests;

namespace QuabeVo.Agent.Tests;

[Collection("Machine")]
public class AirPrintBridgeTests
{
    private static readonly HttpClient Http = new();

    private static async Task<IppRequest> SendAsync(string routeId, ushort operation, (byte, string, byte[])[] attributes, byte[]? document = null)
    {
        // Every request opens with the operation-attributes group (tag 0x01) and the
        // attributes-charset attribute (tag 0x47), then the caller's attributes. The Ipp helper
        // fixes the request id at 42, which the assertions expect the bridge to echo.
        var content = new ByteArrayContent(Ipp(operation, [(0x01, "", []), Text(0x47, "attributes-charset", "utf-8"), .. attributes], document));
        content.Headers.ContentType = new MediaTypeHeaderValue(IppProtocol.ResponseContentType);
        using var response = await Http.PostAsync("http://127.0.0.1:8631/ipp/" + routeId, content);
        // Even refusals must be labelled with the IPP media type. The body is then read with the
        // same Parse used for requests, so OperationId holds the response status.
        Assert.Equal(IppProtocol.ResponseContentType, response.Content.Headers.ContentType!.MediaType);
        return IppProtocol.Parse(await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task BridgeAnswersIppClientsAndSendsTheirPdfAndAppleRasterDocumentsToTheBroker()
    {
        using var broker = new FakeBroker(call => (202, null));
        // Reset clears the data folder and saves no pairing when given no broker; the with
        // expression swaps in the fake broker's URL.
        var config = Machine.Reset() with { ApiBaseUrl = broker.Url };
        using var stop = new CancellationTokenSource();
        using var bridge = new AirPrintBridge(new QuabeVoApiClient(), NullLogger.Instance);
        bridge.Start(stop.Token);
        // The secret is passed in plain form beside the config. Machine.Route always uses the id
        // caja, so the disabled second route is given its own id.
        bridge.UpdateRoutes(config, Machine.Secret,
        [
            Machine.Route("Caja"),
            Machine.Route("Bodega", false) with { RouteId = "bodega" },
        ]);
        var (raster, pdf) = (Machine.Raster, Machine.Pdf);

        var printer = await SendAsync("caja", IppProtocol.GetPrinterAttributes, []);
        var validated = await SendAsync("caja", IppProtocol.ValidateJob, [Text(0x49, "document-format", "application/pdf")]);
        // Tag 0x42 is a name value and 0x02 opens the job-attributes group, so copies=3 travels as
        // a job attribute; the broker body later shows title Factura and 3 copies.
        var printedPdf = await SendAsync("caja", IppProtocol.PrintJob, [Text(0x49, "document-format", "application/pdf"), Text(0x42, "job-name", "Factura"), (0x02, "", []), Int("copies", 3)], pdf);
        // With no job-name or copies, the raster job reaches the broker as Documento iPhone with
        // one copy.
        var printedRaster = await SendAsync("caja", IppProtocol.PrintJob, [Text(0x49, "document-format", "image/urf")], raster);

        Assert.Equal((IppProtocol.SuccessfulOk, 42), (printer.OperationId, printer.RequestId));
        Assert.Equal("Caja", IppProtocol.StringAttribute(printer, "printer-name"));
        Assert.Equal("ipp://127.0.0.1:8631/ipp/caja", IppProtocol.StringAttribute(printer, "printer-uri-supported"));
        Assert.Equal(IppProtocol.SuccessfulOk, validated.OperationId);
        Assert.All([printedPdf, printedRaster], response => Assert.NotEqual(0, IppProtocol.IntegerAttribute(response, "job-id", 0)));
        var submitted = broker.Calls.Select(call => call.Text).ToList();
        Assert.Equal(2, submitted.Count);
        Assert.Contains("\"title\":\"Factura\",\"copies\":3,\"printerId\":null,\"routeId\":\"caja\"", submitted[0]);
        Assert.Contains("\"title\":\"Documento iPhone\",\"copies\":1,\"printerId\":null,\"routeId\":\"caja\"", submitted[1]);
        // Both bodies hold an image PDF: Machine.Pdf is itself the converted one-page raster, and
        // the URF upload is converted before submission.
        Assert.All(submitted, body => Assert.Contains("/Subtype /Image", body));
        // A plain GET on the route's URL answers with a page naming the route and its destination
        // printer.
        Assert.Contains("Impresora virtual: Caja. Destino: PDF.", await Http.GetStringAsync("http://127.0.0.1:8631/ipp/caja"));

        // Refusals: an unknown or disabled route, another document format, an unknown operation.
        var unknown = await SendAsync("nada", IppProtocol.GetPrinterAttributes, []);
        Assert.Equal((IppProtocol.ClientErrorNotFound, 42), (unknown.OperationId, unknown.RequestId));
        // A disabled route is answered exactly like one that does not exist.
        Assert.Equal(IppProtocol.ClientErrorNotFound, (await SendAsync("bodega", IppProtocol.PrintJob, [], pdf)).OperationId);
        Assert.Equal(IppProtocol.ClientErrorDocumentFormatNotSupported, (await SendAsync("caja", IppProtocol.PrintJob, [Text(0x49, "document-format", "text/plain")], [1])).OperationId);
        // Operation 0x000a is not among the three the printer advertises (2, 4 and 11).
        Assert.Equal(IppProtocol.ServerErrorOperationNotSupported, (await SendAsync("caja", 0x000a, [])).OperationId);
        // None of the four refusals reaches the broker.
        Assert.Equal(2, broker.Calls.Count);

        // A new pairing with the same routes: submissions carry the new agent's credentials.
        bridge.UpdateRoutes(config with { AgentId = "agente-2" }, "nuevo", [Machine.Route("Caja")]);
        // This Print-Job has no document-format attribute and is still accepted and forwarded, as
        // broker.Calls[2] shows.
        await SendAsync("caja", IppProtocol.PrintJob, [], pdf);
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("agente-2:nuevo")), broker.Calls[2].Authorization);
        stop.Cancel();
    }
}
