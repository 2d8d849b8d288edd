/*
 * Decodes binary IPP request bodies into an IppRequest and encodes the replies a print server
 * sends back, with all integers in big-endian order. Parse walks the attribute groups and collects
 * each value under its attribute name. Whatever follows the end tag becomes the document bytes.
 * Both response builders start from a header that echoes the request's version and request id,
 * then add an operation group, any further groups and an end tag. Every attribute is written
 * through WriteValue.
 */
using System.Buffers.Binary;

namespace QuabeVo.Agent;

/// <summary>
/// Document holds the bytes after the end-of-attributes tag. Attributes keeps every value of an
/// attribute in arrival order, typed by Parse as int, bool or string.
/// </summary>
internal sealed record IppRequest(
    byte MajorVersion,
    byte MinorVersion,
    ushort OperationId,
    int RequestId,
    IReadOnlyDictionary<string, List<object>> Attributes,
    byte[] Document);

/// <summary>
/// Each member equals the matching operation id in IppProtocol, so a parsed OperationId can be cast
/// straight to this enum.
/// </summary>
internal enum IppOperation : ushort
{
    PrintJob = IppProtocol.PrintJob,
    ValidateJob = IppProtocol.ValidateJob,
    GetPrinterAttributes = IppProtocol.GetPrinterAttributes
}

internal static class IppProtocol
{
    public const string DocumentFormatAttribute = "document-format";
    public const string PdfDocumentFormat = "application/pdf";
    public const string AppleRasterDocumentFormat = "image/urf";
    public const string ResponseContentType = "application/ipp";

    public const ushort PrintJob = 0x0002;
    public const ushort ValidateJob = 0x0004;
    public const ushort GetPrinterAttributes = 0x000b;

    /// <summary>
    /// Status codes written into the response header; IPP groups client errors as 0x04xx and server
    /// errors as 0x05xx.
    /// </summary>
    public const ushort SuccessfulOk = 0x0000;
    public const ushort ClientErrorBadRequest = 0x0400;
    public const ushort ClientErrorNotFound = 0x0406;
    public const ushort ClientErrorDocumentFormatNotSupported = 0x040a;
    public const ushort ServerErrorOperationNotSupported = 0x0501;

    /// <summary>
    /// Throws InvalidOperationException when the header is too short or when any length field would
    /// run past the end of the body.
    /// </summary>
    public static IppRequest Parse(byte[] body)
    {
        // The header is eight bytes (two version bytes, a two-byte operation id, a four-byte
        // request id), plus at least one tag byte. For example, 02 00 00 0B 00 00 00 01 parses as
        // version 2.0, operation 0x000b and request id 1.
        if (body.Length < 9)
        {
            throw new InvalidOperationException("Solicitud IPP incompleta.");
        }

        var operation = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(2, 2));
        var requestId = BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(4, 4));
        var attributes = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
        var offset = 8;
        string? currentName = null;

        while (offset < body.Length)
        {
            var tag = body[offset++];
            // 0x03 is the end-of-attributes tag, and offset now points at the first document byte.
            if (tag == 0x03)
            {
                break;
            }
            // Tags up to 0x0f are group delimiters, such as 0x01 for operation attributes or 0x02
            // for job attributes. Clearing the name stops an additional value from attaching to an
            // attribute of the previous group.
            if (tag <= 0x0f)
            {
                currentName = null;
                continue;
            }
            if (offset + 2 > body.Length)
            {
                throw new InvalidOperationException("Atributo IPP invalido.");
            }
            var nameLength = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(offset, 2));
            offset += 2;
            // This check also reserves room for the two-byte value length read below, so that read
            // cannot run off the end.
            if (offset + nameLength + 2 > body.Length)
            {
                throw new InvalidOperationException("Nombre IPP invalido.");
            }
            // A zero name length marks an additional value of the previous attribute. In that case
            // currentName is kept and the value is appended to that attribute's list.
            if (nameLength > 0)
            {
                currentName = System.Text.Encoding.UTF8.GetString(body, offset, nameLength);
                offset += nameLength;
            }
            if (currentName is null)
            {
                throw new InvalidOperationException("Atributo IPP sin nombre.");
            }
            var valueLength = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(offset, 2));
            offset += 2;
            if (offset + valueLength > body.Length)
            {
                throw new InvalidOperationException("Valor IPP invalido.");
            }
            // Integers (0x21) and enums (0x23) of exactly four bytes become int, and a one-byte
            // boolean (0x22) becomes bool; every other tag is decoded as UTF-8 text. For example,
            // tag 0x21 with name "copies" and value bytes 00 00 00 02 yields the int 2.
            var value = tag switch
            {
                0x21 or 0x23 when valueLength == 4 => (object)BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(offset, 4)),
                0x22 when valueLength == 1 => body[offset] != 0,
                _ => System.Text.Encoding.UTF8.GetString(body, offset, valueLength)
            };
            offset += valueLength;
            if (!attributes.TryGetValue(currentName, out var values))
            {
                attributes[currentName] = values = [];
            }
            values.Add(value);
        }

        // Without an end tag, offset equals body.Length and the document is empty. The version
        // bytes are kept so that the response header can echo them.
        return new IppRequest(body[0], body[1], operation, requestId, attributes, body[offset..]);
    }

    /// <summary>
    /// Answers a printer-attributes query with a fixed capability set. Only the URI, names,
    /// location and uuid vary with the route and printerUri.
    /// </summary>
    public static byte[] CreatePrinterResponse(IppRequest request, PrintRoute route, string printerUri)
    {
        using var output = CreateResponseHeader(request, SuccessfulOk);

        WriteOperationAttributes(output);
        output.WriteByte(0x04); // printer-attributes-tag
        WriteString(output, 0x45, "printer-uri-supported", printerUri);
        WriteString(output, 0x44, "uri-authentication-supported", "none");
        WriteString(output, 0x44, "uri-security-supported", "none");
        WriteString(output, 0x42, "printer-name", route.Name);
        WriteString(output, 0x41, "printer-info", $"QuabeVo - {route.PrinterName}");
        WriteString(output, 0x41, "printer-location", route.BranchName ?? route.AgentName);
        WriteString(output, 0x41, "printer-make-and-model", "QuabeVo AirPrint Bridge");
        WriteString(output, 0x45, "printer-more-info", printerUri.Replace("ipp://", "http://", StringComparison.OrdinalIgnoreCase));
        WriteString(output, 0x45, "printer-uuid", "urn:uuid:" + AirPrintBridge.RouteUuid(route.RouteId));
        WriteString(output, 0x42, "printer-dns-sd-name", route.Name);
        WriteString(output, 0x41, "printer-device-id", "MFG:OBLEVO;MDL:QuabeVo AirPrint Bridge;CMD:PDF,URF;");
        WriteInteger(output, 0x23, "printer-state", 3); // idle
        WriteString(output, 0x44, "printer-state-reasons", "none");
        WriteBoolean(output, "printer-is-accepting-jobs", true);
        WriteInteger(output, 0x21, "queued-job-count", 0);
        WriteStrings(output, 0x44, "ipp-versions-supported", ["1.1", "2.0"]);
        WriteIntegers(output, 0x23, "operations-supported", [PrintJob, ValidateJob, GetPrinterAttributes]);
        WriteString(output, 0x47, "charset-configured", "utf-8");
        WriteString(output, 0x47, "charset-supported", "utf-8");
        WriteString(output, 0x48, "natural-language-configured", "es-sv");
        WriteString(output, 0x48, "generated-natural-language-supported", "es-sv");
        WriteString(output, 0x49, "document-format-default", "application/pdf");
        WriteStrings(output, 0x49, "document-format-supported", ["application/pdf", "image/urf"]);
        WriteStrings(output, 0x44, "urf-supported", ["V1.4", "W8", "SRGB24", "CP1", "RS300"]);
        WriteString(output, 0x44, "compression-supported", "none");
        WriteBoolean(output, "multiple-document-jobs-supported", false);
        WriteBoolean(output, "color-supported", true);
        WriteStrings(output, 0x44, "job-creation-attributes-supported", ["copies", "media", "orientation-requested", "print-color-mode", "sides"]);
        WriteString(output, 0x44, "pdl-override-supported", "not-attempted");
        WriteInteger(output, 0x21, "copies-default", 1);
        WriteRange(output, "copies-supported", 1, 20);
        WriteString(output, 0x44, "media-default", "na_letter_8.5x11in");
        WriteStrings(output, 0x44, "media-supported", ["na_letter_8.5x11in", "iso_a4_210x297mm"]);
        WriteStrings(output, 0x44, "media-ready", ["na_letter_8.5x11in", "iso_a4_210x297mm"]);
        WriteString(output, 0x44, "print-color-mode-default", "color");
        WriteStrings(output, 0x44, "print-color-mode-supported", ["monochrome", "color"]);
        WriteString(output, 0x44, "sides-default", "one-sided");
        WriteString(output, 0x44, "sides-supported", "one-sided");
        // In IPP enum values, orientation 3 and 4 are portrait and landscape, and print quality 3,
        // 4 and 5 are draft, normal and high.
        WriteInteger(output, 0x23, "orientation-requested-default", 3);
        WriteIntegers(output, 0x23, "orientation-requested-supported", [3, 4]);
        WriteInteger(output, 0x23, "print-quality-default", 4);
        WriteIntegers(output, 0x23, "print-quality-supported", [3, 4, 5]);
        WriteResolution(output, "printer-resolution-default", 300, 300);
        WriteResolution(output, "printer-resolution-supported", 300, 300);
        WriteString(output, 0x44, "output-bin-default", "face-down");
        WriteString(output, 0x44, "output-bin-supported", "face-down");
        WriteString(output, 0x44, "media-source-supported", "auto");
        WriteString(output, 0x44, "media-type-supported", "stationery");
        WriteInteger(output, 0x23, "finishings-default", 3);
        WriteInteger(output, 0x23, "finishings-supported", 3);
        WriteInteger(output, 0x21, "pages-per-minute", 10);
        WriteStrings(output, 0x44, "printer-kind", ["document"]);

        output.WriteByte(0x03);
        return output.ToArray();
    }

    /// <summary>
    /// Builds a reply that carries only a status. When jobId is given, it also adds a job group
    /// describing the accepted job.
    /// </summary>
    public static byte[] CreateSimpleResponse(IppRequest request, ushort status, int? jobId = null, string? jobUri = null)
    {
        using var output = CreateResponseHeader(request, status);
        WriteOperationAttributes(output);
        if (jobId.HasValue)
        {
            output.WriteByte(0x02);
            WriteInteger(output, 0x21, "job-id", jobId.Value);
            WriteString(output, 0x45, "job-uri", jobUri ?? $"urn:uuid:{Guid.NewGuid()}");
            WriteInteger(output, 0x23, "job-state", 3);
            WriteString(output, 0x44, "job-state-reasons", "none");
        }
        output.WriteByte(0x03);
        return output.ToArray();
    }

    public static string? StringAttribute(IppRequest request, string name)
    {
        // Returns the first string value and skips any int or bool values. A missing attribute, or
        // one with no string value, gives null.
        return request.Attributes.TryGetValue(name, out var values) ? values.OfType<string>().FirstOrDefault() : null;
    }

    public static int IntegerAttribute(IppRequest request, string name, int fallback)
    {
        // Enums also parse as int, so attributes tagged 0x21 or 0x23 both qualify. The fallback
        // covers a missing attribute and one holding only text or booleans, such as an integer
        // sent with the wrong length.
        return request.Attributes.TryGetValue(name, out var values) ? values.OfType<int>().FirstOrDefault(fallback) : fallback;
    }

    /// <summary>
    /// The caller owns and disposes the returned stream. Its position is at the end, ready for the
    /// attribute groups.
    /// </summary>
    private static MemoryStream CreateResponseHeader(IppRequest request, ushort status)
    {
        var output = new MemoryStream();
        output.WriteByte(request.MajorVersion);
        output.WriteByte(request.MinorVersion);
        WriteUInt16(output, status);
        WriteInt32(output, request.RequestId);
        return output;
    }

    private static void WriteOperationAttributes(Stream stream)
    {
        // Opens the operation-attributes group; attributes-charset and attributes-natural-language
        // must come first in it.
        stream.WriteByte(0x01);
        WriteString(stream, 0x47, "attributes-charset", "utf-8");
        WriteString(stream, 0x48, "attributes-natural-language", "es-sv");
    }

    private static void WriteString(Stream stream, byte tag, string name, string value)
    {
        WriteValue(stream, tag, name, System.Text.Encoding.UTF8.GetBytes(value));
    }

    private static void WriteStrings(Stream stream, byte tag, string name, IReadOnlyList<string> values)
    {
        // Only the first value carries the name, and later ones use an empty name. Parse folds
        // that additional-value form back into one list.
        for (var index = 0; index < values.Count; index++)
        {
            WriteValue(stream, tag, index == 0 ? name : string.Empty, System.Text.Encoding.UTF8.GetBytes(values[index]));
        }
    }

    private static void WriteInteger(Stream stream, byte tag, string name, int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        WriteValue(stream, tag, name, bytes);
    }

    private static void WriteIntegers(Stream stream, byte tag, string name, IReadOnlyList<int> values)
    {
        for (var index = 0; index < values.Count; index++)
        {
            WriteInteger(stream, tag, index == 0 ? name : string.Empty, values[index]);
        }
    }

    private static void WriteBoolean(Stream stream, string name, bool value)
    {
        Span<byte> bytes = stackalloc byte[1];
        bytes[0] = value ? (byte)0x01 : (byte)0x00;
        WriteValue(stream, 0x22, name, bytes); // IPP boolean
    }

    private static void WriteRange(Stream stream, string name, int lower, int upper)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteInt32BigEndian(bytes[..4], lower);
        BinaryPrimitives.WriteInt32BigEndian(bytes[4..], upper);
        WriteValue(stream, 0x33, name, bytes);
    }

    private static void WriteResolution(Stream stream, string name, int x, int y)
    {
        // Nine bytes: the x and y resolutions as big-endian ints, followed by a unit byte.
        Span<byte> bytes = stackalloc byte[9];
        BinaryPrimitives.WriteInt32BigEndian(bytes[..4], x);
        BinaryPrimitives.WriteInt32BigEndian(bytes[4..8], y);
        bytes[8] = 3; // dots per inch
        WriteValue(stream, 0x32, name, bytes);
    }

    /// <summary>
    /// Layout is tag byte, two-byte name length, name, two-byte value length, value. The checked
    /// casts throw OverflowException for a name or value over 65535 bytes rather than writing a
    /// wrapped length.
    /// </summary>
    private static void WriteValue(Stream stream, byte tag, string name, ReadOnlySpan<byte> value)
    {
        stream.WriteByte(tag);
        var nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
        WriteUInt16(stream, checked((ushort)nameBytes.Length));
        stream.Write(nameBytes);
        WriteUInt16(stream, checked((ushort)value.Length));
        stream.Write(value);
    }

    private static void WriteUInt16(Stream stream, ushort value)
    {
        Span<byte> bytes = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
        stream.Write(bytes);
    }

    private static void WriteInt32(Stream stream, int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        stream.Write(bytes);
    }
}
