using System;

namespace Agilent.MicroArray.ScanImageLib
{
    /// <summary>
    /// Values equal the field type codes stored in TIFF directory entries, so members must not be
    /// renumbered.
    /// </summary>
    public enum TIFFDataType
    {
        TIFF_NOTYPE = 0,		// placeholder
        TIFF_BYTE = 1,		    // 8-bit unsigned integer
        TIFF_ASCII = 2,		    // 8-bit bytes w/ last Byte null
        TIFF_SHORT = 3,		    // 16-bit unsigned integer
        TIFF_LONG = 4,		    // 32-bit unsigned integer
        /// <summary>
        /// Stored as two 32-bit values, numerator then denominator.
        /// </summary>
        TIFF_RATIONAL = 5,	    // 64-bit unsigned fraction

        // TIFF 6.0 proposal types
        TIFF_SBYTE = 6,		    //	!< 8-bit signed integer
        TIFF_UNDEFINED = 7,	    //	!< 8-bit untyped data
        TIFF_SSHORT = 8,		//	!< 16-bit signed integer
        TIFF_SLONG = 9,		    //	!< 32-bit signed integer
        TIFF_SRATIONAL = 10,	//	!< 64-bit signed fraction
        TIFF_FLOAT = 11,		//	!< 32-bit IEEE floating point
        TIFF_DOUBLE = 12		//	!< 64-bit IEEE floating point
    };
}
