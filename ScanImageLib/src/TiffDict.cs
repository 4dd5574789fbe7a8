/*
 * Collects TIFF header values, tag numbers and tag value codes as named UInt16 fields shared by
 * the code that writes and reads directories.
 */
using System;

namespace Agilent.MicroArray.ScanImageLib
{
    /// <summary>
    /// The fields are static but neither const nor readonly, so they cannot serve as case labels in
    /// a switch statement.
    /// </summary>
    class TiffDict
    {
        /// <summary>
        /// Byte-order mark at the start of a TIFF header. Both of its bytes are equal, so it reads
        /// the same in either byte order.
        /// </summary>
        public static UInt16 TIFF_LITTLENDIAN  = 0x4949;
        /// <summary>
        /// Version number that follows the byte-order mark in a TIFF header.
        /// </summary>
        public static UInt16 TIFF_VERSION  = 42;
        public static UInt16 TIFFTAG_SUBFILETYPE  = 254;
        public static UInt16 FILETYPE_PAGE  = 0x0002;
        public static UInt16 TIFFTAG_IMAGEWIDTH  = 256;
        public static UInt16 TIFFTAG_IMAGELENGTH  = 257;
        public static UInt16 TIFFTAG_BITSPERSAMPLE  = 258;
        public static UInt16 TIFFTAG_COMPRESSION  = 259;
        public static UInt16 COMPRESSION_NONE  = 1;
        public static UInt16 COMPRESSION_LZW  = 5;
        public static UInt16 TIFFTAG_PHOTOMETRIC  = 262;
        public static UInt16 PHOTOMETRIC_MINISBLACK  = 1;
        public static UInt16 TIFFTAG_IMAGEDESCRIPTION  = 270;
        public static UInt16 TIFFTAG_MAKE  = 271;
        public static UInt16 TIFFTAG_MODEL  = 272;
        public static UInt16 TIFFTAG_STRIPOFFSETS  = 273;
        public static UInt16 TIFFTAG_SAMPLESPERPIXEL  = 277;
        public static UInt16 TIFFTAG_ROWSPERSTRIP  = 278;
        public static UInt16 TIFFTAG_STRIPBYTECOUNTS  = 279;
        public static UInt16 TIFFTAG_MINSAMPLEVALUE  = 280;
        public static UInt16 TIFFTAG_MAXSAMPLEVALUE  = 281;
        public static UInt16 TIFFTAG_XRESOLUTION  = 282;
        public static UInt16 TIFFTAG_YRESOLUTION  = 283;
        public static UInt16 TIFFTAG_PLANARCONFIG  = 284;
        public static UInt16 PLANARCONFIG_CONTIG  = 1;
        public static UInt16 TIFFTAG_PAGENAME  = 285;
        public static UInt16 TIFFTAG_RESOLUTIONUNIT  = 296;
        public static UInt16 RESUNIT_INCH  = 2;
        public static UInt16 RESUNIT_CENTIMETER  = 3;
        public static UInt16 TIFFTAG_SOFTWARE  = 305;
        public static UInt16 TIFFTAG_DATETIME  = 306;
        /// <summary>
        /// Byte length of a DateTime tag value, including its terminating zero.
        /// </summary>
        public static UInt16 DATETIME_SIZE  = 20;
        public static UInt16 TIFFTAG_ARTIST  = 315;
        public static UInt16 TIFFTAG_HOSTCOMPUTER  = 316;
        /// <summary>
        /// These tag numbers are above 32767, so they exceed a signed 16-bit range and must be
        /// compared as unsigned values.
        /// </summary>
        public static UInt16 TIFFTAG_MDFILETAG  = 33445;
        public static UInt16 TIFFTAG_MDSCALEPIXEL  = 33446;
        public static UInt16 TIFFTAG_MDCOLORTABLE  = 33447;
        public static UInt16 TIFFTAG_AT_BSP_STRU = 37701;
        public static UInt16 TIFFTAG_AT_BSP_DESC = 37702;
    }
}
