/*
 * Tests IppProtocol's parsing and response building against messages assembled by Ipp, Text and
 * Int, which AirPrintBridgeTests also imports. Parse is checked for group delimiters, value types,
 * additional values, the trailing document and each malformed-input message. The response builders
 * are checked by parsing their output back, so the same Parse reads both requests and responses.
 * Every built message carries request id 42, and responses are expected to echo it.
 */
using System.Buffers.Binary;
using System.Text;
using Xunit;

namespace QuabeVo.Agent.Tests;

public class IppProtocolTests
{
    /// <summary>
    /// Builds an IPP message: header, then each (tag, name, value) in order, where a tag below 0x10
    /// is a group delimiter; the end tag and the document follow.
    /// </summary>
    internal static byte[] Ipp(ushort operation, (byte Tag, string Name, byte[] Value)[] attributes, byte[]? document = null, bool end = true)
    {
        // Version 2.0, then the operation as a big-endian 16-bit number, then request id 0,0,0,42.
        var output = new List<byte> { 2, 0, (byte)(operation >> 8), (byte)operation, 0, 0, 0, 42 };
        foreach (var (tag, name, value) in attributes)
        {
            output.Add(tag);
            // Delimiter tags are written as the bare tag byte, with no name or value.
            if (tag < 0x10) continue;
            var nameBytes = Encoding.UTF8.GetBytes(name);
            // Name and value each get a big-endian 16-bit length prefix, as in the IPP binary
            // encoding.
            output.AddRange([(byte)(nameBytes.Length >> 8), (byte)nameBytes.Length, .. nameBytes, (byte)(value.Length >> 8), (byte)value.Length, .. value]);
        }
        // With end set to false the end-of-attributes tag is left out, so a message can stop right
        // after a group.
        if (end) output.Add(0x03);
        output.AddRange(document ?? []);
        return output.ToArray();
    }

    internal static (byte, string, byte[]) Text(byte tag, string name, string value) => (tag, name, Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Tag 0x21 is the IPP integer type, and its value is written as four big-endian bytes.
    /// </summary>
    internal static (byte, string, byte[]) Int(string name, int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return (0x21, name, bytes);
    }

    [Fact]
    public void ParseReadsGroupsValueTypesAdditionalValuesAndTheDocument()
    {
        // Document-Format should be stored under its lower-case key, and the following empty-named
        // 0x49 value should join it as a second value. Tag 0x22 is a boolean, and the two-byte
        // integer odd should be kept as text.
        var body = Ipp(IppProtocol.PrintJob,
        [
            (0x01, "", []),
            Text(0x47, "attributes-charset", "utf-8"),
            Text(0x49, "Document-Format", "image/urf"),
            Text(0x49, "", "application/pdf"),
            (0x02, "", []),
            Int("copies", 3),
            (0x22, "fit", [1]),
            (0x21, "odd", [1, 2]),
        ], [9, 8, 7]);

        var request = IppProtocol.Parse(body);

        // Version 2.0 and request id 42 come straight from the Ipp header.
        Assert.Equal((2, 0, IppProtocol.PrintJob, 42), (request.MajorVersion, request.MinorVersion, request.OperationId, request.RequestId));
        Assert.Equal(new object[] { "image/urf", "application/pdf" }, request.Attributes["document-format"]);
        // StringAttribute returns the first of several values.
        Assert.Equal("image/urf", IppProtocol.StringAttribute(request, IppProtocol.DocumentFormatAttribute));
        Assert.Equal(3, IppProtocol.IntegerAttribute(request, "copies", 1));
        Assert.Equal(true, request.Attributes["fit"].Single());
        // An integer whose length is not 4 stays text, so it falls back.
        Assert.Equal(5, IppProtocol.IntegerAttribute(request, "odd", 5));
        Assert.Equal(1, IppProtocol.IntegerAttribute(request, "missing", 1));
        Assert.Equal(new byte[] { 9, 8, 7 }, request.Document);
        // A message that stops right after a group tag, with no end tag, still parses and has an
        // empty document.
        Assert.Empty(IppProtocol.Parse(Ipp(IppProtocol.ValidateJob, [(0x01, "", [])], end: false)).Document);
    }

    /// <summary>
    /// The bare eight-byte header fails as incomplete, while the same header plus one group tag
    /// parses. The next three cases cut an attribute inside its name length, inside its 9-byte name
    /// and inside its 5-byte value.
    /// </summary>
    public static TheoryData<byte[], string> MalformedRequests => new()
    {
        { [2, 0, 0, 2, 0, 0, 0, 1], "Solicitud IPP incompleta." },
        { [2, 0, 0, 2, 0, 0, 0, 1, 0x47, 0], "Atributo IPP invalido." },
        { [2, 0, 0, 2, 0, 0, 0, 1, 0x47, 0, 9, (byte)'a'], "Nombre IPP invalido." },
        { [2, 0, 0, 2, 0, 0, 0, 1, 0x47, 0, 1, (byte)'a', 0, 5, 1], "Valor IPP invalido." },
        // An additional value right after a group delimiter has no attribute to join.
        { Ipp(IppProtocol.PrintJob, [Text(0x47, "a", "x"), (0x02, "", []), Text(0x47, "", "y")]), "Atributo IPP sin nombre." },
    };

    [Theory]
    [MemberData(nameof(MalformedRequests))]
    public void ParseRejectsMalformedRequests(byte[] body, string message)
    {
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => IppProtocol.Parse(body)).Message);
    }

    [Fact]
    public void PrinterResponseDescribesTheRouteAndEchoesTheRequest()
    {
        var request = IppProtocol.Parse(Ipp(IppProtocol.GetPrinterAttributes, [(0x01, "", [])]));
        var route = new PrintRoute("r1", "Caja", "agent:PDF", "PDF", "Agente", "Centro", true, true);

        var response = IppProtocol.CreatePrinterResponse(request, route, "ipp://host:8631/ipp/r1");
        var parsed = IppProtocol.Parse(response);

        Assert.Equal((IppProtocol.SuccessfulOk, 42), (parsed.OperationId, parsed.RequestId));
        // The response ends with the end-of-attributes tag.
        Assert.Equal(0x03, response.Last());
        Assert.Equal("Caja", IppProtocol.StringAttribute(parsed, "printer-name"));
        // printer-info is built from the route's printer name, PDF.
        Assert.Equal("QuabeVo - PDF", IppProtocol.StringAttribute(parsed, "printer-info"));
        // printer-more-info reuses the printer URI with http in place of ipp.
        Assert.Equal("http://host:8631/ipp/r1", IppProtocol.StringAttribute(parsed, "printer-more-info"));
        // These are Print-Job, Validate-Job and Get-Printer-Attributes.
        Assert.Equal(new object[] { 2, 4, 11 }, parsed.Attributes["operations-supported"]);
        Assert.Equal(new object[] { "application/pdf", "image/urf" }, parsed.Attributes["document-format-supported"]);
        Assert.Equal("utf-8", IppProtocol.StringAttribute(parsed, "attributes-charset"));
    }

    [Fact]
    public void SimpleResponseCarriesTheStatusAndTheJobOnlyWhenGiven()
    {
        var request = IppProtocol.Parse(Ipp(IppProtocol.PrintJob, [(0x01, "", [])]));

        // Job id and URI are optional; when they are given, the response also reports job-state 3.
        var accepted = IppProtocol.Parse(IppProtocol.CreateSimpleResponse(request, IppProtocol.SuccessfulOk, 7, "urn:uuid:x"));
        var refused = IppProtocol.Parse(IppProtocol.CreateSimpleResponse(request, IppProtocol.ClientErrorNotFound));

        Assert.Equal(7, IppProtocol.IntegerAttribute(accepted, "job-id", 0));
        Assert.Equal("urn:uuid:x", IppProtocol.StringAttribute(accepted, "job-uri"));
        Assert.Equal(3, IppProtocol.IntegerAttribute(accepted, "job-state", 0));
        Assert.Equal((IppProtocol.ClientErrorNotFound, 42), (refused.OperationId, refused.RequestId));
        // Without a job id, no job attributes are written.
        Assert.False(refused.Attributes.ContainsKey("job-id"));
    }
}
