/*
 * Holds a TIFF RATIONAL value as a numerator followed by a denominator, each an IntElement, and
 * reads and writes them in that order.
 */
namespace Agilent.MicroArray.ScanImageLib
{
    class TiffRational : TiffElement
    {
        public IntElement Numerator { get; set; }
        public IntElement Denominator { get; set; }

        public TiffRational()
            : base()
        {
            // Both parts start at 0, so a new rational has a zero denominator until it is set.
            this.TiffType = TIFFDataType.TIFF_RATIONAL;
            this.Numerator = new IntElement(false);
            this.Numerator.Value = 0;
            this.Denominator = new IntElement (false);
            this.Denominator.Value = 0;
        }
        public override uint SizeOf()
        {
            return Numerator.SizeOf() + Denominator.SizeOf();
        }

        public override uint ToArray(byte[] array, uint arrayOffset)
        {
            arrayOffset = Numerator.ToArray(array, arrayOffset);
            arrayOffset = Denominator.ToArray(array, arrayOffset);
            return arrayOffset;
        }

        /// <summary>
        /// The same count goes to both parts. Each part returns the offset after its bytes, which
        /// feeds the next read.
        /// </summary>
        public override uint ToClass(byte[] array, uint arrayOffset, uint count)
        {
            arrayOffset = Numerator.ToClass(array, arrayOffset, count);
            arrayOffset = Denominator.ToClass(array, arrayOffset, count);
            return arrayOffset;
        }
    }   
}
