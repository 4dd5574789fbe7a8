using System;

namespace Agilent.MicroArray.ScanImageLib
{
    /// <summary>
    /// Contant size multi valued element  
    /// </summary>

    class SizeElement : TiffMultiElement
    {
        public UInt32 cx { get; set; }
        public UInt32 cy { get; set; }

        /// <summary>
        /// Both dimensions start at 1, so an unset size is never zero.
        /// </summary>
        public SizeElement()
        {
            this.cx = 1;
            this.cy = 1;
        }
    }
}
