using System;
using System.IO;
using System.Linq;
using Agilent.MicroArray.ScanImageLib;
using Xunit;

namespace ProgramTests
{
    /// <summary>
    /// data/libtiff.tif was written by libtiff, `tiffcp -c lzw -r 1 red.tif green.tif`: 5 um, made by "OtherScanner",
    /// no Agilent tags, one row a strip and SHORT strip byte counts. Page 1, "Cy5 Red 635nm", is 3000 x 2 of RedValue:
    /// its first strip starts at byte 8 and its two counts stand in the tag entry. Page 2, "Cy3 Green 532nm", is 300 x 4
    /// of GreenValue: its four counts stand apart.
    /// </summary>
    public class LibtiffFileTests
    {
        static readonly string DataFile = Path.Combine(AppContext.BaseDirectory, "data", "libtiff.tif");
        static readonly string[] Channels = { "Red", "Green" };

        /// <summary>
        /// The uint arithmetic wraps and the shift leaves 16 bits, so each value fits the ushort
        /// Bytes writes and looks like noise.
        /// </summary>
        static uint RedValue(uint x, uint y) => (x * 2654435761u + y * 40503u) >> 16;
        static uint GreenValue(uint x, uint y) => x / 100 + y;

        static uint[] Red(uint y) => Enumerable.Range(0, 3000).Select(x => RedValue((uint)x, y)).ToArray();

        static uint[] Green(uint y) => Enumerable.Range(0, 300).Select(x => GreenValue((uint)x, y)).ToArray();

        /// <summary>
        /// Two bytes a pixel, laid out as BitConverter does, to match the 16-bit strips in the
        /// file.
        /// </summary>
        static byte[] Bytes(uint[] row) => row.SelectMany(v => BitConverter.GetBytes((ushort)v)).ToArray();

        [Fact]
        public void LzwCodesAStripAsLibtiffDoes()
        {
            // 6000 bytes of noise: the codes grow from 9 to 12 bits and the full table is cleared once
            byte[] strip = Bytes(Red(0));
            byte[] file = File.ReadAllBytes(DataFile);

            // Twice the strip leaves room for codes longer than the input, which noise can
            // produce.
            byte[] encoded = new byte[strip.Length * 2];
            int length = new LZWcompression().Encode(strip, ref encoded);
            Assert.Equal(file.Skip(8).Take(length), encoded.Take(length));
            // The first strip runs from byte 8 to byte 8208, so its codes fill 8200 bytes.
            Assert.Equal(8208 - 8, length);

            // the data handed in runs on past the end of the strip, the buffer is longer than the strip
            byte[] decoded = new byte[strip.Length + 10];
            new LZWcompression().Decode(file.Skip(8).ToArray(), ref decoded);
            Assert.Equal(strip, decoded.Take(strip.Length));
            // Decode must stop at the end of the strip: the ten spare bytes stay zero.
            Assert.All(decoded.Skip(strip.Length), b => Assert.Equal(0, b));
        }

        [Fact]
        public void ReadsTheLibtiffScan()
        {
            ScanDocument scan = new ScanDocument(DataFile);
            Assert.False(scan.HasAgilentTag);
            Assert.True(scan.ImageHeader.CompressTiff);
            Assert.Equal(3000u, scan.ImageHeader.ImageWidth);
            Assert.Equal(2u, scan.NumPages);
            for (uint y = 0; y < 2; y++)
                Assert.Equal(Red(y), Scans.Line(scan, 0, y));
            for (uint y = 0; y < 4; y++)
                Assert.Equal(Green(y), Scans.Line(scan, 1, y));
            scan.Close();
        }

        [Fact]
        public void ReadsAForeignScanByChannelName()
        {
            string warning = string.Empty;
            ScanDocument scan = new ScanDocument(DataFile, Channels, false, ref warning);
            Assert.Equal(string.Empty, warning);
            Assert.Equal(2u, scan.NumPages);
            Assert.Equal(2u, scan.ImageHeader.NumChannels);
            Assert.Equal(new uint[] { 0, 1 }, scan.ImageHeader.Channels.Select(c => c.channel));
            Assert.Equal("OtherScanner", scan.ImageHeader.Make);
            Assert.Equal(5.0, scan.ImageHeader.ResolutionX, 3);
            Assert.Equal(Green(3), Scans.Line(scan, 1, 3));
            scan.Close();
        }

        [Fact]
        public void ForeignScanErrorPaths()
        {
            // the green page names no channel asked for: it has no usable strips
            string warning = string.Empty;
            Exception error = Assert.Throws<Exception>(() => new ScanDocument(DataFile, new[] { "Red" }, false, ref warning));
            Assert.Equal("The scan file has some not supported image(s)", error.Message);
            // Passing true drops the page that names no requested channel instead of throwing,
            // leaving only the red page.
            ScanDocument red = new ScanDocument(DataFile, new[] { "Red" }, true, ref warning);
            Assert.Equal(1u, red.NumPages);
            Assert.Equal(Red(1), Scans.Line(red, 0, 1));
            red.Close();

            // the last directory points past the end of the file
            byte[] file = File.ReadAllBytes(DataFile);
            // The first directory's offset sits at byte 4; a directory is a 2-byte entry count, 12
            // bytes an entry, then the next directory's offset. This reads where the second and
            // last directory starts.
            uint last = BitConverter.ToUInt32(file, BitConverter.ToInt32(file, 4) + 2 + 12 * BitConverter.ToUInt16(file, BitConverter.ToInt32(file, 4)));
            uint next = last + 2 + 12 * (uint)BitConverter.ToUInt16(file, (int)last);
            // The last directory's next offset now points 100 bytes past the end; the reader only
            // warns and keeps both pages.
            BitConverter.GetBytes(file.Length + 100).CopyTo(file, next);
            string path = Scans.TempFile("past-end.tif");
            File.WriteAllBytes(path, file);

            ScanDocument scan = new ScanDocument(path, Channels, true, ref warning);
            Assert.Contains("Next TiffDirectory info is beyond the end of file", warning);
            Assert.Equal(2u, scan.NumPages);
            scan.Close();
        }
    }
}
