using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace Agilent.MicroArray.ScanImageLib
{
    /// <summary>
    /// This is the complete set of information stored in a Scan file
    /// That is some image header information and the Tiff Image combined
    /// </summary>
    public class ScanDocument
    {
        #region private members
        /// <summary>
        /// Writing uses m_outputbuffer for header and directory bytes, and m_bscanline for one raw
        /// strip. m_uncompressed holds LZW output when writing and the decoded strip when reading.
        /// </summary>
        private FileStream m_Stream;
        private TIFF_HEADER m_TiffHeader;
        private TiffDirectory[] m_Directories;

        /// <summary>
        ///  Don't want to continuously create and destroy the buffers for line data
        ///  as that causes an interprocess interupt and is very expensive.
        /// </summary> 
        private Byte[] m_outputbuffer;
        private Byte[] m_bscanline = null;
        private Byte[] m_uncompressed = null;
        private Byte[] m_previewbuffer = null;
        private Byte[] m_uncompressedPreview = null;
        private UInt32[] m_accumulatedScanline = null;
        private UInt32[] m_numpixelsSampled = null;
        private UInt32[] m_packedScanline = null;
        #endregion
        #region common methods

        /// <summary>
        /// Read an entire Scan file only using the reduced resolution for quick handling
        /// of massive scans.  There is a property for returning the header information
        /// </summary>
        /// <param name="imageFileToRead">Scan file to read from</param>
        public ScanDocument(string imageFileToRead)
        {
            Setup(imageFileToRead);
            List<TiffDirectory> dirlist = new List<TiffDirectory>();

            // have to get the bigger picture, use the first page to generate the rest
            TiffDirectory dir = new TiffDirectory(m_Stream, m_TiffHeader.FirstIFD, 0);
            // The header is filled from the first directory only.
            dir.StandardTags.ConvertTo(ImageHeader);
            dirlist.Add(dir);
            // Later directories are read against the first page's resolution.
            double refResolution = dir.Resolution;

            while (dir.NextIFD != 0)
            {
                dir = new TiffDirectory(m_Stream, dir.NextIFD, refResolution);
                // Directories without tags are skipped, so NumPages counts only directories that
                // have tags.
                if (dir.NumOfTags > 0)
                    dirlist.Add(dir);
            }
            m_Directories = dirlist.ToArray();

            //from this data, need to reconstruct what is necessarry to get the data
            NumPages = (UInt32)m_Directories.Length;

            //from part1, we reconstruct the buffers.. could have different parts for each file...
            AllocateBuffers(false);
            //not needed for the full resolution size..
            m_uncompressed = null;
        }

        /// <summary>
        /// Special construstor for reading tiff files that were non standard Scan Tiff format because they did not have those tags...
        /// </summary>
        /// <param name="imageFileToRead"></param>
        /// <param name="channels"></param>
        /// <param name="bIgnoreUnsupportedImage"></param>
        /// <param name="anyWarningMsg"></param>
        public ScanDocument(string imageFileToRead, string[] channels, bool bIgnoreUnsupportedImage, ref string anyWarningMsg)
        {
            Setup(imageFileToRead);
            List<TiffDirectory> dirlist = new List<TiffDirectory>();
            double refResolution = 0.0;
            UInt32 dirOffset = m_TiffHeader.FirstIFD;
            TiffDirectory dir = null;

            string tmpMake = string.Empty;
            string tmpModel = string.Empty;
            string tmpSoftware = string.Empty;
            string tmpDateTime = string.Empty;
            string tmpHost = string.Empty;
            string tmpArtist = string.Empty;


            // Follows the NextIFD chain until an offset of 0.
            while (dirOffset != 0)
            {
                try
                {
                    // An offset past the end only adds a warning; reading is still attempted.
                    if (dirOffset > m_Stream.Length - 2)
                        anyWarningMsg = anyWarningMsg + string.Format("\t* Next TiffDirectory info is beyond the end of file [TiffDirectory offset = {0}, file length = {1}]\n", dirOffset, m_Stream.Length);

                    // have to get the bigger picture, use the first page to generate the rest
                    dir = new TiffDirectory(m_Stream, dirOffset, refResolution, channels);
                    // Advance first, so each continue below moves on to the next directory.
                    dirOffset = dir.NextIFD;

                    // A page without a line size or strip tables throws unless
                    // bIgnoreUnsupportedImage is set, in which case the page is skipped.
                    if (dir.LineSize == 0 || dir.ImageOffsets == null || dir.ImageByteCounts == null)
                    {
                        if (bIgnoreUnsupportedImage == false)
                            throw new Exception("The scan file has some not supported image(s)");

                        continue;
                    }

                    /// As the last time you process the scan.. the Software Tag has been overwritten by the Viewer.. the new data needs the old values
                    /// As the tags in the individual channels don't add up to the main image tags.. priority is accorded:
                    if (tmpMake == string.Empty) tmpMake = dir.StandardTags.GetTagMake();
                    if (tmpModel == string.Empty) tmpModel = dir.StandardTags.GetTagModel();
                    if (tmpSoftware == string.Empty) tmpSoftware = dir.StandardTags.GetTagSoftware();
                    if (tmpDateTime == string.Empty) tmpDateTime = dir.StandardTags.GetTagDateTime();
                    if (tmpArtist == string.Empty) tmpArtist = dir.StandardTags.GetTagArtist();
                    if (tmpHost == string.Empty) tmpHost = dir.StandardTags.GetTagHost();

                    // These directories still supply the tag strings gathered above, but add no
                    // page.
                    if (dir.Resolution > 10)
                        continue;

                    dir.StandardTags.ConvertTo(ImageHeader);
                    if (ImageHeader.IsAgilentTiff == true)
                        return;
                    else
                    {
                        if (dir.NumOfTags > 0)
                        {
                            // The first page accepted sets the reference resolution for the pages
                            // after it.
                            if (refResolution == 0.0)
                                refResolution = dir.Resolution;
                            dirlist.Add(dir);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The stream is closed on any failure so the file is not left open.
                    m_Stream.Close();
                    throw e;
                }
            }

            ///set ImageHeader to tmpstring if empty string has present in tifftags 
            if (ImageHeader.Make == string.Empty) ImageHeader.Make = tmpMake;
            if (ImageHeader.Model == string.Empty) ImageHeader.Model = tmpModel;
            if (ImageHeader.Software == string.Empty) ImageHeader.Software = tmpSoftware;
            if (ImageHeader.ScanCreationDate == string.Empty) ImageHeader.ScanCreationDate = tmpDateTime;
            if (ImageHeader.Operator == string.Empty) ImageHeader.Operator = tmpArtist;
            if (ImageHeader.HostComputer == string.Empty) ImageHeader.HostComputer = tmpHost;

            m_Directories = dirlist.ToArray();
            //from this data, need to reconstruct what is necessarry to get the data
            NumPages = (UInt32)m_Directories.Length;

            //from part1, we reconstruct the buffers.. could have different parts for each file...
            AllocateBuffers(false);
        }

        /// <summary>
        /// Create a ScanDocument from scratch (new scan), or to write a preview (copy of an existing scan)
        /// </summary>
        /// <param name="imageFile">The file to be written</param>
        /// <param name="newHeader">Header image infomation about this scan</param>
        /// <param name="numchannels"># of channels to expect</param>
        /// <param name="previewscan">produce the other image</param>
        /// <param name="generateSpecialTags">TRUE to include Agilent specific tags</param>
        public ScanDocument(String imageFile, ScanImageHeader newHeader, UInt32 numchannels,
            bool previewscan, bool generateSpecialTags)
        {
            m_accumulatedScanline = null;
            m_numpixelsSampled = null;
            m_packedScanline = null;

            // FileMode.Create truncates an existing file.
            m_Stream = new FileStream(imageFile, FileMode.Create);
            NumPages = 0;
            ImageHeader = newHeader;
            ImageHeader.NumChannels = numchannels;

            // Directory layout: channel c's full-resolution page is at index c, and its reduced
            // page is at numchannels + c.
            UInt32 numPages = ImageHeader.NumPages(previewscan); //will always create BIGGER one
            UInt32 index = 0;

            m_Directories = new TiffDirectory[numchannels * numPages];
            for (index = 0; index < numchannels; index++)
                m_Directories[index] = new TiffDirectory(ImageHeader, index, 1, generateSpecialTags);  //full res

            if (numPages > 1) // it is reduced scan
            {
                for (index = 0; index < numchannels; index++)
                    m_Directories[numchannels + index] = new TiffDirectory(ImageHeader, index, ImageHeader.ReductionFactor(), generateSpecialTags);
            }

            // NumPages is channels × pages, not ImageHeader.NumPages.
            NumPages = (UInt32)m_Directories.Length;

            // Write buffers are sized for the largest directory and strip.
            AllocateBuffers(true);
        }

        /// <summary>
        /// Write the TiffHeader out (this is done before the rest of the scan file)
        /// I could set the offset to anything since I empirically will know the size
        /// of the header.. but for now, the offset will be 8 always..
        /// </summary>
        public void WriteTiffHeader()
        {
            m_Stream.Seek(0, SeekOrigin.Begin);
            m_TiffHeader = new TIFF_HEADER();
            m_TiffHeader.ByteOrder = TiffDict.TIFF_LITTLENDIAN; // hex for II => Intel or PC family
            m_TiffHeader.Version = TiffDict.TIFF_VERSION; // indicate this is a TIFF header
            // The first directory goes straight after the header.
            m_TiffHeader.FirstIFD = m_TiffHeader.SizeOf();
            m_TiffHeader.ToArray(m_outputbuffer, 0);
            m_Stream.Write(m_outputbuffer, 0, (int)m_TiffHeader.SizeOf());
        }

        /// <summary>
        /// Write the page out to disk.
        /// The exceptional part about this function is
        /// 1) The Next Offset doesn't matter.. correct in a second pass
        /// 2) Each and every page is seperated by 4 or more bytes for metadata
        /// </summary>
        /// <param name="page"></param>
        public void WriteDirectory(UInt32 page)
        {
            // The third argument is false only for the last page.
            UInt32 amountwritten = m_Directories[page].ToArray(m_outputbuffer, (UInt32)m_Stream.Position, (page < (NumPages - 1)));
            // The directory goes where DirOffset says, which can differ from the current position.
            if (m_Directories[page].DirOffset != m_Stream.Position)
                m_Stream.Seek(m_Directories[page].DirOffset, SeekOrigin.Begin);
            m_Stream.Write(m_outputbuffer, 0, (int)amountwritten);
        }

        //This fx will rewrite the strip offsets in the individual directory.
        public void UpdateImageStripOffsetsInDirectory(UInt32 page)
        {
            // The position is saved so that the next page's directory is written after this page's
            // strips, not over this directory.
            long origpos = m_Stream.Position;
            UInt32 amountwritten = m_Directories[page].UpdateImageStripOffsetsInDirectory(m_outputbuffer, m_Directories[page].DirOffset, (page < (NumPages - 1)));
            if (m_Directories[page].DirOffset != m_Stream.Position)
                m_Stream.Seek(m_Directories[page].DirOffset, SeekOrigin.Begin);
            m_Stream.Write(m_outputbuffer, 0, (int)amountwritten);
            //Test and put the Cursor back to where it was!
            m_Stream.Seek(origpos, SeekOrigin.Begin);
        }

        /// <summary>
        /// Add a raw Scan line to a page.
        /// It doesn't matter if it is full res or reduced res, the underlying scanline will
        /// do the proper combination.
        /// </summary>
        /// <param name="page"></param>
        /// <param name="linenumber"></param>
        /// <param name="line"></param>
        public void AddScanline(UInt32 page, UInt32 linenumber, UInt32[] line)
        {
            // With reqfactor above 1, this page is a reduced one, made by averaging blocks of
            // pixels.
            UInt32 reqfactor = m_Directories[page].ReductionFactor;
            //accumulate until we have reached the number of rows..
            if (reqfactor > 1)
            {
                //systematic subsampling is done here..  Now the question is what
                //do the accumulators look like
                //they don't really get reset until time to create the row
                //the other way would be to fill up the accumulators and write it out
                //until it is written out.. IE it would take num rows to fill it in,
                //doesn't speed things up or part the immediacy of delivering a preview.
                UInt32 lsize = m_Directories[page].LineSize / 2;
                // Seeks to the strip that this line falls in.
                TestAndSeek(page, linenumber, lsize, reqfactor, (UInt32)line.Length, true);
                if (linenumber == 0)
                {
                    ZeroAccumulators(lsize);
                    m_accumulatedScanline = new UInt32[lsize];
                    m_numpixelsSampled = new UInt32[lsize];
                    CountLineNo = 0; // This is for initializing the count for the preview image.
                }
                //if the last line was in the last pass,
                //then finish off this pass.
                else if (((linenumber + 1) % reqfactor) == 0)
                {
                    ConvertAndWriteAccumulators(lsize, page, linenumber);
                    ZeroAccumulators(lsize);
                }

                //either accummulate or write it out.
                if (((linenumber + 1) % reqfactor) != 0)
                {
                    for (UInt32 cx = 0; cx < lsize; cx++)
                    {
                        for (UInt32 cy = 0; cy < m_Directories[page].ReductionFactor; cy++)
                        {
                            // A source line shorter than lsize × reqfactor leaves the trailing
                            // pixels with fewer samples.
                            if (cx * reqfactor + cy >= line.Length)
                                break;
                            m_accumulatedScanline[cx] += line[cx * reqfactor + cy];
                            m_numpixelsSampled[cx]++;
                        }
                    }
                    //skip writing out since we need more data
                    //to reduce the quality..
                    return;
                }
            }
            //this is a raw scan image.     
            else if (ImageHeader.ScanTIFFType == TiffDynamicRangeType.Tiff16bits)
            {
                //have to convert the unsigned ints to unsigned short ints.
                UInt32 lsize = m_Directories[page].LineSize / 2;
                //Don't write data outside of region, just discard it!
                TestAndSeek(page, linenumber, lsize, reqfactor, (UInt32)line.Length, true);
                for (UInt32 cx = 0; cx < lsize; cx++)
                {
                    // Values above 16 bits are clamped to 65535.
                    if (line[cx] > UInt16.MaxValue)
                        BitConverter.GetBytes(UInt16.MaxValue).CopyTo(m_bscanline, cx * 2);
                    else
                        BitConverter.GetBytes((UInt16)line[cx]).CopyTo(m_bscanline, cx * 2);
                }

                if (m_Directories[page].StandardTags.GetInt(TiffDict.TIFFTAG_COMPRESSION) == TiffDict.COMPRESSION_LZW)
                {
                    // Twice the raw strip size leaves room for LZW output longer than its input.
                    if (m_uncompressed == null)
                        m_uncompressed = new byte[m_Directories[page].LineSize * m_Directories[page].RowsPerStrip * 2];
                    // The whole m_bscanline buffer is encoded as one strip.
                    int length = m_Directories[page].Compressor.Encode(m_bscanline, ref m_uncompressed);
                    m_Stream.Write(m_uncompressed, 0, length);
                    //need to adjust size..
                    m_Directories[page].StandardTags.ImageStripByteCounts.Value[linenumber] = (UInt32)length;
                    // Offsets are rebuilt as running sums of byte counts. For example, with a base
                    // of 1000 and counts of 30 and 25, the offsets are 1000 and 1030, and the next
                    // one is 1055.
                    UInt32 nextStripOff = m_Directories[page].StandardTags.ImageStripOffsets.Value[0]; // set to base strip offset;
                    for (int i = 0; i < linenumber + 1; i++)
                    {
                        m_Directories[page].StandardTags.ImageStripOffsets.Value[i] = nextStripOff;
                        nextStripOff = nextStripOff + m_Directories[page].StandardTags.ImageStripByteCounts.Value[i];
                    }
                    // The last row has no following entry to pre-fill.
                    if (linenumber < m_Directories[page].StandardTags.GetInt(TiffDict.TIFFTAG_IMAGELENGTH) - 1)
                        m_Directories[page].StandardTags.ImageStripOffsets.Value[linenumber + 1] = nextStripOff;

                }
                else // No LZW Compression
                    m_Stream.Write(m_bscanline, 0, (int)(lsize * 2));
            }
            else //put it into the chart
            {
                //have to convert the unsigned ints to unsigned shorts ints.
                UInt32 lsize = m_Directories[page].LineSize / 4;
                //Don't write data outside of region, just discard it!         
                TestAndSeek(page, linenumber, lsize, reqfactor,
                    m_Directories[page].CustomTags.PackedLineLength((UInt32)line.Length), true);
                m_Directories[page].CustomTags.PackBuffer(m_packedScanline, line, lsize, (UInt32)line.Length);
                for (UInt32 cx = 0; cx < lsize; cx++)
                    BitConverter.GetBytes(m_packedScanline[cx]).CopyTo(m_bscanline, cx * 4);

                // Same strip bookkeeping as the 16-bit case above.
                if (m_Directories[page].StandardTags.GetInt(TiffDict.TIFFTAG_COMPRESSION) == TiffDict.COMPRESSION_LZW)
                {
                    if (m_uncompressed == null)
                        m_uncompressed = new byte[m_Directories[page].LineSize * m_Directories[page].RowsPerStrip * 2];
                    int length = m_Directories[page].Compressor.Encode(m_bscanline, ref m_uncompressed);
                    m_Stream.Write(m_uncompressed, 0, length);
                    //need to adjust size..
                    m_Directories[page].StandardTags.ImageStripByteCounts.Value[linenumber] = (UInt32)length;
                    UInt32 nextStripOff = m_Directories[page].StandardTags.ImageStripOffsets.Value[0];
                    for (int i = 0; i < linenumber + 1; i++)
                    {
                        m_Directories[page].StandardTags.ImageStripOffsets.Value[i] = nextStripOff;
                        nextStripOff = nextStripOff + m_Directories[page].StandardTags.ImageStripByteCounts.Value[i];
                    }
                    if (linenumber < m_Directories[page].StandardTags.GetInt(TiffDict.TIFFTAG_IMAGELENGTH) - 1)
                        m_Directories[page].StandardTags.ImageStripOffsets.Value[linenumber + 1] = nextStripOff;
                }
                else
                    m_Stream.Write(m_bscanline, 0, (int)(lsize * 4));
            }
        }

        /// <summary>
        /// Close the finished file
        /// </summary>
        public void Close()
        {
            // A second Close does nothing, since the stream is set to null.
            if (m_Stream != null)
            {
                m_Stream.Flush();
                m_Stream.Close();
                m_Stream.Dispose();
                m_Stream = null;
            }
        }

        /// <summary>
        /// The strip index and page currently decoded in m_uncompressed. A value of -1 means
        /// nothing has been decoded yet.
        /// </summary>
        int lastscanlineread = -1;
        int lastpageread = -1;

        /// <summary>
        /// Read a Scan Line from the image, Doing the scaling if necessary from the full scale
        /// image.
        /// The real number of lines is what is in the img file (imagelength attribute) but because of systematic sampling, we return the truncated/works lines as the imagelength
        /// </summary>
        /// <param name="page"></param>
        /// <param name="linenumber"></param>
        /// <param name="line"></param>
        public void GetScanline(UInt32 page, UInt32 linenumber, ref UInt32[] line)
        {
            int cur = 0;
            UInt32 reqfactor = m_Directories[page].ReductionFactor;
            // 16-bit and reduced pages are read as 16-bit samples, and any other page as packed
            // 32-bit words.
            if ((ImageHeader.ScanTIFFType == TiffDynamicRangeType.Tiff16bits) || (reqfactor > 1))
            {
                //have to convert the unsigned ints to unsigned short ints.
                UInt32 lsize = m_Directories[page].LineSize / 2;
                // A caller's array is reused and must hold at least lsize entries.
                if (line == null)
                    line = new UInt32[lsize];
                // A strip is read and decoded only when the line falls in a different strip or
                // page.
                if (lastscanlineread != linenumber / m_Directories[page].RowsPerStrip || lastpageread != page)
                {
                    // Sized by the first page read.
                    if (m_uncompressed == null)
                        m_uncompressed = new byte[m_Directories[page].LineSize * m_Directories[page].RowsPerStrip];
                    // The returned length is the distance to the next strip offset, or the stored
                    // byte count for the last strip.
                    UInt32 lengthtoread = TestAndSeek(page, linenumber, lsize, reqfactor, (UInt32)line.Length, false);
                    if (lengthtoread > m_bscanline.Length)
                        m_bscanline = new byte[lengthtoread];
                    int numread = m_Stream.Read(m_bscanline, 0, (int)lengthtoread);
                    // A short read is tolerated only for the last strip.
                    if (numread != lengthtoread)
                    {
                        UInt32 cn = linenumber / m_Directories[page].RowsPerStrip / reqfactor;
                        if (cn < m_Directories[page].ImageOffsets.Length - 1)
                            throw new Exception(string.Format(
                                "Not enough tiff image data to read at strip {0} of page {1}: expected data = {2} bytes, actually read = {3} bytes [around image row {4} to {5}].",
                                                                               cn + 1, page + 1, lengthtoread,
                                                                               numread, linenumber + 1,
                                                                               linenumber + 8));
                    }
                    m_Directories[page].Compressor.Decode(m_bscanline, ref m_uncompressed);
                    lastscanlineread = (int)(linenumber / m_Directories[page].RowsPerStrip);
                    lastpageread = (int)page;
                }
                cur = (int)(lsize * 2) * (int)(linenumber % m_Directories[page].RowsPerStrip);
                for (int i = 0; i < lsize; i++)
                {
                    //THe if is nec to handle case of having to women and over read a line..
                    if (cur + 1 < m_uncompressed.Length)
                        line[i] = BitConverter.ToUInt16(m_uncompressed, cur);
                    else
                        line[i] = 0;
                    cur += 2;
                }
            }
            else //this is a chart format image..
            {
                //have to convert the unsigned ints to unsigned short ints.
                UInt32 lsize = m_Directories[page].LineSize / 4;
                // Unpacked lines hold ImageWidth pixels, not lsize words.
                if (line == null)
                    line = new UInt32[ImageHeader.ImageWidth];
                if (lastscanlineread != linenumber / m_Directories[page].RowsPerStrip || lastpageread != page)
                {
                    if (m_uncompressed == null)
                        m_uncompressed = new byte[m_Directories[page].LineSize * m_Directories[page].RowsPerStrip];
                    UInt32 lengthtoread = TestAndSeek(page, linenumber, lsize, reqfactor, (UInt32)line.Length, false);
                    if (lengthtoread > m_bscanline.Length)
                        m_bscanline = new byte[lengthtoread];
                    // Cleared so that a short read leaves zeros rather than bytes from the
                    // previous strip.
                    Array.Clear(m_bscanline, 0, m_bscanline.Length);
                    int numread = m_Stream.Read(m_bscanline, 0, (int)lengthtoread);
                    if (numread != lengthtoread)
                    {
                        UInt32 cn = linenumber / m_Directories[page].RowsPerStrip / reqfactor;
                        if (cn < m_Directories[page].ImageOffsets.Length - 1)
                            throw new Exception(string.Format(
                                "Not enough tiff image data to read at strip {0} of page {1}: expected data = {2} bytes, actually read = {3} bytes [around image row {4} to {5}].",
                                                                               cn + 1, page + 1, lengthtoread,
                                                                               numread, linenumber + 1,
                                                                               linenumber + 8));
                    }
                    m_Directories[page].Compressor.Decode(m_bscanline, ref m_uncompressed);
                    lastscanlineread = (int)(linenumber / m_Directories[page].RowsPerStrip);
                    lastpageread = (int)page;
                }
                cur = (int)(lsize * 4) * (int)(linenumber % m_Directories[page].RowsPerStrip);
                UInt32 pixelValue = 0;
                if (m_packedScanline == null)
                    m_packedScanline = new UInt32[lsize];
                for (int i = 0; i < lsize; i++)
                {
                    m_packedScanline[i] = BitConverter.ToUInt32(m_uncompressed, cur);
                    cur += 4;
                }
                m_Directories[page].CustomTags.UnPackBuffer(m_packedScanline, line, lsize, ImageHeader.ImageWidth);
                for (int i = 0; i < line.Length; i++)
                {
                    pixelValue = line[i];
                    // 1048575 is 2^20 - 1, the largest value this format accepts.
                    if (pixelValue > 1048575)
                    {
                        throw new Exception(string.Format("Image data (row = {0}, column = {1}, value = {2}) is larger than 20-bit value, not supported!.", linenumber + 1, i, pixelValue));
                    }
                }
            }
        }
        #endregion

        #region extra methods (image convenience functions)

        /// <summary>
        /// Verify region
        /// </summary>
        /// <param name="region"></param>
        public void TestRegion(tRegion region)
        {
            // Zero width and height mean the whole scan. A region with only one of them zero is
            // not expanded and is just bounds-checked.
            if ((region.m_Width == 0) && (region.m_Height == 0))
            {
                region.m_Left = 0;
                region.m_Width = ImageHeader.ImageWidth;
                region.m_Top = 0;
                region.m_Height = ImageHeader.ImageLength;
            }
            //can't do anything right..
            if ((region.m_Left + region.m_Width > ImageHeader.ImageWidth) ||
                (region.m_Top + region.m_Height > ImageHeader.ImageLength))
            {
                throw new Exception("Region outside of Scan");
            }
        }

        /// <summary>
        /// For very  massively large images, the entire histogram can occupy upwards of
        /// 200Mb of ram.  This function builds a scaling only for one region to speed it up.
        /// (Also follows my objectified imaging approach)
        /// </summary>
        /// <returns></returns>
        public ProcessImageOperation[] BuildScaling(tRegion region, ProcessImageOperation red, ProcessImageOperation green)
        {
            ProcessImageOperation[] pixelOpArray = new ProcessImageOperation[ImageHeader.NumChannels];
            UInt32[] tempRow = null;

            //we need to reset the  histograms..
            for (int cx = 0; cx < ImageHeader.NumChannels; cx++)
            {
                // Channels that are neither red nor green get no operation and are skipped.
                if (ImageHeader.Channels[cx].channel == (uint)eChannel.eRed)
                    pixelOpArray[cx] = red;
                else if (ImageHeader.Channels[cx].channel == (uint)eChannel.eGreen)
                    pixelOpArray[cx] = green;
                if (pixelOpArray[cx] != null)
                    pixelOpArray[cx].Reset();
            }
            //we need to compute the histograms..   
            if (pixelOpArray != null)
            {
                for (int cy = 0; cy < ImageHeader.NumChannels; cy++)
                {
                    if (pixelOpArray[cy] == null)
                        continue;
                    // The page index passed is the channel index, which matches the layout where
                    // channel c's full-resolution page is page c.
                    for (UInt32 cx = region.m_Top; cx < region.m_Height + region.m_Top; cx++)
                    {
                        GetScanline((UInt32)cy, cx, ref tempRow);
                        for (UInt32 cz = region.m_Left; cz < region.m_Width + region.m_Left; cz++)
                            pixelOpArray[cy].VisitPixel((int)cz, (int)cx, (int)tempRow[cz]);
                    }
                }
            }
            return pixelOpArray;
        }

        public Bitmap GetImage(tRegion region, Bitmap BM, ProcessImageOperation red, ProcessImageOperation green, bool doVisit)
        {
            UInt32 numch = ImageHeader.NumChannels;
            bool haspreview = m_Directories[0].CustomTags.HasPreviewScans == 1;

            //create a new one if the old one doesn't fit the criteria..
            //that is either its size is wrong, OR it has a special extra
            //preview image.
            if (BM == null || BM.Width != region.m_Width || BM.Height != region.m_Height)
                BM = new Bitmap((int)region.m_Width,
                    (int)region.m_Height, PixelFormat.Format24bppRgb);

            ProcessImageOperation[] pixelOpArray = new ProcessImageOperation[numch];
            UInt32[] tempRow = null;

            Rectangle fullresrect;
            BitmapData bmd;
            IntPtr Scan0;
            int Length = 0;
            byte[] rgbValues;
            int offset = 0;

            //we need to reset the  histograms..
            for (int cx = 0; cx < numch; cx++)
            {
                if (ImageHeader.Channels[cx].channel == (uint)eChannel.eRed)
                    pixelOpArray[cx] = red;
                else if (ImageHeader.Channels[cx].channel == (uint)eChannel.eGreen)
                    pixelOpArray[cx] = green;
                // With doVisit false, the operations keep their earlier state, so mapping uses
                // statistics gathered before.
                if ((doVisit != false) && (pixelOpArray[cx] != null))
                    pixelOpArray[cx].Reset();
            }
            //we need to compute the histograms..   
            if ((doVisit != false) && (pixelOpArray != null))
            {
                for (int cy = 0; cy < numch; cy++)
                {
                    if (pixelOpArray[cy] == null)
                        continue;
                    for (UInt32 cx = region.m_Top; cx < region.m_Height + region.m_Top; cx++)
                    {
                        GetScanline((UInt32)cy, cx, ref tempRow);
                        for (UInt32 cz = region.m_Left; cz < region.m_Width + region.m_Left; cz++)
                        {
                            pixelOpArray[cy].VisitPixel((int)cz, (int)cx, (int)tempRow[cz]);
                        }
                    }
                }
            }
            //we now need to implant the image data.
            fullresrect = new Rectangle(0, 0,
                (int)region.m_Width, (int)region.m_Height);
            // The whole locked area is copied in first, so the bytes of channels not written keep
            // the bitmap's existing values.
            bmd = BM.LockBits(fullresrect, ImageLockMode.ReadWrite, BM.PixelFormat);
            Scan0 = bmd.Scan0;
            Length = bmd.Stride * BM.Height;
            rgbValues = new Byte[Length];

            Marshal.Copy(Scan0, rgbValues, 0, Length);

            try
            {
                for (int cy = 0; cy < numch; cy++)
                {
                    // Channel 0 lands on byte 2 and channel 1 on byte 1 of each pixel.
                    int channeloffset = 2 - (int)ImageHeader.Channels[cy].channel;//bitmaps are in the colors BGR not RGB
                    for (UInt32 cx = region.m_Top; cx < region.m_Height + region.m_Top; cx++)
                    {
                        // Rows start at multiples of Stride, which can include padding past width
                        // × 3 bytes.
                        offset = (int)(cx - region.m_Top) * bmd.Stride + channeloffset;
                        GetScanline((UInt32)cy, cx, ref tempRow);
                        for (UInt32 cz = region.m_Left; cz < region.m_Width + region.m_Left; cz++)
                        {
                            // Without an operation, only the low byte of the raw value is kept.
                            rgbValues[offset] = (byte)tempRow[cz];
                            if (pixelOpArray[cy] != null)
                            {
                                rgbValues[offset] = (byte)pixelOpArray[cy].TransformPixel((int)tempRow[cz]);
                            }
                            // Steps of 3 bytes per pixel match Format24bppRgb.
                            offset += 3;
                        }
                    }
                }
                System.Runtime.InteropServices.Marshal.Copy(rgbValues, 0, Scan0, Length);
            }
            finally
            {
                // Unlocked in finally so the bitmap is not left locked if a read throws.
                BM.UnlockBits(bmd);
            }

            return BM;
        }
        #endregion

        #region private methods

        /// <summary>
        /// AllocateBuffers is a really important file,  The reason is that when we write the
        /// Scan file, we only know as much as is in the Scan Record, BUT when we read we know what
        /// AS-WRITTEN is in the file.  If the Scan Record HAS been asthenically changed,
        /// then the reconstruced values are NOT the same.
        /// There are three situations, 
        /// 1) when we are writing the file and need to reconstruct bigger buffers-
        ///     this corresponds (ScanTiffDirectory(head, outprop, page, generateSpecialTags))
        /// 2) When we read and reconstruct as written.  True Only if
        /// 3) When we read and reconstruct what was intended.
        ///
        /// ScanTiffDirectory is now static anyway so I could construct it outside and throw it
        /// into the constructor of Scan for #1 AND eliminate branches
        /// </summary>
        /// <param name="writeBuffers"></param>
        protected void AllocateBuffers(bool writeBuffers)
        {
            UInt32 maxstrip = 0;
            UInt32 maxheader = 0;

            for (UInt32 cx = 0; cx < NumPages; cx++)
            {
                // m_outputbuffer must hold the largest directory.
                UInt32 headerbytes = m_Directories[cx].HeaderSize();
                UInt32 linesize = m_Directories[cx].LineSize;
                if (headerbytes > maxheader)
                    maxheader = headerbytes;
                if ((linesize * m_Directories[cx].RowsPerStrip) > maxstrip)
                    maxstrip = (linesize * m_Directories[cx].RowsPerStrip);
                if (!writeBuffers)
                {
                    //Since we read-as-written, can have variable sized pages..
                    //so cycle through the image offset pointers.
                    UInt32 calcbytecount = 0;
                    UInt32 fileByteCount = 0;
                    for (int px = 0; px < m_Directories[cx].ImageOffsets.Length; px++)
                    {
                        fileByteCount = m_Directories[cx].ImageByteCounts[px];
                        //If not the last offset, calc the the implied length
                        if (px < m_Directories[cx].ImageOffsets.Length - 1)
                        {
                            // The gap to the next offset is used when it is larger than the stored
                            // count. For example, with offsets 100 and 180 and a stored count of
                            // 60, 80 bytes are used. The last strip keeps its stored count.
                            calcbytecount = (m_Directories[cx].ImageOffsets[px + 1] -
                                m_Directories[cx].ImageOffsets[px]);
                            //Washout the length in the file is WRONG.. use the calculated one.
                            if ((fileByteCount != calcbytecount) && (calcbytecount > fileByteCount))
                                fileByteCount = calcbytecount;
                        }
                        if (fileByteCount > maxstrip)
                            maxstrip = fileByteCount;
                    }
                }
            }

            // Large enough for any single strip of any page.
            m_bscanline = new byte[maxstrip];

            if (writeBuffers)
            {
                m_outputbuffer = new byte[maxheader];
                // maxstrip is in bytes, so / 4 gives 32-bit words.
                m_accumulatedScanline = new UInt32[maxstrip / 4];
                m_numpixelsSampled = new UInt32[maxstrip / 4];
                m_packedScanline = new UInt32[maxstrip / 4];
            }
        }

        /// <summary>
        /// The reason this second fx must exist is best shown by example
        /// We have have a regular document with N*24bit channels
        /// We have a preview image which is N/16 * 16bit channels
        /// BUT we only write once for BOTH images.  This means that we attempt to write
        /// 17 channels, when really we intended to have 16*17 channels.
        /// BY setting aside a 17th buffer I should see clear mem at the appropriate places..
        /// (IE from center to end of line the number will be zero out to the edge of the document)
        /// </summary>
        /// <param name="page"></param>
        /// <param name="linenumber"></param>
        /// <param name="lsize"></param>
        /// <param name="rf"></param>
        /// <param name="LineLength">If the source row has more pixels than the destination..</param>
        /// <param name="AssertOnSeek">Should we be seeking?</param>
        /// <returns>Amount that the InStream Has Advanced</returns>
        protected UInt32 TestAndSeek(UInt32 page, UInt32 linenumber, UInt32 lsize, UInt32 rf,
            UInt32 LineLength, bool AssertOnSeek)
        {
            UInt32 rows = m_Directories[page].RowsPerStrip;
            int offsetindex = (int)((linenumber / rows) / rf);

            // The fallback length is width × rows × bits / 8, such as 200 × 1 × 16 / 8 = 400. It
            // is used with no seek when the index is past the strip table.
            UInt32 lengthtoread = m_Directories[page].StandardTags.GetInt(TiffDict.TIFFTAG_IMAGEWIDTH) *
                rows * m_Directories[page].StandardTags.GetInt(TiffDict.TIFFTAG_BITSPERSAMPLE) / 8;

            if (offsetindex < m_Directories[page].ImageOffsets.Length)
            {
                // Sequential access needs no seek.
                if (m_Directories[page].ImageOffsets[offsetindex] != (UInt32)m_Stream.Position)
                {
                    m_Stream.Seek(m_Directories[page].ImageOffsets[offsetindex], SeekOrigin.Begin);
                }

                UInt32 expectedlengthtoread = m_Directories[page].ImageByteCounts[offsetindex];
                UInt32 curOffset = m_Directories[page].ImageOffsets[offsetindex];
                if (offsetindex < m_Directories[page].ImageOffsets.Length - 1)
                    lengthtoread = m_Directories[page].ImageOffsets[offsetindex + 1] - curOffset;
                else
                    lengthtoread = expectedlengthtoread;
            }
            return lengthtoread;
        }

        /// <summary>
        /// Reset the accumulators to zero
        /// </summary>
        /// <param name="lsize"></param>
        protected void ZeroAccumulators(UInt32 lsize)
        {
            for (UInt32 cx = 0; cx < lsize; cx++)
            {
                m_accumulatedScanline[cx] = 0;
                m_numpixelsSampled[cx] = 0;
            }
        }

        /// <summary>
        /// Write out the averaged pixels into a preview image.
        /// This fx also updates the 2nd directory (preview offsets..)
        /// </summary>
        /// <param name="lsize"></param>
        protected void ConvertAndWriteAccumulators(UInt32 lsize, UInt32 page, UInt32 linenumber)
        {
            for (UInt32 cx = 0; cx < lsize; cx++)
            {
                // A pixel with no samples gets 1 as its count, so it averages to 0 instead of
                // dividing by zero.
                if (m_numpixelsSampled[cx] == 0)
                    m_numpixelsSampled[cx] = 1;
                // The average is clamped to 65535.
                if (m_accumulatedScanline[cx] / m_numpixelsSampled[cx] > UInt16.MaxValue)
                    BitConverter.GetBytes(UInt16.MaxValue).CopyTo(m_bscanline, cx * 2);
                else
                    BitConverter.GetBytes((UInt16)(m_accumulatedScanline[cx] / m_numpixelsSampled[cx])).CopyTo(m_bscanline, cx * 2);
            }
            if (m_Directories[page].StandardTags.GetInt(TiffDict.TIFFTAG_COMPRESSION) == TiffDict.COMPRESSION_LZW)
            {
                if (m_uncompressedPreview == null)
                    m_uncompressedPreview = new byte[lsize * 2 * 2];
                if (m_previewbuffer == null)
                    m_previewbuffer = new byte[lsize * 2];
                // Only one reduced line of lsize × 2 bytes is copied, so the encoder sees exactly
                // that line and not the rest of m_bscanline.
                for (int i = 0; i < m_previewbuffer.Length; i++)
                    m_previewbuffer[i] = m_bscanline[i];

                int length = m_Directories[page].Compressor.Encode(m_previewbuffer, ref m_uncompressedPreview);
                m_Stream.Write(m_uncompressedPreview, 0, length);
                //need to adjust size..
                linenumber = CountLineNo;
                CountLineNo = CountLineNo + 1;

                m_Directories[page].StandardTags.ImageStripByteCounts.Value[linenumber] = (UInt32)length;
                UInt32 nextStripOff = m_Directories[page].StandardTags.ImageStripOffsets.Value[0]; // set to base strip offset;
                for (int i = 0; i < linenumber + 1; i++)
                {
                    m_Directories[page].StandardTags.ImageStripOffsets.Value[i] = nextStripOff;
                    nextStripOff = nextStripOff + m_Directories[page].StandardTags.ImageStripByteCounts.Value[i];
                }
                if (linenumber < m_Directories[page].StandardTags.GetInt(TiffDict.TIFFTAG_IMAGELENGTH) - 1)
                    m_Directories[page].StandardTags.ImageStripOffsets.Value[linenumber + 1] = nextStripOff;
            }
            else
                m_Stream.Write(m_bscanline, 0, (int)(lsize * 2));
        }

        //this is probably not the best location for this (bit twiddling)
        private static Byte[] ReverseBytes(Byte[] inArray)
        {
            Byte temp;

            int highCtr = inArray.Length - 1;

            for (int ctr = 0; ctr < inArray.Length / 2; ctr++)
            {
                temp = inArray[ctr];
                inArray[ctr] = inArray[highCtr];
                inArray[highCtr] = temp;
                highCtr -= 1;
            }
            return inArray;
        }

        /// <summary>
        /// Given a full path and a scan file, open it up and determine its validity.
        /// </summary>
        /// <param name="imageFileToRead"></param>
        private void Setup(String imageFileToRead)
        {
            m_accumulatedScanline = null;
            m_numpixelsSampled = null;
            m_packedScanline = null;

            // Open the file stream with retrying, in case the file is in use
            int retries = 30;
            // An IOException, including a missing file, is retried up to 30 times, 200 ms apart,
            // about 6 seconds in all. Other exceptions propagate at once.
            for (int i = 0; i < retries; ++i)
            {
                try
                {
                    // Share the file for reading, in case someone else is writing
                    m_Stream = new FileStream(imageFileToRead, FileMode.Open,
                                              FileAccess.Read, FileShare.Read);
                    break;
                }
                catch (IOException e)
                {
                    if (i + 1 == retries)
                        throw (e);

                    // File sharing violation, retry after a delay
                    Thread.Sleep(200);
                    continue;
                }
            }

            m_TiffHeader = new TIFF_HEADER();
            // A file shorter than the TIFF header is rejected.
            if (m_Stream.Length < m_TiffHeader.SizeOf())
            {
                m_Stream.Close();
                throw new Exception("Bad File size");
            }

            m_outputbuffer = new byte[m_TiffHeader.SizeOf()];
            m_Stream.Seek(0, SeekOrigin.Begin);
            m_Stream.Read(m_outputbuffer, 0, (int)m_TiffHeader.SizeOf());
            m_TiffHeader.ToClass(m_outputbuffer, 0, 0);
            bool isLittleEndianMachine = BitConverter.IsLittleEndian;
            if (m_TiffHeader.ByteOrder != TiffDict.TIFF_LITTLENDIAN && isLittleEndianMachine)
                m_outputbuffer = ReverseBytes(m_outputbuffer);

            // Only little-endian TIFF with the expected version is accepted.
            if ((m_TiffHeader.ByteOrder != TiffDict.TIFF_LITTLENDIAN) ||
                (m_TiffHeader.Version != TiffDict.TIFF_VERSION))
            {
                m_Stream.Close();
                throw new Exception("Bad magic header");
            }
            // The constructors fill this header from the directories.
            ImageHeader = new ScanImageHeader();
        }

        #endregion

        #region Properties
        /// <summary>
        /// The set of information contained in the Scan file
        /// </summary>
        public ScanImageHeader ImageHeader { get; protected set; }

        /// <summary>
        /// Number of pages of this image 
        /// (can have the reduced image appended to it)
        /// </summary>
        public UInt32 NumPages { get; protected set; }

        public bool HasAgilentTag
        {
            get
            {
                if (m_Directories == null || m_Directories.Length == 0)
                    return false;
                for (int i = 0; i < m_Directories.Length; i++)
                {
                    // True if any directory carries the tag.
                    if (m_Directories[i].StandardTags.HasAgilentTag)
                        return true;
                }

                return false;
            }
        }

        private uint CountLineNo;

        #endregion
    }
}
