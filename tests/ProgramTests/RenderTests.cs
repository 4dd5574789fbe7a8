/*
 * Renders an 8 x 6 uncompressed two-channel scan through GetImage, TestRegion and BuildScaling,
 * checking each colour byte against the pixel formula. Regions are given as top, left, width and
 * height, and the stretch limits are computed over the region before its pixels are mapped.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Agilent.MicroArray.ScanImageLib;
using Xunit;

namespace ProgramTests
{
    public class RenderTests
    {
        // an 8 x 6 scan: red rises by 100 along a line and by 10 down the scan, green by 500 along a line
        static uint Pixel(int channel, uint x, uint y) => channel == 0 ? 1000 + 100 * x + 10 * y : 500 * x;

        /// <summary>
        /// 16-bit, 5 um, two channels and the special tags: two pages, red on page 0 and green on
        /// page 1.
        /// </summary>
        static ScanDocument Scan()
        {
            string path = Scans.TempFile("render.tif");
            Scans.Write(path, Scans.Header(8, 6, 5, false, false, 2), true, Pixel);
            return new ScanDocument(path);
        }

        [Fact]
        public void RendersEachChannelIntoItsColourPlane()
        {
            ScanDocument scan = Scan();
            ContrastStretch red = new ContrastStretch(255, 0);
            ContrastWindow green = new ContrastWindow(1500, 2500, 10, 210);
            // Rows 1 to 3 and columns 2 to 6; red goes to R, green to G, and B stays 0.
            Bitmap image = scan.GetImage(new tRegion(1, 2, 5, 3), null, red, green, true);

            Assert.Equal(5, image.Width);
            Assert.Equal(3, image.Height);
            // the stretch spans the region: from its top left to its bottom right
            Assert.Equal((int)Pixel(0, 2, 1), red.CalculatedMin);
            Assert.Equal((int)Pixel(0, 6, 3), red.CalculatedMax);
            int[] window = { 10, 10, 110, 210, 210 }; // green 1000, 1500, 2000, 2500 and 3000
            for (int y = 0; y < 3; y++)
                for (int x = 0; x < 5; x++)
                {
                    Color pixel = image.GetPixel(x, y);
                    // Example: image x = 2, y = 1 is scan column 4, row 2, which is 1420, and
                    // (1420 - 1210) * 255 / 420 gives 127.
                    Assert.Equal((int)((Pixel(0, (uint)x + 2, (uint)y + 1) - 1210) * 255.0 / 420), pixel.R);
                    // 2000 lies halfway through the window and maps halfway from 10 to 210; values
                    // outside the window are held at its ends.
                    Assert.Equal(window[x], pixel.G);
                    Assert.Equal(0, pixel.B);
                }
            scan.Close();
        }

        [Fact]
        public void TestsRegionsAndScalesThem()
        {
            ScanDocument scan = Scan();
            // Top 4 plus height 3 ends at row 7, past the 6 rows.
            Exception error = Assert.Throws<Exception>(() => scan.TestRegion(new tRegion(4, 0, 8, 3)));
            Assert.Equal("Region outside of Scan", error.Message);
            // Left 5 plus width 4 ends at column 9, past the 8 columns.
            Assert.Throws<Exception>(() => scan.TestRegion(new tRegion(0, 5, 4, 1)));

            // an empty region is the whole scan
            tRegion region = new tRegion(0, 0, 0, 0);
            scan.TestRegion(region);
            Assert.Equal(new uint[] { 0, 0, 8, 6 }, new[] { region.m_Top, region.m_Left, region.m_Width, region.m_Height });

            // Over the whole scan red runs from 1000 at the top left to 1000 + 700 + 50 = 1750,
            // and green from 0 to 500 * 7 = 3500.
            ProcessImageOperation[] scaling = scan.BuildScaling(region, new ContrastStretch(255, 0), new ContrastStretch(255, 0));
            Assert.Equal(1000, ((ContrastStretch)scaling[0]).CalculatedMin);
            Assert.Equal(1750, ((ContrastStretch)scaling[0]).CalculatedMax);
            Assert.Equal(0, ((ContrastStretch)scaling[1]).CalculatedMin);
            Assert.Equal(3500, ((ContrastStretch)scaling[1]).CalculatedMax);
            scan.Close();
        }

        [Fact]
        public void LeavesAChannelWithoutAnOperationUnscaledInABitmapOfTheRegionsSize()
        {
            ScanDocument scan = Scan();
            tRegion region = new tRegion(1, 2, 5, 3);
            // A null operation leaves a null slot in the returned array.
            Assert.Null(scan.BuildScaling(region, new ContrastStretch(255, 0), null)[1]);

            // a bitmap of another size is replaced by one of the region's size
            Bitmap image = scan.GetImage(region, new Bitmap(2, 2, PixelFormat.Format24bppRgb), new ContrastStretch(255, 0), null, true);
            Assert.Equal(5, image.Width);
            Assert.Equal(3, image.Height);
            // Image column 4, row 2 is scan column 6, row 3, the region's red maximum, so it maps
            // to 255.
            Assert.Equal(255, image.GetPixel(4, 2).R);
            // Green there is 3000 unscaled, and the pixel keeps only its low byte, 184.
            Assert.Equal((byte)Pixel(1, 6, 3), image.GetPixel(4, 2).G);
            scan.Close();
        }
    }
}
