/*
 * Holds the metadata of a two-channel scan image and keeps its pixel dimensions in step with its
 * regions. Setting ScanRegion also sets CropRegion. Setting CropRegion fills ImageLength and
 * ImageWidth from region size and resolution while they are still zero, so resolutions must be set
 * first for that derivation to take effect. The copy constructor can swap X and Y, and AddChannel
 * fills the two channel slots. ReductionFactor and NumPages derive output settings from resolution
 * and dynamic range type.
 */
using System;
using System.Xml.Serialization;

namespace Agilent.MicroArray.ScanImageLib
{
    public class ScanImageHeader
    {
        public ChannelProperties[] Channels { get; set; }
        public string[] HostComputerInfo { get; set; }
        public TiffDynamicRangeType ScanTIFFType { get; set; }
        private tRegion m_sRegion;
        /// <summary>
        /// Also assigns the same region object to CropRegion. Until CropRegion is set on its own,
        /// both properties share one object, and a change through either shows in both.
        /// </summary>
        public tRegion ScanRegion //region that was requested to be scanned
        {
            get
            {
                return m_sRegion;
            }
            set
            {
                m_sRegion = value;
                this.CropRegion = value;
            }
        }
        public UInt32 NumChannels { get; set; }
        public bool CompressTiff { get; set; }
        public string Operator { get; set; }
        public string HostComputer { get; set; }
        public string Barcode { get; set; }
        public double ResolutionX { get; set; }
        public double ResolutionY { get; set; }
        public UInt32 NumberOfPassesPerScanLine { get; set; }
        public UInt32 BinSizeX { get; set; }
        public UInt32 BinSizeY { get; set; }
        public string SerialNumber { get; set; }
        public UInt32 NumberOfRescans { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public string Status { get; set; }
        public string Software { get; set; }
        public eScanOrientation Orientation { get; set; }
        public double GlassThickness { get; set; }
        public double PercentAutoFocusHold { get; set; }
        public string XDRScanID { get; set; }
        public double PMTVoltage { get; set; }
        public double[] CalibratedLaserValues { get; set; }
        public UInt32[] CalibrationErrorStatus { get; set; }
        public UInt32 NumberOfFiles { get; set; }
        public string Description { get; set; }

        //tif-specific parameters (read from the TIF file)
        private tRegion m_cRegion;
        public tRegion CropRegion
        {
            get
            {
                return m_cRegion;
            }
            set
            {
                m_cRegion=value;
                // Derives a size only while it is still zero and both the region side and the
                // resolution are positive. For example, height 20000 at ResolutionY 5 gives
                // ImageLength 4000. A fraction is truncated, and later regions leave a nonzero
                // value untouched.
                if (m_cRegion.m_Height > 0 && this.ResolutionY > 0 && this.ImageLength==0)
                {
                    this.ImageLength = (uint)(m_cRegion.m_Height / this.ResolutionY);          
                }
                if (m_cRegion.m_Width > 0 && this.ResolutionX > 0 && this.ImageWidth==0)
                {
                    this.ImageWidth = (uint)(m_cRegion.m_Width / this.ResolutionX);
                }
            }
        }
        public Guid CreationGUID { get; internal set;  }
        public Guid OriginalGUID { get; internal set; }
        public string ScanCreationDate { get; internal set; }
        public UInt32 ImageWidth { get; set; }
        public UInt32 ImageLength { get; set; }

        /// <summary>
        /// True when Make, Model or Software contains the vendor name. All three must be non-null,
        /// which the default constructor ensures by setting them to empty strings.
        /// </summary>
        public bool IsAgilentTiff
        {
            get
            {
                if (this.Make.Contains("Agilent") ||
                    this.Model.Contains("Agilent") ||
                    this.Software.Contains("Agilent"))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The Software checks take precedence: if Software names either listed program, the header
        /// is not converted, whatever Make holds. Otherwise the converter marker in Make decides.
        /// </summary>
        public bool IsAgilentConverted
        {
            get
            {
                if (this.Software.Contains("Scan Control") ||
                    this.Software.Contains("ChipScan"))
                {
                    return false;
                }
                if (this.Make.Contains("Tiff4FE"))
                {
                    return true;
                }
                return false;
            }
        }
        public bool IsAgilentScan
        {
            get
            {
                return this.IsAgilentTiff && !this.IsAgilentConverted;
            }
        }

        /// <summary>
        /// Channel slots start null and NumChannels stays 0 until AddChannel is called. The other
        /// arrays get the two entries the copy constructor reads.
        /// </summary>
        public ScanImageHeader()
        {
            this.Channels = new ChannelProperties[2];
            this.HostComputerInfo = new string[2];
            for (int i = 0; i < 2; i++)
            {
                this.HostComputerInfo[i] = String.Empty;
            }
            this.CalibratedLaserValues = new double[2];
            this.CalibrationErrorStatus = new UInt32[2];

            // Produces 19 characters in the colon-separated TIFF DateTime form; with a terminating
            // zero that is the 20 bytes of DATETIME_SIZE.
            this.ScanCreationDate = DateTime.Now.ToString("yyyy:MM:dd HH:mm:ss");
            this.CompressTiff = false;
            this.CreationGUID = Guid.NewGuid();
            this.OriginalGUID = this.CreationGUID;
            // Because this setter also assigns CropRegion, the next line is what gives CropRegion
            // a separate object.
            this.ScanRegion = new tRegion(0, 0, 0, 0);
            this.CropRegion = new tRegion(0, 0, 0, 0);

            this.Operator = "";
            this.HostComputer = "";
            this.Barcode = "";
            this.XDRScanID = "";
            this.SerialNumber = "";
            this.Make = "";
            this.Model = "";
            this.Status = "";
            this.Software = "";
            this.Description = "";

            this.NumberOfFiles = 1;
        }

        /// <summary>
        /// With FlipXandY, image width and length swap and both regions are copied through
        /// tRegion's flipping constructor; ResolutionX and ResolutionY are not swapped. Channels
        /// are not copied, so the copy starts with empty slots and NumChannels 0.
        /// </summary>
        public ScanImageHeader(ScanImageHeader rhs, bool FlipXandY)
        {
            this.Channels = new ChannelProperties[2];
            this.HostComputerInfo = new string[2];
            this.CalibratedLaserValues = new double[2];
            this.CalibrationErrorStatus = new UInt32[2];

            this.ScanTIFFType = rhs.ScanTIFFType;
            if (FlipXandY)
            {
                this.ImageWidth = rhs.ImageLength;
                this.ImageLength = rhs.ImageWidth;
            }
            else
            {
                this.ImageWidth = rhs.ImageWidth;
                this.ImageLength = rhs.ImageLength;
            }
            // Writes into the source header: a scan region with a zero side is rebuilt as pixels
            // times resolution before it is copied below. For example, ImageWidth 4000 at
            // ResolutionX 5 gives a width of 20000.
            if (rhs.ScanRegion.m_Width == 0 || rhs.ScanRegion.m_Height == 0)
            {
                rhs.ScanRegion.m_Width = (UInt32)(rhs.ImageWidth * rhs.ResolutionX);
                rhs.ScanRegion.m_Height = (UInt32)(rhs.ImageLength * rhs.ResolutionY);
            }
            // Resolutions are copied before the regions. Because the image sizes are already set,
            // the CropRegion setter changes them only if the source had them at zero.
            this.ResolutionX = rhs.ResolutionX;
            this.ResolutionY = rhs.ResolutionY;

            this.ScanRegion = new tRegion(rhs.ScanRegion, FlipXandY);
            this.CropRegion = new tRegion(rhs.CropRegion, FlipXandY);

            this.CompressTiff = rhs.CompressTiff;
            this.Operator = rhs.Operator;
            this.HostComputer = rhs.HostComputer;
            for (int i = 0; i < 2; i++)
            {
                this.HostComputerInfo[i] = rhs.HostComputerInfo[i];
            }
            this.Barcode = rhs.Barcode;
            this.XDRScanID = rhs.XDRScanID;
            this.NumberOfPassesPerScanLine = rhs.NumberOfPassesPerScanLine;
            this.BinSizeX = rhs.BinSizeX;
            this.BinSizeY = rhs.BinSizeY;
            this.SerialNumber = rhs.SerialNumber;
            this.NumberOfRescans = rhs.NumberOfRescans;
            this.Make = rhs.Make;
            this.Model = rhs.Model;
            this.Status = rhs.Status;
            this.Software = rhs.Software;
            this.Orientation = rhs.Orientation;
            this.GlassThickness = rhs.GlassThickness;
            this.PercentAutoFocusHold = rhs.PercentAutoFocusHold;
            this.PMTVoltage = rhs.PMTVoltage;

            // The copy gets a new identity, and OriginalGUID takes that new value rather than the
            // source's.
            this.CreationGUID = Guid.NewGuid();
            this.OriginalGUID = this.CreationGUID;
            this.ScanCreationDate = rhs.ScanCreationDate;

            for (int i = 0; i < 2; i++)
            {
                this.CalibratedLaserValues[i] = rhs.CalibratedLaserValues[i];
                this.CalibrationErrorStatus[i] = rhs.CalibrationErrorStatus[i];
            }
            this.NumberOfFiles = rhs.NumberOfFiles;
            this.Description = rhs.Description;
        }

        /// <summary>
        /// The first call fills slot 0 and every later call writes slot 1. A third channel
        /// therefore replaces the second, and NumChannels stays 2.
        /// </summary>
        public void AddChannel(ChannelProperties ch)
        {
            if (this.Channels[0] != null)
            {
                this.Channels[1] = ch;
                this.NumChannels = 2;
            }
            else
            {
                this.Channels[0] = ch;
                this.NumChannels = 1;
            }
        }

        /// <summary>
        /// Returns the truncated ratio of 10 to ResolutionX: 5 gives 2, 2.5 gives 4, 3 gives 3, and
        /// anything above 10 gives 0. At exactly 10, the 20-bit type gets 2 instead of 1.
        /// </summary>
        public uint ReductionFactor()
        {
            if (this.ResolutionX == 10 && this.ScanTIFFType == TiffDynamicRangeType.Tiff20bits)
            {
                return 2;
            }
            return (uint)(10/this.ResolutionX);
        }

        /// <summary>
        /// Gives two pages only when multipage is requested and either an axis is finer than 5 or
        /// the type is 20-bit. For example, ResolutionX 3 gives 2, while both resolutions at 5 with
        /// another type give 1.
        /// </summary>
        internal UInt32 NumPages(bool multipage)
        {
            //Multistrip tiffs are autoasplit into multiple pages after 3GB (we hit that limit at 5u
            UInt32 pages = 1;
            if (multipage == true && (this.ResolutionX < 5.0 ||
                this.ResolutionY < 5.0 || this.ScanTIFFType == TiffDynamicRangeType.Tiff20bits))
            {
                pages = 2;
            }
            return pages;
        }
    }
}
