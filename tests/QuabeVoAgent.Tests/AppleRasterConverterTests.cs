/*
 * Checks the Apple Raster to PDF conversion by building URF documents byte by byte, converting
 * them, and reading the PDF back as Latin-1 text so that each byte maps to one character. Images
 * pulls each image stream out of that text and inflates it, so the tests can compare decoded
 * pixels directly. The theory feeds broken inputs and matches the exact exception message for each
 * one.
 */
using System.IO.Compression;
using System.Text;
using Xunit;

namespace QuabeVo.Agent.Tests;

public class AppleRasterConverterTests
{
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

    /// <summary>
    /// Layout: the eight-byte UNIRAST magic, then the page count as a big-endian 32-bit number,
    /// then the parts joined in the order given. A count of 0 marks an unknown count.
    /// </summary>
    internal static byte[] Raster(uint pages, params byte[][] parts) =>
        [.. "UNIRAST\0"u8.ToArray(), (byte)(pages >> 24), (byte)(pages >> 16), (byte)(pages >> 8), (byte)pages, .. parts.SelectMany(part => part)];

    /// <summary>
    /// Only the fields the converter reads are set: bits per pixel at byte 0, color space at byte
    /// 1, and width, height and resolution as big-endian 32-bit values ending at bytes 15, 19 and
    /// 23; all other bytes stay zero.
    /// </summary>
    internal static byte[] Page(byte bits, byte colorSpace, int width, int height, int dpi = 72)
    {
        var header = new byte[32];
        header[0] = bits;
        header[1] = colorSpace;
        for (var index = 0; index < 4; index++)
        {
            header[15 - index] = (byte)(width >> (8 * index));
            header[19 - index] = (byte)(height >> (8 * index));
            header[23 - index] = (byte)(dpi >> (8 * index));
        }
        return header;
    }

    /// <summary>
    /// The decompressed pixels of the PDF's image objects, in page order.
    /// </summary>
    private static List<byte[]> Images(string pdf)
    {
        var images = new List<byte[]>();
        for (var at = pdf.IndexOf("/Subtype /Image"); at >= 0; at = pdf.IndexOf("/Subtype /Image", at + 1))
        {
            // The stream data starts right after the stream keyword and its newline, seven
            // characters on.
            var start = pdf.IndexOf("stream\n", at) + 7;
            var data = Latin1.GetBytes(pdf.Substring(start, pdf.IndexOf("\nendstream", start) - start));
            // Skips the two zlib header bytes and the four Adler-32 bytes around the deflate data.
            using var inflate = new DeflateStream(new MemoryStream(data, 2, data.Length - 6), CompressionMode.Decompress);
            using var pixels = new MemoryStream();
            inflate.CopyTo(pixels);
            images.Add(pixels.ToArray());
        }
        return images;
    }

    [Fact]
    public void GrayPageDecodesRepeatLiteralFillAndLineRepeatCodes()
    {
        // Worked bytes: 0x01 repeats the next pixel 1+1 = 2 times, 0xFF gives 257-255 = 2 literal
        // pixels, and 0x00 gives a single pixel. The 0x80 fill writes 0xFF for the 3 remaining
        // pixels.
        var document = Raster(1, Page(8, 0, 4, 3),
            [0x01, 0x01, 0x10, 0xFF, 0x20, 0x30], // two lines: a pixel twice, then two literal pixels
            [0x00, 0x00, 0x40, 0x80]); // one line: one pixel, then white to the end

        var pdf = Latin1.GetString(AppleRasterConverter.ToPdf(document));

        Assert.StartsWith("%PDF-1.7", pdf);
        // At 72 dpi one pixel is one point, so the 4 by 3 page gets a 4 by 3 MediaBox.
        Assert.Contains("/MediaBox [0 0 4 3]", pdf);
        Assert.Contains("/Width 4 /Height 3 /ColorSpace /DeviceGray", pdf);
        Assert.Equal(new byte[] { 0x10, 0x10, 0x20, 0x30, 0x10, 0x10, 0x20, 0x30, 0x40, 0xFF, 0xFF, 0xFF }, Images(pdf).Single());
        // Reads the offset after startxref and checks that the cross-reference table sits there
        // with six entries: object 0 plus the five objects of a one-page file.
        var startxref = int.Parse(pdf.Substring(pdf.LastIndexOf("startxref\n") + 10).Split('\n')[0]);
        Assert.StartsWith("xref\n0 6\n", pdf.Substring(startxref));
    }

    [Fact]
    public void RgbPagesAreReadUntilTheEndWhenTheCountIsUnknown()
    {
        // Color spaces 1 and 5 are both given as 24-bit input, each page two pixels wide and one
        // high at 144 dpi.
        var document = Raster(0,
            Page(24, 1, 2, 1, 144), [0x00, 0x01, 1, 2, 3],
            Page(24, 5, 2, 1, 144), [0x00, 0xFF, 4, 5, 6, 7, 8, 9]);

        var pdf = Latin1.GetString(AppleRasterConverter.ToPdf(document));

        // Each page takes three object numbers, so the two pages are objects 3 and 6.
        Assert.Contains("/Count 2 /Kids [3 0 R 6 0 R]", pdf);
        // Two pixels at 144 dpi are 2/144 inch, which is 1 point; the single row gives 0.5.
        Assert.Contains("/MediaBox [0 0 1 0.5]", pdf);
        Assert.Contains("/Width 2 /Height 1 /ColorSpace /DeviceRGB", pdf);
        // On the first page 0x01 repeats the three-byte pixel twice; on the second page 0xFF
        // copies two literal three-byte pixels.
        Assert.Equal([new byte[] { 1, 2, 3, 1, 2, 3 }, new byte[] { 4, 5, 6, 7, 8, 9 }], Images(pdf));
        // IsAppleRaster accepts the shown four-byte input and refuses a PDF signature.
        Assert.True(AppleRasterConverter.IsAppleRaster("RINU"u8));
        Assert.False(AppleRasterConverter.IsAppleRaster("%PDF-"u8));
    }

    /// <summary>
    /// Each case breaks one rule in turn: a wrong last letter in the magic; a declared count of
    /// 501; no pages; 16-bit gray; 50 dpi; a page header cut after 18 of its 32 bytes; 257-0xFD = 4
    /// literal pixels on a 2-pixel line; 0x02+1 = 3 repeats on a 2-pixel line; a line used twice on
    /// a 1-line page; one byte left after the last page.
    /// </summary>
    public static TheoryData<byte[], string> InvalidDocuments => new()
    {
        { "UNIRASX\0\0\0\0\0"u8.ToArray(), "Documento Apple Raster invalido." },
        { Raster(501), "Cantidad de paginas Apple Raster no valida." },
        { Raster(0), "El documento Apple Raster no contiene paginas." },
        { Raster(1, Page(16, 0, 1, 1)), "Espacio de color Apple Raster no compatible: 0/16 bits." },
        { Raster(1, Page(8, 0, 1, 1, 50)), "Dimensiones o resolucion Apple Raster no validas." },
        { Raster(1, Page(8, 0, 1, 1)).Take(30).ToArray(), "Documento Apple Raster truncado." },
        { Raster(1, Page(8, 0, 2, 1), [0x00, 0xFD, 1, 2, 3]), "Linea literal Apple Raster demasiado larga." },
        { Raster(1, Page(8, 0, 2, 1), [0x00, 0x02, 1]), "Linea repetida Apple Raster demasiado larga." },
        { Raster(1, Page(8, 0, 1, 1), [0x01, 0x80]), "Repeticion de linea Apple Raster fuera de pagina." },
        { Raster(1, Page(8, 0, 1, 1), [0x00, 0x80, 0x00]), "El documento Apple Raster contiene datos sobrantes." },
    };

    [Theory]
    [MemberData(nameof(InvalidDocuments))]
    public void InvalidDocumentsThrowWithTheirReason(byte[] document, string message)
    {
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => AppleRasterConverter.ToPdf(document)).Message);
    }
}
