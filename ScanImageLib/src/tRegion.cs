using System;

namespace Agilent.MicroArray.ScanImageLib
{
    /// <summary>
    /// A rectangular region of a scan: its top left corner and its size.
    /// </summary>
    public class tRegion
    {
        public UInt32 m_Top;
        public UInt32 m_Left;
        public UInt32 m_Width;
        public UInt32 m_Height;

        public tRegion(UInt32 top, UInt32 left, UInt32 width, UInt32 height)
        {
            m_Top = top;
            m_Left = left;
            m_Width = width;
            m_Height = height;
        }

        /// <summary>
        /// Copy a region, swapping its x and y when the image is flipped over its diagonal
        /// </summary>
        public tRegion(tRegion rhs, bool FlipXandY)
            : this(rhs.m_Top, rhs.m_Left, rhs.m_Width, rhs.m_Height)
        {
            // Top and left trade places, as do width and height: top 1, left 2, 5 wide by 3 high
            // becomes top 2, left 1, 3 wide by 5 high.
            if (FlipXandY)
            {
                m_Top = rhs.m_Left;
                m_Left = rhs.m_Top;
                m_Width = rhs.m_Height;
                m_Height = rhs.m_Width;
            }
        }
    }
}
