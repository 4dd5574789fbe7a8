/*
 * Writes scans through Scans.Write in each mix of bit depth, LZW and resolution, reads them back
 * with ScanDocument and checks the header, every full-size line and every preview line. Preview
 * pages follow the channel pages, and these tests show that they exist for 20-bit and 3 um scans,
 * and only when previews are asked for. Further tests cover a scan written without the special
 * tags and the creation date a new header takes.
 */
using System;
using System.Linq;
using Agilent.MicroArray.ScanImageLib;
using Xunit;

namespace ProgramTests
{
    public class ScanDocumentTests
    {
        [Theory]
        [InlineData(false, false, 5.0)]  // 16-bit
        [InlineData(false, true, 5.0)]   // 16-bit LZW
        [InlineData(true, false, 5.0)]   // 20-bit, with preview pages at half size
        [InlineData(true, true, 5.0)]    // 20-bit LZW
        [InlineData(false, false, 3.0)]  // 16-bit with preview pages at a third of the size
        public void WritesAScanAndReadsItBack(bool twentyBits, bool lzw, double resolution)
        {
            string path = Scans.TempFile("scan.tif");
            // Previews are requested and the special tags written, so the file has every page its
            // depth and resolution allow.
            Scans.Write(path, Scans.Header(30, 12, resolution, twentyBits, lzw, 2), true, Scans.Value);

            ScanDocument scan = new ScanDocument(path);
            ScanImageHeader header = scan.ImageHeader;
            Assert.Equal(30u, header.ImageWidth);
            Assert.Equal(12u, header.ImageLength);
            Assert.Equal(resolution, header.ResolutionX, 3);
            Assert.Equal(resolution, header.ResolutionY, 3);
            Assert.Equal("251234567890", header.Barcode);
            Assert.Equal(2u, header.NumChannels);
            Assert.Equal(new uint[] { 0, 1 }, header.Channels.Select(c => c.channel));
            Assert.Equal(lzw, header.CompressTiff);
            Assert.Equal(twentyBits ? TiffDynamicRangeType.Tiff20bits : TiffDynamicRangeType.Tiff16bits, header.ScanTIFFType);
            Assert.True(scan.HasAgilentTag);

            for (int channel = 0; channel < 2; channel++)
                for (uint y = 0; y < 12; y++)
                {
                    uint[] expected = Enumerable.Range(0, 30).Select(x => Scans.Value(channel, (uint)x, y)).ToArray();
                    // A 16-bit scan clamps each value to 65535; a 20-bit scan keeps Scans.Value as
                    // written.
                    Assert.Equal(twentyBits ? expected : expected.Select(v => Math.Min(v, 65535u)), Scans.Line(scan, (uint)channel, y));
                }

            // a preview page is read by full-size line number; each pixel is the 16-bit average of its block
            uint factor = (uint)(10 / resolution);
            // Only 20-bit or 3 um scans get the two preview pages; a 16-bit 5 um scan has just its
            // two channels.
            Assert.Equal(twentyBits || resolution < 5 ? 4u : 2u, scan.NumPages);
            for (uint page = 2; page < scan.NumPages; page++)
                for (uint y = 0; y < 12; y += factor)
                {
                    uint[] expected = new uint[30 / factor];
                    for (uint x = 0; x < expected.Length; x++)
                    {
                        ulong sum = 0;
                        for (uint i = 0; i < factor; i++)
                            sum += Scans.Value((int)page - 2, x * factor + i, y);
                        // Integer division rounds down, and the 16-bit preview clamps averages of
                        // 20-bit values.
                        expected[x] = (uint)Math.Min(sum / factor, 65535);
                    }
                    Assert.Equal(expected, Scans.Line(scan, page, y));
                }
            scan.Close();
        }

        [Fact]
        public void WritesAScanWithoutTheAgilentTags()
        {
            string path = Scans.TempFile("plain.tif");
            Scans.Write(path, Scans.Header(30, 12, 5, false, true, 2), false, (channel, x, y) => x + 100 * y + 5000 * (uint)channel);

            ScanDocument scan = new ScanDocument(path);
            Assert.False(scan.HasAgilentTag);
            Assert.Equal(2u, scan.NumPages);
            Assert.Equal(30u, scan.ImageHeader.ImageWidth);
            Assert.Equal(Enumerable.Range(0, 30).Select(x => (uint)x + 700 + 5000), Scans.Line(scan, 1, 7));
            scan.Close();
        }

        [Fact]
        public void WritesAHeaderDatedNowWithPreviewPagesOnlyWhenAsked()
        {
            ScanImageHeader header = Scans.Header(30, 12, 3, false, false, 2);
            // A new header stamps its own creation date in the TIFF date form, and it must fall
            // within a minute of now.
            DateTime created = DateTime.ParseExact(header.ScanCreationDate, "yyyy:MM:dd HH:mm:ss", null);
            Assert.InRange(DateTime.Now - created, TimeSpan.Zero, TimeSpan.FromMinutes(1));

            // 3 um and 20-bit scans have preview pages, but only when they are asked for
            foreach (ScanImageHeader single in new[] { header, Scans.Header(30, 12, 5, true, false, 2) })
            {
                // The fourth argument false asks for no previews, so each of these scans gets only
                // its two channel pages.
                ScanDocument scan = new ScanDocument(Scans.TempFile("single.tif"), single, 2, false, true);
                Assert.Equal(2u, scan.NumPages);
                scan.Close();
            }
        }
    }
}
