/*
 * Converts an Apple Raster print document into a PDF built in memory, with one PDF page per raster
 * page. ToPdf checks the file header, then walks the byte array with a single shared offset. For
 * each page it reads the header, lets DecodeLine expand each encoded row into a reused row buffer,
 * and writes that row once per repeat into a zlib stream, so pixels are only ever held compressed.
 * CreatePdf then lays the pages out as numbered PDF objects plus a cross-reference table.
 * Malformed, oversized or truncated input throws instead of producing partial output.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace QuabeVo.Agent;

internal static class AppleRasterConverter {
    /// <summary>
    /// The header is a four-byte signature, a four-byte type tag and a big-endian page count: 12
    /// bytes.
    /// </summary>
    private const int FileHeaderLength = 12;
    private const int PageHeaderLength = 32;
    private const int MaxPages = 500;
    /// <summary>
    /// With at most three components this keeps a row at 90,000 bytes, far from int overflow.
    /// </summary>
    private const int MaxDimension = 30_000;

    public static bool IsAppleRaster(ReadOnlySpan<byte> document) =>
        document.Length >= 4 &&
        (document[..4].SequenceEqual("UNIR"u8) || document[..4].SequenceEqual("RINU"u8));

    public static byte[] ToPdf(byte[] document) {
        if (!IsAppleRaster(document) || document.Length < FileHeaderLength ||
            !document.AsSpan(4, 4).SequenceEqual(new byte[] { (byte)'A', (byte)'S', (byte)'T', 0 })) {
            throw new InvalidOperationException("Documento Apple Raster invalido.");
        }

        // A count of zero makes the loop below read pages until the data runs out.
        var totalPages = BinaryPrimitives.ReadUInt32BigEndian(document.AsSpan(8, 4));
        if (totalPages > MaxPages) {
            throw new InvalidOperationException("Cantidad de paginas Apple Raster no valida.");
        }

        var offset = FileHeaderLength;
        var pages = new List<RasterPage>(totalPages == 0 ? 1 : (int)totalPages);
        while ((totalPages == 0 && offset < document.Length) || pages.Count < totalPages) {
            if (pages.Count >= MaxPages) {
                throw new InvalidOperationException("El documento Apple Raster excede el maximo de paginas.");
            }

            EnsureAvailable(document, offset, PageHeaderLength);
            var header = document.AsSpan(offset, PageHeaderLength);
            offset += PageHeaderLength;
            var bitsPerColor = header[0];
            var colorSpace = header[1];
            // Each field is a big-endian uint; checked turns a value above int.MaxValue into an
            // OverflowException before the range checks.
            var width = checked((int)BinaryPrimitives.ReadUInt32BigEndian(header.Slice(12, 4)));
            var height = checked((int)BinaryPrimitives.ReadUInt32BigEndian(header.Slice(16, 4)));
            var resolution = checked((int)BinaryPrimitives.ReadUInt32BigEndian(header.Slice(20, 4)));
            // The when guard applies to both listed color spaces, so color space 4 with 24 bits
            // reaches the default arm and throws.
            var components = colorSpace switch {
                0 or 4 when bitsPerColor == 8 => 1,
                1 or 5 when bitsPerColor == 24 => 3,
                _ => throw new InvalidOperationException($"Espacio de color Apple Raster no compatible: {colorSpace}/{bitsPerColor} bits.")
            };
            if (width is < 1 or > MaxDimension || height is < 1 or > MaxDimension || resolution is < 72 or > 2400) {
                throw new InvalidOperationException("Dimensiones o resolucion Apple Raster no validas.");
            }

            var rowLength = checked(width * components);
            var rowBuffer = new byte[rowLength];
            using var pixels = new MemoryStream();
            // The zlib stream must be disposed before pixels.ToArray so its final block is
            // flushed; leaveOpen keeps pixels usable afterwards.
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true)) {
                var decoded = 0;
                while (decoded < height) {
                    EnsureAvailable(document, offset, 1);
                    // The repeat byte is one less than the number of copies of the decoded row: 0
                    // gives one row, 255 gives 256.
                    var count = document[offset++] + 1;
                    DecodeLine(document, ref offset, rowBuffer, components, colorSpace);
                    // A repeat past the page height, such as count 3 with 99 of 100 rows done, is
                    // rejected instead of clipped.
                    if (decoded + count > height) {
                        throw new InvalidOperationException("Repeticion de linea Apple Raster fuera de pagina.");
                    }

                    for (var repeat = 0; repeat < count; repeat++) {
                        zlib.Write(rowBuffer);
                    }

                    decoded += count;
                }
            }
            pages.Add(new RasterPage(width, height, resolution, components, pixels.ToArray()));
        }

        if (pages.Count == 0) {
            throw new InvalidOperationException("El documento Apple Raster no contiene paginas.");
        }

        // The shared offset must end exactly at the array end, so bytes after the last declared
        // page fail the conversion.
        if (offset != document.Length) {
            throw new InvalidOperationException("El documento Apple Raster contiene datos sobrantes.");
        }

        return CreatePdf(pages);
    }

    /// <summary>
    /// Expands one PackBits-style row into line and advances the caller's offset past each byte
    /// read. Control values count pixels, so each length is multiplied by bytesPerPixel before the
    /// bounds checks.
    /// </summary>
    private static void DecodeLine(byte[] document, ref int offset, byte[] line, int bytesPerPixel, int colorSpace) {
        var dst = 0;
        while (dst < line.Length) {
            EnsureAvailable(document, offset, 1);
            var control = document[offset++];
            if (control == 0x80) {
                Array.Fill(line, colorSpace is 0 or 1 or 4 or 5 ? (byte)0xff : (byte)0, dst, line.Length - dst);
                return;
            }

            if ((control & 0x80) != 0) {
                // Controls 0x81 to 0xFF copy 257 - control literal pixels: 0xFF copies 2 and 0x81
                // copies 128, which is 384 bytes at three bytes per pixel.
                var literalLength = checked((257 - control) * bytesPerPixel);
                if (dst + literalLength > line.Length) {
                    throw new InvalidOperationException("Linea literal Apple Raster demasiado larga.");
                }

                EnsureAvailable(document, offset, literalLength);
                Buffer.BlockCopy(document, offset, line, dst, literalLength);
                offset += literalLength;
                dst += literalLength;
                continue;
            }

            // Controls 0x00 to 0x7F repeat one following pixel control + 1 times, so 0x02 writes
            // it three times but reads it only once.
            var repeat = control + 1;
            var repeatLength = checked(repeat * bytesPerPixel);
            if (dst + repeatLength > line.Length) {
                throw new InvalidOperationException("Linea repetida Apple Raster demasiado larga.");
            }

            EnsureAvailable(document, offset, bytesPerPixel);
            for (var i = 0; i < repeat; i++) {
                Buffer.BlockCopy(document, offset, line, dst + i * bytesPerPixel, bytesPerPixel);
            }
            offset += bytesPerPixel;
            dst += repeatLength;
        }
    }

    /// <summary>
    /// Object 1 is the catalog and 2 the page tree, then each page takes three ids (page, image,
    /// content). Index 1 gets 6, 7 and 8, and two pages make 8 objects.
    /// </summary>
    private static byte[] CreatePdf(IReadOnlyList<RasterPage> pages) {
        using var stream = new MemoryStream();
        WriteAscii(stream, "%PDF-1.7\n%âãÏÓ\n");
        var objectCount = 2 + pages.Count * 3;
        var offsets = new long[objectCount + 1];
        WriteObject(stream, offsets, 1, "<< /Type /Catalog /Pages 2 0 R >>");
        var pageRefs = string.Join(' ', Enumerable.Range(0, pages.Count).Select(index => $"{3 + index * 3} 0 R"));
        WriteObject(stream, offsets, 2, $"<< /Type /Pages /Count {pages.Count} /Kids [{pageRefs}] >>");
        for (var index = 0; index < pages.Count; index++) {
            var page = pages[index];
            var pageId = 3 + index * 3;
            var imageId = pageId + 1;
            var contentId = pageId + 2;
            // Pixels become points at 72 per inch: 2550 pixels at 300 dpi gives 612. The invariant
            // culture keeps a period as the decimal separator.
            var width = (page.Width * 72.0 / page.Resolution).ToString("0.###", CultureInfo.InvariantCulture);
            var height = (page.Height * 72.0 / page.Resolution).ToString("0.###", CultureInfo.InvariantCulture);
            WriteObject(stream, offsets, pageId, $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Resources << /XObject << /Im0 {imageId} 0 R >> >> /Contents {contentId} 0 R >>");
            WriteStreamObject(
                stream,
                offsets,
                imageId,
                $"/Type /XObject /Subtype /Image /Width {page.Width} /Height {page.Height} /ColorSpace /{(page.Components == 1 ? "DeviceGray" : "DeviceRGB")} /BitsPerComponent 8 /Filter /FlateDecode",
                page.CompressedPixels);
            var content = Encoding.ASCII.GetBytes($"q\n{width} 0 0 {height} 0 0 cm\n/Im0 Do\nQ\n");
            WriteStreamObject(stream, offsets, contentId, "", content);
        }

        // Captured before writing the table because startxref must give the offset of the xref
        // keyword itself.
        var xrefOffset = stream.Position;
        WriteAscii(stream, $"xref\n0 {objectCount + 1}\n0000000000 65535 f \n");
        for (var id = 1; id <= objectCount; id++) {
            // Each entry is exactly 20 bytes: ten-digit offset, five-digit generation, the n flag
            // and a two-character line end.
            WriteAscii(stream, $"{offsets[id]:D10} 00000 n \n");
        }

        WriteAscii(stream, $"trailer\n<< /Size {objectCount + 1} /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF\n");
        return stream.ToArray();
    }

    private static void WriteObject(Stream stream, long[] offsets, int id, string body) {
        offsets[id] = stream.Position;
        WriteAscii(stream, $"{id} 0 obj\n{body}\nendobj\n");
    }

    private static void WriteStreamObject(Stream stream, long[] offsets, int id, string dictionary, byte[] data) {
        offsets[id] = stream.Position;
        WriteAscii(stream, $"{id} 0 obj\n<< {dictionary} /Length {data.Length} >>\nstream\n");
        stream.Write(data);
        WriteAscii(stream, "\nendstream\nendobj\n");
    }

    /// <summary>
    /// Latin-1 turns every character up to U+00FF into exactly one byte, so stream.Position stays
    /// aligned with the offsets recorded for the xref table.
    /// </summary>
    private static void WriteAscii(Stream stream, string value) =>
        stream.Write(Encoding.Latin1.GetBytes(value));

    private static void EnsureAvailable(byte[] document, int offset, int length) {
        // Comparing against Length - length avoids the overflow that offset + length could cause.
        if (offset < 0 || length < 0 || offset > document.Length - length) {
            throw new InvalidOperationException("Documento Apple Raster truncado.");
        }
    }

    private sealed record RasterPage(int Width, int Height, int Resolution, int Components, byte[] CompressedPixels);
}
