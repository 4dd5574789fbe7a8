/*
 * Names the flip and rotation transforms applied to an image, most with their matrix in the
 * Description; Browsable(false) hides every member except TFNone and TFFlipXRotateR from property
 * grids.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Agilent.MicroArray.ScanImageLib
{
    public enum TransformType
    {
        /// <summary>
        /// Declared first but valued 8, above every real transform value.
        /// </summary>
        [XmlIgnore]
        [Browsable( false )]
        Undefined = 8,
        [Description( "None" )]
        TFNone = 0,
        [Browsable( false )]
        [Description( "FlipX ((-1,0), (0,1))" )]
        TFFlipX = 1,
        [Browsable( false )]
        [Description( "FlipY ((1,0), (0,-1))" )]
        TFFlipY = 2,
        [Browsable( false )]
        [Description( "RotateL ((0,-1), (1,0)" )]
        TFRotateL = 3,
        [Browsable( false )]
        [Description( "RotateR ((0,1), (-1,0))" )]
        TFRotateR = 4,
        [Browsable( false )]
        [Description( "FlipX+RotateL ((0,1), (1,0))" )]
        TFFlipXRotateL = 5,

        /// <summary>
        /// Shown in property grids as Flip/Rotate, unlike the hidden flips and rotations.
        /// </summary>
        [Description( "Flip/Rotate" )]
        TFFlipXRotateR = 6,
        [Browsable( false )]
        [Description( "Invert ((-1,0), (0,-1))" )]
        TFInvert = 7,
    }
}
