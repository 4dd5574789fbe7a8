/*
 * Converts scanner image metadata between a header object and a fixed-layout TIFF byte tag, and
 * supplies the pieces around it: pixel packing, bit-level code reading and writing, pixel
 * intensity transforms, and coordinate transforms over a rectangular region. The tag block sizes
 * its nested elements from TifAttr counts in its constructor, is filled by Initialize or Convert,
 * and is read back by ConvertTo. Its serialized form is the base element data followed by one
 * extra status buffer, which DataSize, ToArray and ToClass must handle in the same order. The
 * intensity transforms share a visit-then-transform protocol through ProcessImageOperation.
 * GeometryChange picks one mapping delegate at construction and returns every result in a single
 * reused point object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;

namespace Agilent.MicroArray.ScanImageLib
{
    /// <summary>
    /// Metadata record stored as one TIFF tag of byte type; the TifAttr counts on the properties
    /// decide the sizes of the arrays and nested elements that make up its binary layout.
    /// </summary>
    internal class AgilentTags : TiffMultiElement
    {
        /// <summary>
        /// Backing buffer for szStatus, written after the base data and counted in DataSize, so
        /// ToArray, ToClass and DataSize must stay in step about it.
        /// </summary>
        private FixedStringElement m_overflowstring;
        public uint StructVersion { get; set; }
        public uint NumImages { get; set; }
        [TifAttr(Num = kMaxImages)]
        public uint[] PMTChannel { get; set; }
        /// <summary>
        /// A 4 by 4 matrix stored row by row: entry (i, j) is at i * kMaxImages + j.
        /// </summary>
        [TifAttr(Num = 16)] 
        public double[] CrossTalk { get; set; }
        public double xMicronsPerPixel { get; set; }
        public double yMicronsPerPixel { get; set; }
        [TifAttr(Num = kGUIDsize)]
        public FixedStringElement Reserved1 { get; set; } 
        [TifAttr(Num = kSerialNumSize)]
        public FixedStringElement ScannerSerialNum { get; set; } 
        public uint FactorX { get; set; }
        public uint FactorY { get; set; }
        public uint Rescans { get; set; }
        /// <summary>
        /// Stored as edges (Left, Top, Right, Bottom), while the header keeps origin plus width and
        /// height; Convert and ConvertTo translate between the two forms.
        /// </summary>
        public fRECTElement CropRegion { get; set; }
        public fRECTElement ScanRegion { get; set; }
        [TifAttr(Num = kMaxImages)]
        public double[] PMTVoltage { get; set; }
        [TifAttr(Num = kMaxImages)]
        public double[] LaserPower { get; set; }
        public GUIDElement CreationGUID { get; set; }
        public GUIDElement OriginalGUID { get; set; }
        /// <summary>
        /// One element holding four parallel arrays, each with kMaxImages entries, built in the
        /// constructor from this count.
        /// </summary>
        [TifAttr(Num = kMaxImages)]
        public DarkOffsetElement DarkOffset { get; set; }
        public SizeElement BinSize { get; set; }
        [TifAttr(Num = kBarcodeSize)]
        public FixedStringElement Barcode { get; set; }
        /// <summary>
        /// Status text whose storage is the separate m_overflowstring buffer passed in by the
        /// constructor.
        /// </summary>
        [TifAttr(Num = kDescriptionSize)]
        public OverflowStringElement szStatus { get; set; }
        public uint IsAgilentBarcode { get; set; }
        public double Slope { get; set; }
        public double ImageWidth { get; set; }
        public double YOffset { get; set; }
        public uint HasPreviewScans { get; set; }
        public double PercentAutoFocusHold { get; set; }
        [TifAttr(Num = kMaxImages)]
        public double[] Sensitivity { get; set; }
        public uint NumberOfFiles { get; set; }
        public uint NumberOfChannels { get; set; }
        [TifAttr(Num = kOrientationSize)]
        public FixedStringElement ImageOrientation { get; set; }
        [TifAttr(Num = kMaxImages)]
        public uint[] SaturationValue { get; set; }
        public double GlassThickness { get; set; }

        /// <summary>
        /// Position i matches eScanOrientation value i: Convert indexes this array by the enum
        /// value and ConvertTo casts the matching index back, so its order must follow the enum.
        /// </summary>
        private string[] m_Orientation = { "FsPortUp", "FsPortDown", "BsLandLeft", "BsLandRight", "BsPortUp", "BsPortDown", "FsLandRight", "FsLandLeft" };

        /// <summary>
        /// Creates the nested element objects for the properties whose types need them; properties
        /// of other types are not touched by this loop.
        /// </summary>
        public AgilentTags()
        {
            TiffType = TIFFDataType.TIFF_BYTE;

            // Get the size attribute for each property and 
            // set its value
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                // The count is used only by the overflow string and dark offset branches below.
                uint numElems = this.GetNumElements(property); 
         
                // Check for value
                if (property.PropertyType == typeof(OverflowStringElement))
                {
                    // For szStatus (count 256) this makes a 2048-byte buffer, 256 times kMultSize.
                    m_overflowstring = new FixedStringElement(numElems * kMultSize);
                    property.SetValue(this, new OverflowStringElement(numElems, m_overflowstring), null);
                }
                else if (property.PropertyType == typeof(fRECTElement))
                {
                    property.SetValue(this, new fRECTElement(), null);
                }
                else if (property.PropertyType == typeof(GUIDElement))
                {
                    property.SetValue(this, new GUIDElement(), null);
                }
                else if (property.PropertyType == typeof(SizeElement))
                {
                    property.SetValue(this, new SizeElement(), null);
                }
                else if (property.PropertyType == typeof(DarkOffsetElement))
                {
                    property.SetValue(this, new DarkOffsetElement(numElems), null);
                }
            }
        }

        /// <summary>
        /// Upper bound on channels; every per-channel array and loop in this class assumes at most
        /// four entries, and CrossTalk holds its square.
        /// </summary>
        private const uint kMaxImages = 4;
        private const uint kBSPheaderVersion = 11;

        private const uint kGUIDsize = 40;
        private const uint kSerialNumSize = 128;
        private const uint kBarcodeSize = 128;
        private const uint kDescriptionSize = 256;
        private const uint kOrientationSize = 12; 
        private const uint kMultSize = 8;
 
        /// <summary>
        /// Resets the record to defaults for a scan with numchannels channels; per-channel arrays
        /// other than CrossTalk keep their contents.
        /// </summary>
        public void Initialize(uint numchannels)
        {
            StructVersion = kBSPheaderVersion;
            NumImages = numchannels;

            // Builds an identity matrix, e.g. for i = j = 1 the entry at index 5 becomes 1.0 and
            // every off-diagonal entry becomes 0.0.
            for (uint i = 0; i < kMaxImages; i++)
            {
                for (uint j = 0; j < kMaxImages; j++)
                {
                    CrossTalk[i * kMaxImages + j] = 0.0;
                    if (i == j)
                        CrossTalk[i * kMaxImages + j] = 1.0;
                }
            }

            Reserved1.Value = "";
            ScannerSerialNum.Value = "";
            BinSize.cx = 1; 
            BinSize.cy = 1;
            NumberOfFiles = 1; 
            NumberOfChannels = numchannels; 
            // The default orientation string is the one whose position equals the enum value
            // eBackBarcodeLeft.
            ImageOrientation.Value = m_Orientation[(int)eScanOrientation.eBackBarcodeLeft];  
            GlassThickness = 0.0; 
            Slope = 0.0;
            YOffset = 0.0;
            HasPreviewScans = 0;
        }

        /// <summary>
        /// Returns 1 or 0, not a bool, because the result goes straight into the uint
        /// IsAgilentBarcode field. A string passes only if it parses as a number and is either 12
        /// characters starting with "25" or 14 characters starting with "16"; e.g. "250000000001"
        /// gives 1, while "160000000001" (12 characters, wrong prefix) and "25ABC" (does not parse)
        /// give 0.
        /// </summary>
        private uint IsValidAgilentBarcode(string Barcode)
        {
            uint validbarcode = 1;
            double bcode;
            if (double.TryParse(Barcode, out bcode))
            {
                // matched a barcode
                if (Barcode.Length != 12 && Barcode.Length != 14)
                {
                    validbarcode = 0;
                }
                else
                {
                    if (Barcode.Length == 14)
                    {
                        // validate the 1st two chars
                        if (Barcode.StartsWith("16") != true)
                        {
                            validbarcode = 0;
                        }

                    }
                    else if (Barcode.Length == 12)
                    {
                        // validate the 1st two chars
                        if (Barcode.StartsWith("25") != true)
                        {
                            validbarcode = 0;
                        }
                    }
                }
            }
            else
            {
                validbarcode = 0;
            }

            return validbarcode;
        }

        /// <summary>
        /// Fills the record from a header for an image shrunk by reductionFactor: the width is
        /// divided by it and the pixel sizes and bin sizes are multiplied by it, so it must be
        /// nonzero. For example, width 2000 with factor 2 is stored as 1000.
        /// </summary>
        public void Convert(ScanImageHeader hdr, uint channel, uint reductionFactor)
        {
            NumImages = hdr.NumChannels;
            NumberOfChannels = hdr.NumChannels;
            ImageWidth = hdr.ImageWidth / reductionFactor;
            Barcode.Value = hdr.Barcode;
            // Reserved1 carries the scan ID; ConvertTo reads it back into XDRScanID.
            Reserved1.Value = hdr.XDRScanID;
            IsAgilentBarcode = IsValidAgilentBarcode(hdr.Barcode);
            ScannerSerialNum.Value = hdr.SerialNumber;

            // Resolution 10 is handled as its own case with a fixed 2 by 2 bin, whatever the
            // reduction factor.
            if (hdr.ResolutionX == 10)  // specia preview scan standard resolution 
            {
                BinSize.cx = 2;
                BinSize.cy = 2;
            }
            else
            {
                // With one pass per scan line and factor 2, both bin sizes become 2.
                BinSize.cx = hdr.NumberOfPassesPerScanLine * reductionFactor;
                BinSize.cy = reductionFactor; // 100 um line scanned at 500 lpi = 5 um
            }
            // A resolution of 5 with factor 2 gives 10 microns per pixel in each axis.
            xMicronsPerPixel = hdr.ResolutionX * reductionFactor;
            yMicronsPerPixel = hdr.ResolutionY * reductionFactor;
            FactorX = reductionFactor;  // reduction factor
            FactorY = reductionFactor;
            // Any one condition marks the image as a preview: a pixel under 5 microns, any
            // reduction, or a 20-bit dynamic range. For example, 5 microns, factor 1 and a
            // non-20-bit type gives 0.
            if (xMicronsPerPixel < 5.0 || yMicronsPerPixel < 5.0 || reductionFactor > 1 || hdr.ScanTIFFType == TiffDynamicRangeType.Tiff20bits)
            {
                HasPreviewScans = 1;
            }
            else
            {
                HasPreviewScans = 0;
            }

            Rescans = hdr.NumberOfRescans;

            // Edges come from origin plus size, e.g. Left 100 with Width 50 gives Right 150.
            ScanRegion.Top = hdr.ScanRegion.m_Top;
            ScanRegion.Left = hdr.ScanRegion.m_Left;
            ScanRegion.Right = hdr.ScanRegion.m_Left + hdr.ScanRegion.m_Width;
            ScanRegion.Bottom = hdr.ScanRegion.m_Top + hdr.ScanRegion.m_Height;
            CropRegion.Top = hdr.CropRegion.m_Top;
            CropRegion.Left = hdr.CropRegion.m_Left;
            CropRegion.Right = hdr.CropRegion.m_Left + hdr.CropRegion.m_Width;
            CropRegion.Bottom = hdr.CropRegion.m_Top + hdr.CropRegion.m_Height;

            szStatus.Value = hdr.Status;
            PercentAutoFocusHold = hdr.PercentAutoFocusHold;
            ImageOrientation.Value = m_Orientation[(int)hdr.Orientation]; 
            GlassThickness = hdr.GlassThickness; 

            ChannelProperties[] channels = hdr.Channels;
            // Requires NumChannels to be at most kMaxImages and hdr.Channels to hold that many
            // entries; otherwise the indexing throws.
            for (int i = 0; i < hdr.NumChannels; i++)
            {
                ChannelProperties prop = channels[i];
                this.PMTChannel[i] = prop.channel;
                this.PMTVoltage[i] = prop.PMTVoltage;
                this.LaserPower[i] = prop.LaserPower;
                this.DarkOffset.Average[i] = prop.DarkOffsetAverage;
                this.DarkOffset.Median[i] = prop.DarkOffsetMedian;
                this.DarkOffset.NumPts[i] = prop.DarkOffsetNumCounts;
                this.DarkOffset.SD[i] = prop.DarkOffsetStDev;
                this.Sensitivity[i] = prop.Sensitivity;
                this.SaturationValue[i] = prop.SaturationValue;
            }

            //
            // force G10 to send back V9 metadata
            // need this so GX plugin will extract array information
            // the G10 header does not have this so need to insert it here for backward compatibility
            //
            SaturationValue[2] = 0xFF331102; // Value from HS scanner
            // These writes come after the channel loop, so slots 2 and 3 of LaserPower and
            // PMTChannel hold calibration data rather than that channel's values, even in three-
            // or four-channel headers.
            LaserPower[2] = hdr.CalibratedLaserValues[0]; 
            LaserPower[3] = hdr.CalibratedLaserValues[1]; 
            PMTChannel[2] = hdr.CalibrationErrorStatus[0]; 
            PMTChannel[3] = hdr.CalibrationErrorStatus[1]; 

            // Note copying GUID by value
            CreationGUID.CopyGuidValue(hdr.CreationGUID);
            // The GUIDs are split into their fields by CopyGuidValue, so later changes to the
            // header do not affect the record.
            OriginalGUID.CopyGuidValue(hdr.OriginalGUID);
            NumberOfFiles = hdr.NumberOfFiles;
        }

        /// <summary>
        /// Copies the record back into a header. The channel argument matters only for a
        /// single-channel record, where it is stored as that channel's number.
        /// </summary>
        public void ConvertTo(ScanImageHeader hdr, int channel)
        {
            hdr.Barcode = Barcode.Value; 
            hdr.XDRScanID = Reserved1.Value; 
            hdr.BinSizeX = BinSize.cx; 
            hdr.BinSizeY = BinSize.cy; 
            
            // Note copying GUID by value
            hdr.CreationGUID = new Guid((int)CreationGUID.Data1, (short)CreationGUID.Data2, 
                                        (short)CreationGUID.Data3, CreationGUID.Data4);
            // tRegion takes top, left, width and height. The height uses an absolute difference,
            // so Top 10 with Bottom 4 still gives 6. Casting to uint drops any fractional part.
            hdr.ScanRegion = new tRegion((uint)ScanRegion.Top, (uint)ScanRegion.Left,
                                        (uint)(ScanRegion.Right - ScanRegion.Left),
                                        (uint)Math.Abs(ScanRegion.Bottom - ScanRegion.Top)); 
            
            hdr.CropRegion = new tRegion((uint)CropRegion.Top, (uint)CropRegion.Left,
                                        (uint)(CropRegion.Right - CropRegion.Left),
                                        (uint)Math.Abs(CropRegion.Bottom - CropRegion.Top)); 

            // A zero stored width means the record carries no width, and the header's own width is
            // kept.
            if (this.ImageWidth != 0 && hdr.ImageWidth != (uint)this.ImageWidth)
            {
                hdr.ImageWidth = (uint)this.ImageWidth;
            }
            hdr.NumberOfRescans = Rescans; 
            hdr.NumChannels = NumImages;

            // Itereate through m_Orientation array below to determine index
            for (int i = 0; i < this.m_Orientation.Length; i++)
            {
                // If no string matches, hdr.Orientation keeps its previous value.
                if (this.ImageOrientation.Value == this.m_Orientation[i])
                    hdr.Orientation = (eScanOrientation)i; 
            }
            
            // Note copying GUID by value
            hdr.OriginalGUID = new Guid((int)OriginalGUID.Data1, (short)OriginalGUID.Data2, 
                                        (short)OriginalGUID.Data3, OriginalGUID.Data4);
            hdr.SerialNumber = ScannerSerialNum.Value; 
            hdr.Status = szStatus.Value;
            hdr.GlassThickness = GlassThickness;  
            hdr.PercentAutoFocusHold = PercentAutoFocusHold;

            // this data meaningless when NumChannels == 1
            ChannelProperties[] channels = hdr.Channels;

            // Channel numbers are rebuilt as 0..n-1 rather than read from PMTChannel. For a record
            // filled by Convert, LaserPower slots 2 and 3 hold calibration values, so those come
            // back here as the channels' laser power.
            if (hdr.NumChannels > 1)
            for (int i = 0; i < hdr.NumChannels; i++)
                {
                    // create the channel data
                    channels[i] = new ChannelProperties();
                    ChannelProperties prop = channels[i];
                    prop.channel = (uint)i;
                    prop.DarkOffsetAverage = DarkOffset.Average[i];
                    prop.DarkOffsetMedian = DarkOffset.Median[i];
                    prop.DarkOffsetStDev = DarkOffset.SD[i];
                    prop.DarkOffsetNumCounts = DarkOffset.NumPts[i];
                    prop.LaserPower = LaserPower[i];
                    prop.PMTVoltage = PMTVoltage[i];
                    prop.SaturationValue = SaturationValue[i];
                    prop.Sensitivity = Sensitivity[i];
                }
            // A single-channel record keeps its data in slot 0. For example, channel 2 gives
            // prop.channel 2 with every value read from index 0. A channel outside 0..2 leaves
            // channels[0] unchanged.
            if (hdr.NumChannels == 1)
            {
                if (channel >= 0 && channel <= 2)
                {
                    channels[0] = new ChannelProperties();
                    ChannelProperties prop = channels[0];
                    prop.channel = (uint)channel; // need this until we sort out the channel order issues.
                    channel = 0; // replace channel without changing method signature.
                    prop.DarkOffsetAverage = DarkOffset.Average[channel];
                    prop.DarkOffsetMedian = DarkOffset.Median[channel];
                    prop.DarkOffsetStDev = DarkOffset.SD[channel];
                    prop.DarkOffsetNumCounts = DarkOffset.NumPts[channel];
                    prop.LaserPower = LaserPower[channel];
                    prop.PMTVoltage = PMTVoltage[channel];
                    prop.SaturationValue = SaturationValue[channel];
                    prop.Sensitivity = Sensitivity[channel];
                }
            }
        }
        /// <summary>
        /// Counts the uint32 words one packed line needs: one word per two 16-bit values plus one
        /// word per eight 4-bit values, each rounded up. For example, 10 pixels give 5 + 0 + 1 + 1
        /// = 7 words, and 9 pixels give 4 + 1 + 1 + 1 = 7.
        /// </summary>
        public uint PackedLineLength(uint linelength)
        {
            uint lineofdwords = linelength / 2; // 16bit pixel values
            uint extradword = linelength % 2 == 0 ? (uint)0 : (uint)1; /* if odd number of pixels add an extra dword*/
            uint lineofextraint4 = linelength / 8;  /* now add size of Int4 holders*/
            uint extraint4 = linelength % 8 == 0 ? (uint)0 : (uint)1;
            return lineofdwords + extradword + lineofextraint4 + extraint4;
        }

        // Pack 1 line of uint16 into uint32, each containing two 16bit values.
        // Pack 8 lines worth of Int4 into uint32, each containing up to 8 4bit values.
        // This whole thing assumes the unpacked buffer is: 16 bits left zero padded, 4 bit
        // values that are to be stored right.
        public void PackBuffer(uint[] packedbuffer, uint[] unpackedbuffer, uint packedlinelength, uint linelength)
        {
            // Must be cleared first because the loop below only ORs bits in.
            for (int i = 0; i < packedbuffer.Length; i++)
                packedbuffer[i] = 0;
            // Pack 16bit pixel values into uint32
            uint lineofdwords = linelength / 2;
            uint extradword = linelength % 2;
            for (uint pixelnum = 0; pixelnum < linelength; pixelnum++)
            {
                uint i = pixelnum / 2; // 16 bit holder index
                // The 4-bit words come right after the rounded-up 16-bit words. For 10 pixels,
                // pixel 9 goes to 16-bit word 4 (upper half) and to 4-bit word 5 + 1 = 6 at nibble
                // 1.
                uint h = lineofdwords + (pixelnum / 8) + extradword; // 4 bit holder index
                uint j = pixelnum % 2; // position in 16 bit holder
                uint k = pixelnum % 8; // position in 4 bit holder
                // Bits 0-15 and 16-19 of each input value are kept; any higher bits are dropped.
                uint p = unpackedbuffer[pixelnum] & 0xffff;  // 16 bit buffer
                uint q = (unpackedbuffer[pixelnum] & 0xF0000) >> 16;  // 4 bit buffer

                /* The 16 bit we can pack two pixels per dword*/
                packedbuffer[i] = packedbuffer[i] | (p << (16 * (int)j));
                /* The 4 bit buffer we can pack 8 pixels per dword*/
                packedbuffer[h] = packedbuffer[h] | (q << (4 * (int)k));
            }
        }
        /// <summary>
        /// Reverses PackBuffer with the same word layout, rebuilding each value as its 16-bit part
        /// with its 4-bit part in bits 16-19.
        /// </summary>
        public void UnPackBuffer(uint[] packedbuffer, uint[] unpackedbuffer, uint packedlinelength, uint linelength)
        {
            for (int i = 0; i < unpackedbuffer.Length; i++)
                unpackedbuffer[i] = 0;
            // Unpack 16bit pixel values from uint32
            uint lineofdwords = linelength / 2;
            uint extradword = linelength % 2;
            
            for (uint i = 0; i < lineofdwords+extradword; i++)
            {
                uint pixelnum = (i * 2); 
                // One 4-bit word covers eight pixels, which is four 16-bit words, so 16-bit word i
                // maps to 4-bit word i / 4 at bit offset (i % 4) * 8. For example, i = 5 (pixels
                // 10 and 11) reads nibbles at bits 8 and 12 of the second 4-bit word, matching
                // where PackBuffer put them.
                uint h = lineofdwords + (i / 4) + extradword; // Used to index the 4bit chunk in packedbuffer
                uint j = (i % 4) * 8; // used to index (right shift) the 4 bits needed in but followed by 4 bits not needed

                /* low 16 bit*/
                unpackedbuffer[pixelnum] = packedbuffer[i] & 0xffff;
                unpackedbuffer[pixelnum] = unpackedbuffer[pixelnum] | (((packedbuffer[h] >> (int)j) & 0xF) << 16 );
                // With an odd line length the last word holds a single pixel; for 9 pixels, word 4
                // gives pixel 8 only, so no value is written past the line.
                if (pixelnum + 1 < linelength)   // Fix any last bad pixel value
                {
                    /* high 16 bit*/
                    unpackedbuffer[pixelnum + 1] = (packedbuffer[i] >> 16) & 0xffff;
                    unpackedbuffer[pixelnum + 1] = unpackedbuffer[pixelnum + 1] | (((packedbuffer[h] >> ((int)j + 4)) & 0xF) << 16);
                }
            }
        }
        /// <summary>
        /// Adds the status buffer, which the base size does not include.
        /// </summary>
        public override uint DataSize() { return base.DataSize() + m_overflowstring.DataSize(); }
        public override uint SizeOf() { return (1); }

        /// <summary>
        /// Writes the base data first and then the status buffer, returning the offset past both;
        /// ToClass reads them back in the same order.
        /// </summary>
        public override uint ToArray(byte[] array, uint arrayOffset)
        {
            arrayOffset = base.ToArray(array, arrayOffset);

            arrayOffset = m_overflowstring.ToArray(array, arrayOffset);
            return arrayOffset;
        }
        public override uint ToClass(byte[] array, uint arrayOffset, uint count)
        {
            arrayOffset = base.ToClass(array, arrayOffset, count);
            
            arrayOffset = m_overflowstring.ToClass(array, arrayOffset, count);
            return arrayOffset;
        }
    }

    /// <summary>
    /// Reads codes of a given bit width, most significant bit first, from a byte array. Bits not
    /// yet returned stay at the low end of CurrentData, and CurrentBitIndex counts them.
    /// </summary>
    internal class BitReader
    {
        private const int WordsizeInBits = 8;
        /// <summary>
        /// Same value as the end-of-information code in TIFF LZW; Read also returns it when the
        /// input is used up.
        /// </summary>
        public static int CODE_EOI = 257;

        public byte[] WordArray { get; set; } //byte buffer for bits to be read
        public int CurrentBitIndex { get; set; }
        public int CurrentData { get; set; }
        public int CurrentWordIndex { get; set; }

        public BitReader()
        {
            CurrentBitIndex = 0;
            CurrentWordIndex = 0;
            CurrentData = 0;
        }

        /// <summary>
        /// Each call appends one byte, and a second one if fewer than NumBits bits are then held,
        /// and returns the top NumBits of the held bits. For example, with bytes 0x80, 0x40 and
        /// NumBits 9, the data becomes 0x8040 with 16 bits, 7 bits remain, and the result is
        /// (0x8040 &gt;&gt; 7) &amp; 0x1FF = 256. High bits shifted out of the int do not matter,
        /// because only the low bits are ever masked out.
        /// </summary>
        public int Read(int NumBits, int BitMask)
        {
            if (CurrentWordIndex >= WordArray.Length)
                return BitReader.CODE_EOI;

            CurrentData = (CurrentData << WordsizeInBits) | WordArray[CurrentWordIndex++];
            CurrentBitIndex += WordsizeInBits;
            if (CurrentBitIndex < NumBits)
            {
                CurrentData = (CurrentData << WordsizeInBits) | WordArray[CurrentWordIndex++];
                CurrentBitIndex += WordsizeInBits;
            }
            CurrentBitIndex -= NumBits;
            return (CurrentData >> CurrentBitIndex) & BitMask;
        }
    }
    
    /// <summary>
    /// Writes codes most significant bit first into WordArray, which the caller must size; bits
    /// that do not yet fill a byte stay in CurrentData for the next call.
    /// </summary>
    internal class BitWriter
    {
        public byte[] WordArray { get; set; }  //byte buffer for bits to be write
        public int CurrentBit { get; set; }
        public int CurrentBitIndex { get; set; }
        public int CurrentData { get; set; }
        public int CurrentWordIndex { get; set; }

        public BitWriter()
        {
            CurrentBitIndex = 0;
            CurrentBit = 0;
            CurrentData = 0;
            CurrentWordIndex = 0;
        }

        private const int WordsizeInBits = 8;

        /// <summary>
        /// CurrentBitIndex becomes the count of pending bits after one byte is taken. For example,
        /// Write(256, 9) from empty emits 0x80 and leaves 1 bit pending; a following Write(1, 9)
        /// emits 0x00 and leaves 2 bits. A second byte is emitted when 8 or more bits are still
        /// pending.
        /// </summary>
        public void Write(int code, int numBits)
        {
            CurrentData = (CurrentData << numBits) | code;
            CurrentBitIndex += numBits - WordsizeInBits;
            WordArray[CurrentWordIndex++] = (byte)(CurrentData >> CurrentBitIndex);

            if (CurrentBitIndex >= WordsizeInBits)
            {
                CurrentBitIndex -= WordsizeInBits;
                WordArray[CurrentWordIndex++] = (byte)(CurrentData >> CurrentBitIndex);
            }
            // Running total of bits written, including bits still pending.
            CurrentBit += numBits;
        }
        
    }
    /// <summary>
    /// Per-channel values that ConvertTo fills from the tag block's parallel arrays and that
    /// Convert reads back into them.
    /// </summary>
    public class ChannelProperties
    {
        public uint channel { get; set; }
        public int DDN { get; set; }
        public double PMTVoltage { get; set; }
        public double LaserPower { get; set; }
        public double Sensitivity { get; set; }
        public uint DarkOffsetNumCounts { get; set; }
        public double DarkOffsetAverage { get; set; }
        public double DarkOffsetMedian { get; set; }
        public double DarkOffsetStDev { get; set; }
        public uint SaturationValue { get; set; }
    }

    /// <summary>
    /// Pass-through codec: Encode and Decode hand back the same array reference, so the caller's
    /// input and output share storage.
    /// </summary>
    public class CompressCodec
    {
        public CompressCodec()
        {
        }  

        //to be efficient, pass in the buffer rather pass back
        public virtual int Encode(byte[] input, ref byte[] encoded)
        {
            encoded = input;
            return input.Length;
        }

        public virtual void Decode(byte[] encoded, ref byte[] decoded)
        {
            decoded = encoded;
        }
    }

    /// <summary>
    /// Two-pass linear stretch: VisitPixel is called over the image to find the smallest and
    /// largest values, then TransformPixel maps values from that range onto NumLevels steps
    /// starting at MinLevel. Reset must be called before visiting a new image.
    /// </summary>
    public class ContrastStretch : ProcessImageOperation
    {
        public int NumLevels { get; protected set; }
        public int MinLevel { get; protected set; }
        public int CalculatedMin { get; protected set; }
        public int CalculatedMax { get; protected set; }

        public ContrastStretch(int numLevels, int minLevel)
        {
            this.NumLevels = numLevels;
            this.MinLevel = minLevel;
            this.Reset();
        }

        // Implemented Abstract Members
        public override void Reset()
        {
            CalculatedMin = Int32.MaxValue;
            CalculatedMax = 0;
        }
        public override void VisitPixel(int x, int y, int value)
        {
            if (value < CalculatedMin)
                CalculatedMin = value;
            if (value > CalculatedMax)
                CalculatedMax = value;
        }
        /// <summary>
        /// With min 100, max 1100, NumLevels 256 and MinLevel 0, a value of 600 maps to 500 * 256 /
        /// 1000 = 128. If no range was found (a flat image or no visits), the result is 0, not
        /// MinLevel.
        /// </summary>
        public override int TransformPixel(int value)
        {
            int newPixelValue = 0;
            if (CalculatedMax > CalculatedMin)
                newPixelValue = (int)(((double)(value - CalculatedMin) * ((double)NumLevels) / (CalculatedMax - CalculatedMin))) + MinLevel;

            return newPixelValue;
        }
    }

    /// <summary>
    /// Fixed window with no visiting pass: values below LowLevel or above HighLevel are clamped to
    /// the display bounds, and values in between are mapped linearly.
    /// </summary>
    public class ContrastWindow : ProcessImageOperation
    {
        public int LowLevel { get; protected set; }
        public int HighLevel { get; protected set; }
        public int LowDisplayVal { get; protected set; }
        public int HighDisplayVal { get; protected set; }

        public ContrastWindow(int lowLevel, int highLevel, int lowDisplayVal, int highDisplayVal)
        {
            this.HighLevel = highLevel;
            this.LowLevel = lowLevel;
            this.HighDisplayVal = highDisplayVal;
            this.LowDisplayVal = lowDisplayVal;
            this.Reset();
        }

        // Implemented Abstract Members
        public override void Reset()
        {
        }
        public override void VisitPixel(int x, int y, int value)
        {
        }
        public override int TransformPixel(int value)
        {
            if (value < LowLevel)
            {
                return LowDisplayVal;
            }
            else if (value > HighLevel)
            {
                return HighDisplayVal;
            }
            else
            {
                // With a window of 1000..3000 and a display range of 0..255, a value of 2000 gives
                // 1000 * 255 / 2000 = 127.5, truncated to 127.
                return (int)((double)(value - LowLevel) * (double)(HighDisplayVal - LowDisplayVal) / (HighLevel - LowLevel)) + LowDisplayVal;
            }
        }
    }
    /// <summary>
    /// Dark-offset statistics per channel, serialized one channel at a time as a 4-byte count
    /// followed by three doubles, in the platform's byte order.
    /// </summary>
    internal class DarkOffsetElement : TiffMultiElement
    {
        public uint[] NumPts { get; set; }
        public double[] Average { get; set; }
        public double[] Median { get; set; }
        public double[] SD { get; set; }

        public DarkOffsetElement(uint NumElements)
        {
            NumPts = new uint[NumElements];
            Average = new double[NumElements];
            Median = new double[NumElements];
            SD = new double[NumElements];
            for (int i = 0; i < NumPts.Length; i++)
            {
                NumPts[i] = 0;
                Average[i] = 0.0;
                Median[i] = 0.0;
                SD[i] = 0.0;
            }
        }

        /// <summary>
        /// That is 28 bytes per channel, so four channels take 112 bytes; this must agree with
        /// ToArray and ToClass.
        /// </summary>
        public override uint DataSize()
        {
            uint size = 0;
            for (int i = 0; i < this.NumPts.Length; i++)
            {
                size += 4;  // In32
                size += 8;  // double
                size += 8;  // double
                size += 8;  // double             
            }
            return size;
        }

        public override uint ToArray(byte[] array, uint arrayOffset)
        {
            for (int i = 0; i < this.NumPts.Length; i++)
            {
                BitConverter.GetBytes(NumPts[i]).CopyTo(array, (int)arrayOffset);
                arrayOffset += 4;

                BitConverter.GetBytes(Average[i]).CopyTo(array, (int)arrayOffset);
                arrayOffset += 8;

                BitConverter.GetBytes(Median[i]).CopyTo(array, (int)arrayOffset);
                arrayOffset += 8;

                BitConverter.GetBytes(SD[i]).CopyTo(array, (int)arrayOffset);
                arrayOffset += 8;
            }
            return arrayOffset;
        }

        /// <summary>
        /// Reads back the ToArray layout; the number of channels read comes from the current array
        /// length, not from count.
        /// </summary>
        public override uint ToClass(byte[] array, uint arrayOffset, uint count)
        {
            for (int i = 0; i < this.NumPts.Length; i++)
            {
                NumPts[i] = (uint)BitConverter.ToInt32(array, (int)arrayOffset);
                arrayOffset += 4;

                Average[i] = BitConverter.ToDouble(array, (int)arrayOffset);
                arrayOffset += 8;

                Median[i] = BitConverter.ToDouble(array, (int)arrayOffset);
                arrayOffset += 8;

                SD[i] = BitConverter.ToDouble(array, (int)arrayOffset);
                arrayOffset += 8;      
            }
            return arrayOffset;
        }
    }

    /// <summary>
    /// Rectangle stored by its four edge coordinates as doubles.
    /// </summary>
    internal class fRECTElement : TiffMultiElement
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }

        public fRECTElement()
        {
            Left = 0.0;
            Top = 0.0;
            Right = 0.0;
            Bottom = 0.0;
        }
    }

    // This is a data carrying class related to image transforms.
    public class PointIndex
    {
        public uint Row { get; set; }
        public uint Col { get; set; }


        public PointIndex(uint row, uint col)
        {
            Row = row;
            Col = col;
        }
    }
    

    // this class substitutes for CSize.
    public class SizeIndex
    {
        public uint NumRows { get; set; }
        public uint NumCols { get; set; }


        public SizeIndex(uint numRows, uint numCols)
        {
            NumRows = numRows;
            NumCols = numCols;
        }
    }
    
    // Transforms the 2 coordinates of a point to 2 new coordinates without respect to scale / calibration.
    public class GeometryChange
    {
        public delegate PointIndex DoTransformDelagate(uint row, uint col);

        private PointIndex m_Start;
        private PointIndex m_End;
        private PointIndex m_TransformBuffer;
        private DoTransformDelagate m_DoTransform;

        public TransformType Transformation { get; protected set; }
        public bool ReverseCoordinates { get; protected set; }
        public SizeIndex TransformSize { get; protected set; }


        // Set start and end points in image coordinates that mark the region that will be affected
        // by any changes (preview image, after a delete operation, etc.) 
        public GeometryChange(TransformType whichTransformation, SizeIndex range, PointIndex start)
        {
            Transformation = whichTransformation;

            // starting image coords. of the area.
            m_Start = new PointIndex(start.Row, start.Col);
            
            // last affected pixel in final image coords.
            m_End = new PointIndex(start.Row, start.Col);  
            m_End.Row += range.NumRows - 1;
            m_End.Col += range.NumCols - 1;
            Setup();
        }
        
        /// <summary>
        /// Size of the region, both corners included; it reports 0 by 0 when the end lies before
        /// the start.
        /// </summary>
        public SizeIndex Range
        {
            get
            {
                if (m_End.Row < m_Start.Row 
                    || m_End.Col < m_Start.Col)
                    return new SizeIndex(0, 0);

                return new SizeIndex(m_End.Row - m_Start.Row + 1, m_End.Col - m_Start.Col + 1);
            }
        }

        public PointIndex TransformPoint(uint row, uint col)
        {
            return this.m_DoTransform(row, col);
        }

        /// <summary>
        /// Mirrors a coordinate within the region, not the whole image. For rows 10..14, RowInv
        /// maps 10 to 14 and 12 to itself.
        /// </summary>
        protected PointIndex TFFlipX(uint row, uint col)
        {
            return To(row, ColInv(col));
        }
        protected PointIndex TFFlipY(uint row, uint col)
        {
            return To(RowInv(row), col);
        }
        /// <summary>
        /// The rotations and the two flip-rotate mappings swap the row and column roles, which is
        /// why Setup sets ReverseCoordinates for them.
        /// </summary>
        protected PointIndex TFRotateL(uint row, uint col)
        {
            return To(ColInv(col), row);
        }
        protected PointIndex TFRotateR(uint row, uint col)
        {
            return To(col, RowInv(row));
        }
        /// <summary>
        /// A transpose: row and column simply trade places.
        /// </summary>
        protected PointIndex TFFlipXRotateL(uint row, uint col)
        {
            return To(col, row);
        }
        protected PointIndex TFFlipXRotateR(uint row, uint col)
        {
            return To(ColInv(col), RowInv(row));
        }
        protected PointIndex TFInvert(uint row, uint col)
        {
            return To(RowInv(row), ColInv(col));
        }
        protected PointIndex TFNone(uint row, uint col)
        {
            return To(row, col);
        }
        /// <summary>
        /// end + start - val mirrors val about the region's centre; an input outside the region
        /// wraps as unsigned.
        /// </summary>
        protected uint RowInv(uint val)
        {
            return m_End.Row - val + m_Start.Row;
        }
        protected uint ColInv(uint val)
        {
            return m_End.Col - val + m_Start.Col;
        }
        /// <summary>
        /// Writes into the shared buffer, so every transform returns the same object.
        /// </summary>
        protected PointIndex To(uint row, uint col)
        {
            this.m_TransformBuffer.Row = row;
            this.m_TransformBuffer.Col = col;
            return m_TransformBuffer;
        }
        /// <summary>
        /// Must run after m_Start and m_End are set, because TransformSize is computed from Range.
        /// The four mappings that swap axes swap the output size as well, so a 5 by 8 region
        /// rotated becomes 8 by 5. Any unlisted TransformType falls back to the identity mapping.
        /// </summary>
        private void Setup()
        {
            m_TransformBuffer = new PointIndex(0,0);
            ReverseCoordinates = true;
            switch (Transformation)
            {
                case TransformType.TFFlipX:
                    ReverseCoordinates = false;
                    m_DoTransform = TFFlipX;
                    break;
                case TransformType.TFFlipXRotateL:
                    m_DoTransform = TFFlipXRotateL;
                    break;
                case TransformType.TFFlipXRotateR:
                    m_DoTransform = TFFlipXRotateR;
                    break;
                case TransformType.TFFlipY:
                    m_DoTransform = TFFlipY;
                    ReverseCoordinates = false;
                    break;
                case TransformType.TFInvert:
                    m_DoTransform = TFInvert;
                    ReverseCoordinates = false;
                    break;
                case TransformType.TFRotateL:
                    m_DoTransform = TFRotateL;
                    break;
                case TransformType.TFRotateR:
                    m_DoTransform = TFRotateR;
                    break;
                default:
                    m_DoTransform = TFNone;
                    ReverseCoordinates = false;
                    break;
            }
            if (ReverseCoordinates)
                TransformSize = new SizeIndex(Range.NumCols, Range.NumRows);
            else
                TransformSize = new SizeIndex(Range.NumRows, Range.NumCols);
        }
    }

    /// <summary>
    /// A GUID split into the field layout of Guid.ToByteArray: a 4-byte field, two 2-byte fields
    /// and 8 trailing bytes, 16 bytes in all.
    /// </summary>
    internal class GUIDElement : TiffMultiElement
    {
        public uint Data1 { get; protected set; }
        public ushort Data2 { get; protected set; }
        public ushort Data3 { get; protected set; }
        [TifAttr(Num = nbts)]
        public byte[] Data4 { get; protected set; }
        private const uint nbts = 8;

        public GUIDElement()
        {
            Data1 = 0;
            Data2 = 0; 
            Data3 = 0;
            for (int i = 0; i < nbts; i++)
            {
                Data4[i] = 0;
            }
        }

        public override uint DataSize()
        {
            return (16);
        }
        /// <summary>
        /// Guid.ToByteArray gives the first three fields in little-endian order, so on a
        /// little-endian machine BitConverter recovers the field values. ConvertTo rebuilds the
        /// Guid from these fields through the matching (int, short, short, byte[]) constructor; the
        /// signed casts keep the bits unchanged.
        /// </summary>
        public void CopyGuidValue(Guid val)
        {
            byte[] bytes = val.ToByteArray();
            Data1 = BitConverter.ToUInt32(bytes, 0);
            Data2 = BitConverter.ToUInt16(bytes, 4);
            Data3 = BitConverter.ToUInt16(bytes, 6);
            for (int i = 0; i < this.Data4.Length; i++)
            {
                this.Data4[i] = bytes[i+8];
            }
        }
    }

    /// <summary>
    /// Directory entry whose type, count and offset are taken from the element it describes.
    /// </summary>
    internal class IFD_ENTRY : TiffMultiElement
    {
        /// <summary>
        /// Type is not set here, and count and offset start at zero until InitializeValues or
        /// SetElement fills them from the element.
        /// </summary>
        public IFD_ENTRY(ushort tag, TiffElement elem)
        {
            m_elem = elem;

            Tag = tag;
            ItemCount = 0;
            Offset = 0;
        }

        public IFD_ENTRY() 
        {}

        private TiffElement m_elem;

        public ushort Tag { get; set; }
        public ushort Type { get; set; }
        public uint ItemCount { get; set; }
        public uint Offset { get; set; }

        public void SetElement(TiffElement elem)
        {
            m_elem = elem;
            this.InitializeValues();
        }
        /// <summary>
        /// Needs m_elem to be set, either by the tag constructor or by SetElement; after the
        /// parameterless constructor it is null.
        /// </summary>
        public void InitializeValues()
        {
            this.Type = (ushort)m_elem.TiffType;
            this.ItemCount = m_elem.Count();
            this.Offset = m_elem.GetOffset();
        }
    }

        
    /// <summary>
    /// String-table node made of a byte K and four index links, where UInt32.MaxValue means no
    /// link. The three constructors differ only in whether K and PrefixIndex are given.
    /// </summary>
    internal class CodeStringNode
    {
        public uint PrefixIndex { get; set; }
        public uint First { get; set; }
        public uint NextLeft { get; set; }
        public uint NextRight { get; set; }
        public byte K { get; set; }
        
        public CodeStringNode()
        {
            PrefixIndex = UInt32.MaxValue;
            K = 0;
            First = UInt32.MaxValue;
            NextLeft = UInt32.MaxValue;
            NextRight = UInt32.MaxValue;
        }

        public CodeStringNode(byte k)
        {
            K = k;
            PrefixIndex = UInt32.MaxValue;
            First = UInt32.MaxValue;
            NextLeft = UInt32.MaxValue;
            NextRight = UInt32.MaxValue;
        }

        public CodeStringNode(byte k, uint prefixindex)
        {
            K = k;
            PrefixIndex = prefixindex;
            First = UInt32.MaxValue;
            NextLeft = UInt32.MaxValue;
            NextRight = UInt32.MaxValue;
        }
    }
}
