/*
 * Test helpers that name unique temporary files, build headers, evaluate a pixel formula and write
 * or read scans through ScanDocument. Write asks for preview pages and feeds every page, previews
 * included, full-size lines of channel page % channels, and it calls
 * UpdateImageStripOffsetsInDirectory only for LZW scans.
 */
using System;
using System.IO;
using Agilent.MicroArray.ScanImageLib;

namespace ProgramTests
{
    /// <summary>
    /// Writes scans the way a scanner host does: the header, then each page's directory and lines.
    /// </summary>
    static class Scans
    {
        public static string TempFile(string name)
        {
            // A fresh GUID in each name keeps tests from sharing files.
            return Path.Combine(Path.GetTempPath(), "ProgramTests-" + Guid.NewGuid().ToString("N") + "-" + name);
        }

        // up to 20 bits across a line, the same over each block of 6 lines
        public static uint Value(int channel, uint x, uint y)
        {
            // Example: channel 0, x = 1, y = 7 gives 7919 + 1 * 1000 = 8919; channel 1 adds 350001
            // before the modulo.
            return (uint)((x * 7919 + channel * 350001) % 1048576 + (y / 6) * 1000);
        }

        public static ScanImageHeader Header(uint width, uint length, double resolution, bool twentyBits, bool lzw, int channels)
        {
            ScanImageHeader header = new ScanImageHeader();
            header.Make = "Agilent Technologies";
            header.Software = "ProgramTests";
            header.Barcode = "251234567890";
            header.ResolutionX = resolution;
            header.ResolutionY = resolution;
            header.ImageWidth = width;
            header.ImageLength = length;
            header.ScanTIFFType = twentyBits ? TiffDynamicRangeType.Tiff20bits : TiffDynamicRangeType.Tiff16bits;
            header.CompressTiff = lzw;
            // Channels are numbered from 0 in the order they are added.
            for (uint channel = 0; channel < channels; channel++)
                header.AddChannel(new ChannelProperties { channel = channel });
            return header;
        }

        public static void Write(string path, ScanImageHeader header, bool specialTags, Func<int, uint, uint, uint> value)
        {
            uint channels = header.NumChannels;
            // The fourth argument asks for preview pages, and specialTags decides whether the
            // special tags are written.
            ScanDocument scan = new ScanDocument(path, header, channels, true, specialTags);
            scan.WriteTiffHeader();
            for (uint page = 0; page < scan.NumPages; page++)
            {
                scan.WriteDirectory(page);
                for (uint y = 0; y < header.ImageLength; y++)
                {
                    uint[] line = new uint[header.ImageWidth];
                    for (uint x = 0; x < line.Length; x++)
                        line[x] = value((int)(page % channels), x, y);
                    scan.AddScanline(page, y, line);
                }
                if (header.CompressTiff)
                    scan.UpdateImageStripOffsetsInDirectory(page);
            }
            scan.Close();
        }

        public static uint[] Line(ScanDocument scan, uint page, uint row)
        {
            uint[] line = null;
            // A null line is replaced by the line read, whose length is the page's width, smaller
            // on a preview page.
            scan.GetScanline(page, row, ref line);
            return line;
        }
    }
}
