/*
 * Names scan orientations as front or back face plus barcode side, ending with eUnknown.
 */
namespace Agilent.MicroArray.ScanImageLib
{
    public enum eScanOrientation
    {
        eFrontBarcodeTop = 0,
        eFrontBarcodeBottom,
        eBackBarcodeLeft,
        eBackBarcodeRight,
        eBackBarcodeTop,
        eBackBarcodeBottom,
        eFrontBarcodeRight,
        eFrontBarcodeLeft,
        eUnknown
    }
}
