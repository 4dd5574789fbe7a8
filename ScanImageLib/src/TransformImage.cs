using System;
using System.Collections.Generic;

namespace Agilent.MicroArray.ScanImageLib
{
    /// <summary>
    /// Perform in memory flip and rotationos of a tiff images
    /// </summary>
    public class TransformImage
    {
        public bool         HasPreviewScans     { get; protected set; } // do we attempt to transform the preview scans.
        public int          NumChannels         { get; protected set; } // how many channels are we processing.

        public double PercentOfOrSizeOfImageCached { get; protected set; }   // size of image to keep in memory

        public TransformType WhichTransform     { get; protected set; } // which transform are we performing
        
        public SizeIndex   OldImageSize         { get; protected set; }
        public PointIndex  OldImageStart        { get; protected set; }
        public SizeIndex   OldPreviewImageSize  { get; protected set; }
        public PointIndex  OldPreviewImageStart { get; protected set; }
        public GeometryChange NewGeometry       { get; protected set; }
        public GeometryChange NewPreviewGeometry { get; protected set; }

        public ScanDocument OutputScan          { get; protected set; }

        /// <summary>
        /// Constructor for class
        /// </summary>
        /// <param name="whichtransform">type of transform to perform on the image</param>
        public TransformImage( TransformType whichtransform, double percentoforsizeofimagecached )
        {
            this.WhichTransform = whichtransform;
            this.PercentOfOrSizeOfImageCached = percentoforsizeofimagecached;
        }

        /// <summary>
        /// Initialize for a dual channel scan being transformed
        /// </summary>
        /// <param name="docname">name of the file to be saved</param>
        /// <param name="oldhdr">header of existing image</param>
        /// <param name="channel1">information about channel 1</param>
        /// <param name="channel2">information about channel 2</param>
        /// <param name="previewscan">does the image contain preview scans</param>
        /// <param name="generateSpecialTags">are special tags generated in the new file</param>
        public void  InitializeScan(  string docname, ScanImageHeader oldhdr, ChannelProperties channel1, ChannelProperties channel2,
                                      bool previewscan, bool generateSpecialTags )
        {
            // Must be set before InitializeGeometry, which reads it to decide whether to build the
            // preview geometry.
            this.HasPreviewScans = previewscan;
            this.NumChannels = (int)oldhdr.NumChannels;
            // initializes image geometry
            InitializeGeometry( oldhdr );

            // create a new header
            ScanImageHeader newhdr = new ScanImageHeader(oldhdr, this.NewGeometry.ReverseCoordinates );
            // Counts the channels actually added. NumChannels comes from the old header instead.
            uint chnnum = 0;

            // set up for channel 1
            newhdr.AddChannel( channel1 );
            chnnum++;

            // set up for channel 2
            if ( channel2 != null )
            {
                newhdr.AddChannel( channel2 );
                chnnum++;
            }

            // create the output scan
            this.OutputScan = new ScanDocument( docname, newhdr, chnnum, previewscan, generateSpecialTags );

            // update headers on disk
            OutputScan.WriteTiffHeader();
        }

        /// <summary>
        /// Initialize for a single channel scan being transformed
        /// </summary>
        /// <param name="docname">name of the file to be saved</param>
        /// <param name="oldhdr">header of existing image</param>
        /// <param name="channel1">information about channel 1</param>
        /// <param name="previewscan">does the image contain preview scans</param>
        /// <param name="generateSpecialTags">are special tags generated in the new file</param>
        public void  InitializeScan( string docname, ScanImageHeader oldhdr, ChannelProperties channel1, bool previewscan, bool generateSpecialTags )
        {
            this.HasPreviewScans = previewscan;
            this.NumChannels = (int)oldhdr.NumChannels;
            // initializes image geometry
            InitializeGeometry( oldhdr );

            // create a new header
            ScanImageHeader newhdr = new ScanImageHeader(oldhdr, this.NewGeometry.ReverseCoordinates );

            // set up for channel 1
            newhdr.AddChannel( channel1 );

            // create the output scan
            this.OutputScan = new ScanDocument( docname, newhdr, 1, previewscan, generateSpecialTags );

            // update headers on disk
            OutputScan.WriteTiffHeader();
        }
   
        /// <summary>
        /// Transform the image to the new geometry
        /// </summary>
        /// <param name="outputpage"> page number for the new file</param>
        /// <param name="input">input scan be transformed</param>
        /// <param name="inputpage">page number for the page being transformed</param>
        /// <param name="bZeroOutDataWhenReadError">if read image error, do accept the error and fill the output file with 0s if true, otherwise throw exception if false</param>
        public void TransformWithImage( uint outputpage, ScanDocument input, uint inputpage, bool bZeroOutDataWhenReadError, ref string errMsg  )
        {
            errMsg = string.Empty;

            // write the directory of the new file
            OutputScan.WriteDirectory( outputpage );

            uint[]  line = null;     
            uint    orow = 0;

            // Exit while loop when orow + numlines == x (where x is number of rows in the output image

            if ( outputpage >= NumChannels && !HasPreviewScans )
            {
                return;
            }

            bool bFoundReadError = false;

            // The band height is fixed by InitializeGeometry, so InitializeScan must run first.
            uint numlines = (uint)m_CachedLines.Count;

            // Each pass reads the whole input image again and keeps only the output rows in [orow,
            // orow + numlines). For example, 1000 output rows with 300 cached lines take 4 passes,
            // and the last pass covers 100 rows.
            while ( orow < NewGeometry.TransformSize.NumRows )
            {
                // Shrinks only the final band so that rows past the end of the output image are
                // never written.
                if ( ( numlines + orow ) >= NewGeometry.TransformSize.NumRows )
                {
                    numlines = NewGeometry.TransformSize.NumRows - orow;
                }

                // clear the cache
                for (int ix = 0; ix < numlines; ix++)
                {
                    // Pixels that no input point maps to in this band, or that were never read
                    // because of an error, must be written as zero and not as values left over
                    // from the previous band.
                    Array.Clear(m_CachedLines[ix], 0, m_CachedLines[ix].Length);
                }

                // After a read error, no more input rows are read in this pass or any later one.
                // The bands that follow are written from the cleared cache, so they come out as
                // zeros.
                for ( uint row = 0; (!bFoundReadError) && ( row < input.ImageHeader.ImageLength ); row++ )
                {
                    try
                    {
                        input.GetScanline( inputpage, row, ref line );
                    }
                    catch(Exception me)
                    {
                        bFoundReadError = true;
                        if ( !bZeroOutDataWhenReadError)
                        {
                            throw;
                        }
                        else
                        {
                            errMsg = me.Message;
                            if ( line != null )
                            {
                                Array.Clear( line, 0, line.Length );
                            }
                        }
                    }

                    // The read failed before any buffer existed, so there is nothing to map.
                    if ( line == null )
                    {
                        break;
                    }
                    
                    for ( uint col = 0; col < line.Length; col++ )
                    {
                        PointIndex pt = NewGeometry.TransformPoint( row, col );

                        // Drops points that fall outside the current band or past the output
                        // width.
                        if ( pt.Row >= orow && pt.Row < ( orow + numlines ) && pt.Col < NewGeometry.TransformSize.NumCols )
                        {
                            this.m_CachedLines[( int )( pt.Row - orow )][ ( int )pt.Col ] = line[ ( int )col ];
                        }
                    }
                }

                for ( uint i = 0; i < numlines; i++ )
                {
                    this.OutputScan.AddScanline( outputpage, i + orow, m_CachedLines[ ( int )i ] );
                }

                orow += numlines;
            }

            // Strip offsets are updated only after every scanline of the page has been added.
            if( this.OutputScan.ImageHeader.CompressTiff )
            {
                OutputScan.UpdateImageStripOffsetsInDirectory( outputpage );
            }
        }

        /// <summary>
        /// close resources used by transform scan
        /// </summary>
        public void Close()
        {
            this.OutputScan.Close();
        }

        protected void InitializeGeometry( ScanImageHeader hdr )
        {
            uint rows = hdr.ImageLength;
            uint cols = hdr.ImageWidth;
            this.OldImageSize = new SizeIndex( rows, cols );
            this.OldImageStart = new PointIndex( 0, 0 );

            this.NewGeometry = new GeometryChange( this.WhichTransform, this.OldImageSize, this.OldImageStart );

            if ( this.HasPreviewScans && hdr.ReductionFactor() > 1 )
            {
                // Integer division, so 4001 rows with a factor of 4 gives 1000 preview rows.
                this.OldPreviewImageSize = new SizeIndex( rows / hdr.ReductionFactor(), cols / hdr.ReductionFactor() );

                this.NewPreviewGeometry = new GeometryChange( this.WhichTransform, this.OldPreviewImageSize, this.OldImageStart );
            }

            // the size of the image
            uint imagesize = this.NewGeometry.TransformSize.NumRows * this.NewGeometry.TransformSize.NumCols;

            // do we allocate all memory or a chunk of it
            uint transformimagesize = imagesize;
            // A value at or below 1.0 is a share of the output image. For example, 0.25 of 4000
            // rows by 2000 columns is 2,000,000 pixels, which is 1000 cached lines.
            if ( this.PercentOfOrSizeOfImageCached <= 1.0 )
            {
                transformimagesize = ( uint )( imagesize * this.PercentOfOrSizeOfImageCached );
            }
            else
            {
                // A value above 1.0 is megabytes. The fraction is dropped and the value is
                // converted to a count of 4-byte pixels: 8.0 gives 8 * 1024 * 256 = 2,097,152
                // pixels.
                transformimagesize = ( ( uint )PercentOfOrSizeOfImageCached ) * 1024 * 256; // PercentOfOrSizeOfImageCached is MBs
            }

            // number of lines to be kept in memory
            uint linestoread = transformimagesize / this.NewGeometry.TransformSize.NumCols;
            
            // The cache never holds fewer than 100 lines, even when that exceeds the requested
            // size. The next step still caps it at the output row count.
            if ( linestoread < 100 )
            {
                linestoread = 100;
            }

            if ( linestoread > this.NewGeometry.TransformSize.NumRows )
            {
                linestoread = this.NewGeometry.TransformSize.NumRows;
            }

            // create the cache for the main image
            this.m_CachedLines = new List<uint[]>();
            for ( uint i = 0; i < linestoread; i++ )
            {
                uint[] line = new uint[ this.NewGeometry.TransformSize.NumCols ];
                this.m_CachedLines.Add( line );
            }

            if( this.HasPreviewScans && hdr.ReductionFactor() > 1 )
            {
                // The preview cache reuses the main line count, capped to the preview row count.
                if ( linestoread > this.NewPreviewGeometry.TransformSize.NumRows )
                {
                    linestoread = this.NewPreviewGeometry.TransformSize.NumRows;
                }

                // create the cache for the preview image
                this.m_PreviewCachedLines = new List<uint[]>();
                for ( uint i = 0; i < linestoread; i++ )
                {
                    uint[] line = new uint[ this.NewPreviewGeometry.TransformSize.NumCols ];
                    this.m_PreviewCachedLines.Add( line );
                }
            }
        }



        private List<uint[]> m_CachedLines;           // cache the lines in the new orientation before writing to disk
        private List<uint[]> m_PreviewCachedLines;   // cached lines for the preview image
    }
}
