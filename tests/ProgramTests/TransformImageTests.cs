/*
 * Checks TransformImage by writing a small scan, transforming every page into a new scan and
 * reading single pixels back. Transform sets up one or two channels to match the input, makes each
 * output page, previews included, from a full-size input page, and closes the transform before
 * reopening the output. The cases cover each TransformType, a 20-bit single-channel scan and a
 * cut-short input whose missing rows come out as zeros in every chunk the small cache splits the
 * work into.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Agilent.MicroArray.ScanImageLib;
using Xunit;

namespace ProgramTests
{
    public class TransformImageTests
    {
        /// <summary>
        /// Example: channel 1, x = 2, y = 1 gives 1 + 2 + 10 + 100 = 113.
        /// </summary>
        static uint Pixel(int channel, uint x, uint y) => 1 + x + 10 * y + 100 * (uint)channel;

        static ScanDocument Transform(ScanDocument input, TransformType type)
        {
            string path = Scans.TempFile(type + ".tif");
            ScanImageHeader header = input.ImageHeader;
            TransformImage transform = new TransformImage(type, 1.0);
            if (header.NumChannels == 2)
                transform.InitializeScan(path, header, header.Channels[0], header.Channels[1], true, true);
            else
                transform.InitializeScan(path, header, header.Channels[0], true, true);
            string error = string.Empty;
            // every page of the output, the preview pages too, is made from a full-size page of the input
            for (uint page = 0; page < transform.OutputScan.NumPages; page++)
                transform.TransformWithImage(page, input, page % header.NumChannels, false, ref error);
            transform.Close();
            // Every page must transform without error, leaving error empty.
            Assert.Equal(string.Empty, error);
            return new ScanDocument(path);
        }

        [Fact]
        public void MovesEachPixelWhereTheTransformSays()
        {
            // 9 x 6 pixels in two channels at 3 um: two preview pages at a third of the size
            string source = Scans.TempFile("source.tif");
            Scans.Write(source, Scans.Header(9, 6, 3, false, false, 2), true, Pixel);
            ScanDocument input = new ScanDocument(source);

            // where the pixel at row 1, column 2 lands
            var cases = new (TransformType type, uint row, uint col)[]
            {
                (TransformType.TFNone, 1, 2), (TransformType.TFFlipX, 1, 6), (TransformType.TFFlipY, 4, 2),
                (TransformType.TFInvert, 4, 6), (TransformType.TFRotateL, 6, 1), (TransformType.TFRotateR, 2, 4),
                (TransformType.TFFlipXRotateL, 2, 1), (TransformType.TFFlipXRotateR, 6, 4),
            };
            // On the 9 x 6 input, FlipX sends column 2 to 8 - 2 = 6 and FlipY sends row 1 to 5 - 1
            // = 4; RotateL makes column 2 row 8 - 2 = 6 and row 1 column 1, and RotateR makes
            // column 2 row 2 and row 1 column 5 - 1 = 4; the FlipX forms flip first, so their
            // RotateL takes column 6 to row 2.
            foreach (var c in cases)
            {
                ScanDocument output = Transform(input, c.type);
                // Every value declared from TFRotateL to TFFlipXRotateR counts as turned, which
                // swaps width and length.
                bool turned = c.type >= TransformType.TFRotateL && c.type <= TransformType.TFFlipXRotateR;
                Assert.Equal(turned ? 6u : 9u, output.ImageHeader.ImageWidth);
                Assert.Equal(turned ? 9u : 6u, output.ImageHeader.ImageLength);
                Assert.Equal(Pixel(0, 2, 1), Scans.Line(output, 0, c.row)[c.col]);
                Assert.Equal(Pixel(1, 2, 1), Scans.Line(output, 1, c.row)[c.col]);
                // Two channel pages and two previews, as the input is 3 um.
                Assert.Equal(4u, output.NumPages);
                // A preview line is a third of the output width: 2 or 3 pixels.
                Assert.Equal(output.ImageHeader.ImageWidth / 3, (uint)Scans.Line(output, 3, 0).Length);
                output.Close();
            }
            input.Close();
        }

        [Fact]
        public void FlipsASingleChannel20BitScan()
        {
            string source = Scans.TempFile("source20.tif");
            // Values from 70001 up exceed 16 bits and survive only as 20-bit data; a 20-bit 5 um
            // single channel has one preview page, hence 2 pages.
            Scans.Write(source, Scans.Header(9, 6, 5, true, true, 1), true, (channel, x, y) => 70000 + Pixel(channel, x, y));
            ScanDocument input = new ScanDocument(source);

            ScanDocument output = Transform(input, TransformType.TFFlipX);
            Assert.Equal(TiffDynamicRangeType.Tiff20bits, output.ImageHeader.ScanTIFFType);
            Assert.Equal(2u, output.NumPages);
            Assert.Equal(70000 + Pixel(0, 2, 1), Scans.Line(output, 0, 1)[6]);
            // Column 8, row 5 lands at column 0 of row 5 under FlipX.
            Assert.Equal(70000 + Pixel(0, 8, 5), Scans.Line(output, 0, 5)[0]);
            output.Close();
            input.Close();
        }

        [Fact]
        public void FillsWhatCannotBeReadWithZerosInEveryChunk()
        {
            // 4 x 250 pixels cut off at row 50; a cache too small for a row still holds 100 rows, so 3 chunks
            string source = Scans.TempFile("cut.tif");
            Scans.Write(source, Scans.Header(4, 250, 5, false, false, 1), true, Pixel);
            using (FileStream file = new FileStream(source, FileMode.Open))
                file.SetLength(file.Length - 200 * 8);
            ScanDocument input = new ScanDocument(source);

            string path = Scans.TempFile("zeros.tif");
            TransformImage transform = new TransformImage(TransformType.TFNone, 0.001);
            transform.InitializeScan(path, input.ImageHeader, input.ImageHeader.Channels[0], false, true);
            string error = null;
            // Run on a task with a 30 second limit, so a transform that never returns fails the
            // test instead of hanging it.
            Assert.True(Task.Run(() => transform.TransformWithImage(0, input, 0, true, ref error)).Wait(TimeSpan.FromSeconds(30)));
            transform.Close();
            input.Close();

            // The shortfall is reported through error rather than thrown.
            Assert.StartsWith("Not enough tiff image data", error);
            ScanDocument output = new ScanDocument(path);
            for (uint y = 0; y < 250; y++)
                Assert.Equal(Enumerable.Range(0, 4).Select(x => y < 50 ? Pixel(0, (uint)x, y) : 0u), Scans.Line(output, 0, y));
            output.Close();
        }
    }
}
