/*
 * Writes a small two-channel LZW scan with the special tags and no preview pages, reads its header
 * back, rotates it left into a second scan and renders that scan as a red and green PNG. Each
 * written ScanDocument follows a fixed order: the TIFF header, then for each page its directory,
 * every line from the top and the strip offsets, then Close. The rotated scan is opened only after
 * both the transform and its input are closed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Agilent.MicroArray.ScanImageLib;

namespace ScanImageExample
{
    /// <summary>
    /// Does the host's part: writes a two-channel LZW scan, reads it back, rotates it and renders it to a PNG.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : ".";
            Directory.CreateDirectory(folder);
            string scanFile = Path.Combine(folder, "scan.tif");
            string rotatedFile = Path.Combine(folder, "scan_rotated.tif");
            string pngFile = Path.Combine(folder, "scan_rotated.png");

            // red: a grid of bright spots, green: a gradient from left to right
            ScanImageHeader header = new ScanImageHeader();
            header.Make = "Agilent Technologies";
            header.Model = "G2505C";
            header.Software = "ScanImageExample";
            header.Barcode = "251234567890";
            header.ResolutionX = 5;
            header.ResolutionY = 5;
            header.ImageWidth = 200;
            header.ImageLength = 120;
            header.CompressTiff = true;
            header.AddChannel(new ChannelProperties { channel = 0 });
            header.AddChannel(new ChannelProperties { channel = 1 });

            // With two channels and no preview pages the scan has two pages, 0 and 1; the last
            // flag writes the special tags that the tests read back through HasAgilentTag.
            ScanDocument scan = new ScanDocument(scanFile, header, 2, false, true);
            scan.WriteTiffHeader();
            for (uint page = 0; page < scan.NumPages; page++)
            {
                scan.WriteDirectory(page);
                for (uint y = 0; y < header.ImageLength; y++)
                {
                    uint[] line = new uint[header.ImageWidth];
                    for (uint x = 0; x < line.Length; x++)
                    {
                        // Spots repeat every 20 pixels: dx and dy run from -10 to 9, so each spot
                        // is centred where x and y are 10, 30 and so on, with a radius just under
                        // 5.
                        int dx = (int)(x % 20) - 10, dy = (int)(y % 20) - 10;
                        // Page 0 holds 60000 inside each spot and 1000 around it; page 1 rises by
                        // 300 a pixel to 59700 at x = 199, so both pages fit in 16 bits.
                        line[x] = page == 0 ? (dx * dx + dy * dy < 25 ? 60000u : 1000u) : x * 300;
                    }
                    scan.AddScanline(page, y, line);
                }
                // Called after the page's last line; the test helper makes this call only for LZW
                // scans.
                scan.UpdateImageStripOffsetsInDirectory(page);
            }
            scan.Close();

            ScanDocument input = new ScanDocument(scanFile);
            ScanImageHeader read = input.ImageHeader;
            Console.WriteLine("{0}: {1} x {2} pixels, {3} um, barcode {4}, {5} channels, {6} pages, LZW {7}",
                scanFile, read.ImageWidth, read.ImageLength, read.ResolutionX, read.Barcode, read.NumChannels, input.NumPages, read.CompressTiff);

            TransformImage transform = new TransformImage(TransformType.TFRotateL, 1.0);
            // The output takes the input's header and both of its channels; each output page in
            // the loop below is made from the input page with the same number.
            transform.InitializeScan(rotatedFile, read, read.Channels[0], read.Channels[1], false, true);
            string error = string.Empty;
            for (uint page = 0; page < input.NumPages; page++)
                transform.TransformWithImage(page, input, page, false, ref error);
            transform.Close();
            input.Close();

            ScanDocument rotated = new ScanDocument(rotatedFile);
            // Rotating left swaps width and length, so this prints 120 x 200.
            Console.WriteLine("{0}: {1} x {2} pixels (rotated left)", rotatedFile, rotated.ImageHeader.ImageWidth, rotated.ImageHeader.ImageLength);

            tRegion region = new tRegion(0, 0, 0, 0);
            rotated.TestRegion(region); // an empty region becomes the whole scan
            // A null bitmap makes GetImage create one of the region's size; each
            // ContrastStretch(255, 0) maps its channel's lowest value in the region to 0 and its
            // highest to 255, page 0 into red and page 1 into green.
            Bitmap bitmap = rotated.GetImage(region, null, new ContrastStretch(255, 0), new ContrastStretch(255, 0), true);
            bitmap.Save(pngFile, ImageFormat.Png);
            rotated.Close();
            Console.WriteLine("{0}: {1} x {2} RGB, red and green channels stretched to 0-255", pngFile, bitmap.Width, bitmap.Height);
        }
    }
}
