namespace Agilent.MicroArray.ScanImageLib
{
    /// <summary>
    /// An operation on the pixels of a scan: first visits every pixel of a region,
    /// then maps each pixel value to a display value.
    /// </summary>
    public abstract class ProcessImageOperation
    {
        public abstract void Reset();
        public abstract void VisitPixel(int x, int y, int value);
        /// <summary>
        /// GetImage casts the result to a byte, so only values 0 to 255 come through unchanged.
        /// </summary>
        public abstract int TransformPixel(int value);
    }
}
