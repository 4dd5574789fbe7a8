/*
 * Names a TIFF dynamic range of 16 or 20 bits, or Undefined.
 */
namespace Agilent.MicroArray.ScanImageLib
{
    public enum TiffDynamicRangeType
    {
        Tiff16bits = 0,
        Tiff20bits = 1,
        Undefined = 2
    }
}
