/*
 * Builds or reads one TIFF image file directory per channel. Tag handling is delegated to
 * TiffTags; strip layout, resolution and reduction factor are kept in this class's own properties.
 * To write, construct from a ScanImageHeader, size the layout with HeaderSize and ImageSize, and
 * call ToArray to serialize the directory and place the strips right after it. Then call
 * UpdateImageStripOffsetsInDirectory once the final file position is known. To read, seek to a
 * directory offset, read its tag count, parse the tags, then derive the channel and a reduction
 * factor relative to the previous directory.
 */
using System;
using System.Text;
using System.IO;

namespace Agilent.MicroArray.ScanImageLib
{
    class TiffDirectory
    {
        private Byte[] m_buffer;

        public UInt32 Channel
        {
            get;
            protected set;
        }
        
        public UInt32 DirOffset
        {
            get;
            protected set;
        }
        public UInt32[] ImageOffsets
        {
            get;
            protected set;
        }
        public UInt32[] ImageByteCounts
        {
            get;
            protected set;
        }
        public UInt32 RowsPerStrip
        {
            get;
            protected set;
        }
        public UInt32 LineSize
        {
            get;
            protected set;
        }
        public UInt32 ReductionFactor
        {
            get;
            protected set;
        }
        public TiffTags StandardTags
        {
            get;
            protected set;
        }
        public AgilentTags CustomTags
        {
            get;
            protected set;
        }
        public UInt32 NextIFD
        {
            get;
            protected set;
        }
        public Double Resolution
        {
            get;
            protected set;
        }
        public UInt16 NumOfTags
        {
            get;
            protected set;
        }
        public CompressCodec Compressor
        {
            get;
            protected set;
        }

        /// <summary>
        /// Channel is the value stored in the header's channel entry, not the index passed in, and
        /// the index must name a filled slot. The strip arrays are taken as references to the tag
        /// values after Convert has filled the tags.
        /// </summary>
        public TiffDirectory(ScanImageHeader ImageHeader, UInt32 channel, UInt32 reductionfactor, bool generateSpecialTags)
        {
            this.Channel = ImageHeader.Channels[channel].channel;
            this.ReductionFactor = reductionfactor;
            this.StandardTags = new TiffTags(ImageHeader.NumChannels, generateSpecialTags);
            this.Convert(ImageHeader);
            this.ImageOffsets = this.StandardTags.ImageStripOffsets.Value;
            this.ImageByteCounts = this.StandardTags.ImageStripByteCounts.Value;
            this.RowsPerStrip = this.StandardTags.RowsPerStrip.Value;
            this.CustomTags = StandardTags.CustomTags;
            this.NumOfTags = (UInt16)(StandardTags.NumberOfTags);
            this.Compressor = StandardTags.Compressor;
        }

        /// <summary>
        /// With a tag count of zero the tags are not parsed, so the strip, channel and resolution
        /// properties keep their defaults and NextIFD stays 0.
        /// </summary>
        public TiffDirectory(FileStream stream, UInt32 fileoffset , double previousResolution)
        {
            this.Setup(stream, fileoffset);
            
            if (this.NumOfTags > 0)
            {
                this.StandardTags = new TiffTags(stream, NumOfTags);
                ReadImage(stream, fileoffset, previousResolution);
            }
        }
        public TiffDirectory(FileStream stream, UInt32 fileoffset, double previousResolution, String[] channels)
        {
            this.Setup(stream, fileoffset);
            
            if (this.NumOfTags > 0)
            {
                this.StandardTags = new TiffTags(stream, NumOfTags);
                // Channel names are attached before ReadImage, which is where the channel is
                // looked up.
                StandardTags.ChannelNames = channels;
                ReadImage(stream, fileoffset, previousResolution);
            }
        }

        public void Convert(ScanImageHeader header)
        {
            this.StandardTags.Convert(header, this.Channel, this.ReductionFactor);
            this.LineSize = this.StandardTags.LineSize();
            this.Resolution = this.StandardTags.Resolution();
        }

        public UInt32 HeaderSize()
        {
            return this.StandardTags.SizeOfDirectory() + this.StandardTags.SizeOfData();
        }

        public UInt32 ImageSize()
        {
            return this.StandardTags.ImageSize();
        }

        /// <summary>
        /// Once the directory is serialized at fileoffset, strips are laid out back to back after
        /// it. For example, directorySize 300, fileoffset 8 and byte counts 1000 and 1000 give
        /// offsets 308 and 1308. ImageOffsets is the same array as the tag value, so these offsets
        /// become part of the tags for the next serialization.
        /// </summary>
        public UInt32 ToArray(Byte[] array, UInt32 fileoffset, bool setIFD)
        {
            this.DirOffset = fileoffset;
            UInt32 directorySize = this.StandardTags.ToArray(array, fileoffset, setIFD);
            //fill-in the necessary image offset values

            UInt32 offset = 0;
            for (int i = 0; i < this.ImageOffsets.Length; i++)
            {
                this.ImageOffsets[i] =  offset + directorySize + this.DirOffset;
                offset += this.ImageByteCounts[i];
            }

            return directorySize;
        }

        //this method is called right before writing out the image. 
        //file offsets will have changed after this tiff has been added to a multi-page tiff
        public UInt32 UpdateImageStripOffsetsInDirectory(Byte[] array, UInt32 fileoffset, bool setIFD)
        {
            // Serializes again without recomputing ImageOffsets, so the offsets already stored in
            // the tags are what get written at the new position.
            this.DirOffset = fileoffset;
            UInt32 directorySize = this.StandardTags.ToArray(array, fileoffset, setIFD);

            return directorySize;
        }

        protected void Setup(FileStream stream, UInt32 fileoffset)
        {
            this.NextIFD = 0;
            DirOffset = fileoffset;

            // The two-byte tag count is read with BitConverter in machine byte order. DirOffset
            // then moves past the count to the first tag entry.
            stream.Seek(DirOffset, System.IO.SeekOrigin.Begin);
            this.m_buffer = new Byte[2];
            stream.Read(m_buffer, 0, 2);
            NumOfTags = (UInt16)BitConverter.ToInt16(m_buffer, 0);
            DirOffset+=2;
        }

        protected void ReadImage(FileStream stream, UInt32 fileoffset, double previousResolution)
        {
            this.NextIFD = StandardTags.NextIFD;
            this.CustomTags = StandardTags.CustomTags;
            // A result of -1 means no channel was found. A directory that carries the vendor tag
            // is rejected with an exception; any other directory returns with its strip and
            // resolution properties left unset.
            int chan = StandardTags.Channel();
            if (chan == -1)
            {
                if (StandardTags.HasAgilentTag == true)
                {
                    throw new Exception("Not an Agilent Scan file -- not supported");
                }
                return;
            }
            else
            {
                this.Channel = (UInt32)chan;
            }
            this.LineSize = StandardTags.LineSize();
            this.ImageOffsets = StandardTags.ImageStripOffsets.Value;
            this.ImageByteCounts = StandardTags.ImageStripByteCounts.Value;
            this.RowsPerStrip = StandardTags.RowsPerStrip.Value;
            this.Resolution = StandardTags.Resolution();
            
            // The first directory (previousResolution 0), or one at the same resolution, gets
            // factor 1. Otherwise the factor is the truncated ratio: 10 over 5 gives 2, while 5
            // over 10 gives 0.
            if (previousResolution == 0 || previousResolution == this.Resolution)
            {
                this.ReductionFactor = 1;
            }
            else
            {
                this.ReductionFactor = (UInt32)(this.Resolution / previousResolution);
            }
            this.Compressor = StandardTags.Compressor;
        }
    }
}
