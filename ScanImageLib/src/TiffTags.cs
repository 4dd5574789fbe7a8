namespace Agilent.MicroArray.ScanImageLib
{
	using System;
	using System.IO;
	using System.Text;
	using System.Collections.Generic;

	/// <summary>
	///  This is a class to hold one integer value of the TIFF file.
	///  This integer value indicates which type of data will be stored in the tag.
	/// </summary>
	internal class IntElement : TiffElement
	{
		#region Public Methods

		/// <summary>
		/// inIFD true means the value sits in the entry's 4-byte field, so nothing is written after
		/// the directory. False stores it out of line as 4 bytes.
		/// </summary>
		public IntElement(bool inIFD)
		{
			this.m_valueInIFD = inIFD;
			this.Value = 0;
			this.TiffType = TIFFDataType.TIFF_LONG;
		}

		/// <summary>
		///  Size of data.  For simple ints, it doesn't take up additional
		///  space in the tiff file.
		/// </summary>
		public override uint SizeOf()
		{
			if (!this.m_valueInIFD)
			{
				return 4;
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		///   for element value in IFD, the offset of the value is the value
		/// </summary>
		public override uint GetOffset()
		{
			return this.Value;
		}

		public override uint ToArray(byte[] array, uint arrayOffset)
		{
			if (!this.m_valueInIFD)
			{
				BitConverter.GetBytes(this.Value).CopyTo(array, arrayOffset);
				arrayOffset += SizeOf();	// adjust the value as well
			}
			return arrayOffset;
		}

		/// <summary>
		/// Always reads 4 bytes but advances only by SizeOf, so an in-entry value consumes nothing
		/// from the buffer.
		/// </summary>
		public override uint ToClass(byte[] array, uint arrayOffset, uint count)
		{
			this.Value = (uint)BitConverter.ToInt32(array, (int)arrayOffset);
			arrayOffset += SizeOf();	// adjust the value as well
			return arrayOffset;
		}

		public uint Value { get;	//	all data
										//	types are
										//	32 bit int types
										//	eventhough they
										//	may be uints or
										//	shorts
										set;
		}

		#endregion	//	Public Methods

		#region	Private Fields

		/// <summary>
		///		flag to let you know that the value is an actual offset,
		///		and not the value.
		/// </summary>
		private bool m_valueInIFD = true;

		#endregion	//	Private Fields

		#region	Private Methods

		private void init()
		{
		}

		#endregion	//	Private Methods
	}

	/// <summary>
	///  This is a class to hold one short value of the TIFF file.
	///  This integer value indicates which type of data will be stored in the tag.
	/// </summary>
	class ShortElement : IntElement
	{
		/// <summary>
		/// Differs from IntElement only in TiffType; the value is still held and read as 4 bytes.
		/// </summary>
		public ShortElement(bool inIFD)
			: base(inIFD)
		{
			this.Value = 0;
			this.TiffType = TIFFDataType.TIFF_SHORT;
		}
	}

	/// <summary>
	/// This is a class that hold string element in the TIFF file
	/// The string element will either keep all of the string within the 
	///  4 byte limit, or hold a pointer to the location of the data
	///  within the file.
	/// </summary>
	class TiffStringElement : TiffElement
	{
		#region Public Methods

		/// <summary>
		/// TIFF string. It is kept in the entry's value field when inIFD is true and its padded
		/// length is at most 4, and stored out of line otherwise.
		/// </summary>
		public TiffStringElement(bool inIFD)
		{
			this.m_valueInIFD = inIFD;
			this.TiffType = TIFFDataType.TIFF_ASCII;
			this.Value = "";
		}

		/// <summary>
		/// "Red" gives 3 + 1 = 4, and "Green" gives 5 + 1 = 6. "ab" gives 3, rounded up to 4.
		/// </summary>
		public override uint Count()
		{
			//	since we are doing all strings inIFD.
			//	and the string must be an even number of bytes
			//	in size.  then the maximum length of the strings.
			//	we always allocate a string length that is even
			//	(adding one terminator if needed).
			return (uint)(Value.Length + 1 + ((Value.Length  + 1) % 2));
		}

		/// <summary>
		///  Size of data.
		/// </summary>
		public override uint SizeOf()
		{
			// One byte per character when stored out of line, otherwise 0. A 0 makes DataSize 0,
			// so UpdateOffsets reserves no space.
			if (this.Count() > 4 || !this.m_valueInIFD)
			{
				return 1;
			}
			else
			{
				return 0;
			}
		}
	
		/// <summary>
		///   for element value in IFD, the offset of the value is the value
		/// </summary>
		public override uint GetOffset()
		{
			// For up to four bytes, the packed characters are returned in place of an offset, so
			// the entry carries the text itself.
			uint i = this.DataSize();
			uint offset = this.m_FileOffset;

			if (i <= 4)
			{
				this.CopyData(this.m_smallbuf, 0, i);
				offset = (uint)BitConverter.ToInt32(this.m_smallbuf, 0);
			}

			return offset;
		}

		/// <summary>
		/// Writes Count bytes, the text plus terminator and padding, matching the space
		/// UpdateOffsets reserved.
		/// </summary>
		public override uint ToArray(byte[] array, uint arrayOffset)
		{
			uint countLength = this.Count();
			if (countLength > 4 || !this.m_valueInIFD)
			{
				arrayOffset = this.CopyData(array, arrayOffset, countLength);
			}
			return arrayOffset;
		}

		/// <summary>
		/// Stops at the first zero or after count bytes, but always advances by the full count.
		/// Each byte becomes one char.
		/// </summary>
		public override uint ToClass(byte[] array, uint arrayOffset, uint count)
		{
			int i = 0;
			this.Value = "";
			StringBuilder builder = new StringBuilder();

			builder.EnsureCapacity((int)count);

			for (i = 0; i < count && array[i + arrayOffset] != 0; i++)
			{
				builder.Append((char)array[i + arrayOffset]);
			}
			this.Value = builder.ToString();
			arrayOffset += count;

			return arrayOffset;
		}
		#endregion	//	Public Methods

		#region Public Fields
		public virtual string Value { get;
												set;
		}
		#endregion	//	Public Fields

		#region	Private Fields
		private bool m_valueInIFD = true;
		/// <summary>
		///		By allocating this buffer ahead of time,
		///		we don't create garbage when copying streams around
		/// </summary>
		private byte[] m_smallbuf = new byte[4];
		#endregion	//	Private Fields

		#region	Protected Methods
		/// <summary>
		/// Writes exactly len bytes: at most len - 1 characters, then zeros, so the output always
		/// ends in a terminator. "Green" with len 6 gives five characters and one zero, and a
		/// longer Value is cut. GetBytes on a char yields two bytes while pos moves by one, so each
		/// high byte is overwritten by the next character. The last high byte lands on the first
		/// padding position, which the zero loop then overwrites.
		/// </summary>
		protected uint CopyData(byte[] array, uint pos, uint len)
		{
			int i = 0;

			for (i = 0; i < this.Value.Length && i < len - 1; i++)
			{
				BitConverter.GetBytes(this.Value[i]).CopyTo(array, pos);
				pos += 1;
			}
			
			for ( ; i < len; i++)
			{
				array[pos] = 0;
				pos += 1;
			}
			return pos;
		}
		#endregion	//	Protected Methods
	}

	/// <summary>
	/// String with a fixed byte length that always goes out of line. Length includes the
	/// terminator, so at most Length - 1 characters are written. ToClass ignores the caller's
	/// count.
	/// </summary>
	class FixedStringElement : TiffStringElement
	{
		public uint Length { get;
										protected set;
		}

		public FixedStringElement(uint length)
			: base(false)
		{
			this.Length = length;
			this.Value = "";
		}

		public override uint Count()
		{
			return this.Length;
		}

		public override uint ToClass(byte[] array, uint arrayOffset, uint count)
		{
			return base.ToClass(array, arrayOffset, this.Count());
		}
	}

	/// <summary>
	///		this class allows for a long string to
	///		be written successfully.
	/// </summary>
	class OverflowStringElement : FixedStringElement
	{
		#region	Public Methods

		/// <summary>
		/// Cuts a value at Length and passes the rest to extra, which therefore must be set before
		/// any longer value is assigned.
		/// </summary>
		public OverflowStringElement(uint length, FixedStringElement extra)
			: base(length)
		{
			this.m_ExtraForOverFlow = extra;
		}

		#endregion	//	Public Methods

		#region	Public Properties

		public override string Value
		{
			get
			{
				return base.Value;
			}
			// The base constructors assign an empty Value through this setter before
			// m_ExtraForOverFlow is set. An empty string never takes the overflow branch, so extra
			// is not touched then. A value that fits leaves extra unchanged.
			set
			{
				if (value.Length > this.Length)
				{
					base.Value = value.Substring(0, (int)this.Length);

					this.m_ExtraForOverFlow.Value = value.Substring((int)this.Length);
				}
				else
				{
					base.Value = value;
				}
			}
		}

		#endregion	//	Public Properties

		#region	Private Fields

		private FixedStringElement m_ExtraForOverFlow;

		#endregion	//	Private Fields
	}

	/// <summary>
	///		Definitions for TiffTags
	/// </summary>
	class TiffTags
	{
		#region Public Methods

		/// <summary>
		/// Unpack the ScanImage from a stream and create tag dictionary.
		/// </summary>
		/// <param name="stream">The stream to read from.</param>
		/// <param name="numDirEntries">The number of directory entries to read.</param>
		public TiffTags(FileStream stream, ushort numDirEntries)
		{
			// Reads one directory from the current stream position, which Setup left just past the
			// tag count. The first read fills CustomTags.DataSize() bytes, which must cover all
			// entries and the 4-byte next-directory offset. That buffer is then reused, and grown
			// when needed, for each tag's value before ToClass parses it from position 0.
			this.ChannelNames = m_channels;
			this.readCustomTags = false;
			int i = 0;
			this.NumberOfTags = numDirEntries;
			this.CustomTags = new AgilentTags();
			this.ImageStripOffsets = new IntElementList();
			RowsPerStrip = new ShortElement(true);
			this.ImageStripByteCounts = new IntElementList();
			this.Compressor = new CompressCodec();

			//	read in tag info into dictionary
			byte[] tagData = new byte[this.CustomTags.DataSize()];

			m_listOfTags = new Dictionary<ushort, IFD_ENTRY>();

			stream.Read(tagData,0,tagData.Length);

			uint tagDataOffset = 0;
			for (i = 0; i < NumberOfTags; i++)
			{
				IFD_ENTRY element = new IFD_ENTRY();

				tagDataOffset = element.ToClass(tagData, tagDataOffset, 0);

				// Dictionary.Add throws on a repeated tag number.
				m_listOfTags.Add(element.Tag, element);
			}

			// The next-directory offset follows the last entry.
			this.NextIFD = (uint)BitConverter.ToInt32(tagData, (int)tagDataOffset);

			this.m_listOfElements = new Dictionary<ushort, TiffElement>();

			foreach (KeyValuePair<ushort, IFD_ENTRY> entry in m_listOfTags)
			{
				TiffElement element = null;

				i = (int)entry.Value.ItemCount;

				if (entry.Value.Type == (ushort)TIFFDataType.TIFF_LONG)
				{
					// A single LONG lies in the entry's value field itself.
					if (i == 1 || i == 0)
					{
						element = new IntElement(true);
						this.CopyData(entry.Value.Offset, tagData, 0, 4);
					}
					else if (i > 1)
					{
						// Among LONG arrays only strip offsets and byte counts are kept; other
						// multi-value LONG tags get no element.
						if (entry.Value.Tag == TiffDict.TIFFTAG_STRIPOFFSETS)
						{
							element = ImageStripOffsets;

							stream.Seek(entry.Value.Offset, SeekOrigin.Begin);
							// Grown so that i * 4 bytes fit. The buffer is shared by all tags and
							// only grows.
							if (tagData.Length < i * 4)
							{
								tagData = new byte[i * 4];
							}
							stream.Read(tagData, 0, i * 4);
						}
						else if (entry.Value.Tag == TiffDict.TIFFTAG_STRIPBYTECOUNTS)
						{
							element = ImageStripByteCounts;

							stream.Seek(entry.Value.Offset, SeekOrigin.Begin);
							if (tagData.Length < i* 4)
							{
								tagData = new byte[i * 4];
							}
							stream.Read(tagData, 0, i * 4);
						}
					}
				}
				else if (entry.Value.Type == (ushort)TIFFDataType.TIFF_SHORT)
				{
					// A single SHORT comes from the entry's value field. RowsPerStrip reuses the
					// existing object so the property sees the parsed value.
					if (i == 1)
					{
						if (entry.Value.Tag == TiffDict.TIFFTAG_ROWSPERSTRIP)
						{
							element = RowsPerStrip;
						}
						else
						{
							element = new ShortElement(true);
						}
						CopyData(entry.Value.Offset, tagData, 0, 4);
					}
					else if (i > 1)
					{
						// SHORT byte counts are turned into 4-byte items so the shared LONG list
						// can parse them. The widening runs from the last item down, because each
						// write at k * 4 only covers shorts at index k and above, which have
						// already been read. With two items, k = 1 moves bytes 2-3 to 4-7 before k
						// = 0 rewrites 0-3.
						if (entry.Value.Tag == TiffDict.TIFFTAG_STRIPBYTECOUNTS)
						{
							element = ImageStripByteCounts;

							stream.Seek(entry.Value.Offset, SeekOrigin.Begin);
							// Sized for the widened i * 4 bytes, although only i * 2 are read.
							if (tagData.Length < i * 4)
							{
								tagData = new byte[i * 4];
							}
							if (i == 2)		//	two SHORT counts stand in the entry itself
								CopyData(entry.Value.Offset, tagData, 0, 4);
							else
								stream.Read(tagData, 0, i * 2);
							for (int k = i - 1; k >= 0; k--)		//	widen the SHORT counts in place
								BitConverter.GetBytes((uint)BitConverter.ToUInt16(tagData, k * 2)).CopyTo(tagData, k * 4);
						}
					}
				}
				else if (entry.Value.Type == (ushort)TIFFDataType.TIFF_ASCII)
				{
					element = new TiffStringElement(true);

					// Four bytes or fewer, terminator included, fit in the entry's value field.
					if (i <= 4)
					{
						CopyData(entry.Value.Offset, tagData, 0, 4);
					}
					else
					{
						stream.Seek(entry.Value.Offset, SeekOrigin.Begin);
	
						if (tagData.Length < i)
						{
							tagData = new byte[i];
						}
						stream.Read(tagData, 0, i);
					}
				}
				else if (entry.Value.Type == (ushort)TIFFDataType.TIFF_RATIONAL)
				{
					// Reads the fixed size of one rational from the value offset.
					element = new TiffRational();
					stream.Seek(entry.Value.Offset, SeekOrigin.Begin);
					stream.Read(tagData,0,(int)element.SizeOf());
				}
				else if (entry.Value.Type == (ushort)TIFFDataType.TIFF_BYTE)
				{
					// Among BYTE tags only the Agilent custom structure is parsed. Finding it sets
					// readCustomTags, which HasAgilentTag and Channel() consult.
					if (entry.Value.Tag == TiffDict.TIFFTAG_AT_BSP_STRU)
					{
						element= this.CustomTags;

						stream.Seek(entry.Value.Offset, SeekOrigin.Begin);
						stream.Read(tagData, 0, i);

						readCustomTags = true;
					}
				}

				// Tags of other types or counts keep only their entry, so GetInt or GetString on
				// them throws KeyNotFoundException.
				if(element != null)
				{
					element.ToClass(tagData, 0, (uint)i);
					entry.Value.SetElement(element);
					m_listOfElements.Add(entry.Key, element);
				}
				// The compression value is compared straight from the entry's value field. Any
				// value other than LZW keeps the pass-through codec.
				if (entry.Value.Tag == TiffDict.TIFFTAG_COMPRESSION &&
					entry.Value.Offset == TiffDict.COMPRESSION_LZW)
				{
					this.Compressor = new LZWcompression();
				}
			}
		
			//	correct for issues in the tags
			if (this.RowsPerStrip.Value == 0)
			{
				// A zero rows-per-strip is replaced by 1.
				this.RowsPerStrip.Value = 1;
			}
		}


		/// <summary>
		/// Create a new TiffTags for a Tiff File
		/// </summary>
		/// <param name="channels">The number of channels/images</param>
		public TiffTags(uint channels, bool generateSpecialTags)
		{
			// Builds the fixed tag set for writing. Every element gets a matching entry, so both
			// dictionaries hold the same keys. The four custom tags exist only with
			// generateSpecialTags. InitializeConstants must follow the additions, because it sets
			// values on them.
			this.CustomTags = new AgilentTags();
			this.CustomTags.Initialize(channels);
			this.ImageStripOffsets = new IntElementList();
			this.ImageStripByteCounts = new IntElementList();
			this.RowsPerStrip = new ShortElement(true);

			m_listOfTags = new Dictionary<ushort, IFD_ENTRY>();
			m_listOfElements = new Dictionary<ushort, TiffElement>();


			m_listOfElements.Add(TiffDict.TIFFTAG_SUBFILETYPE, new IntElement(true));
			m_listOfElements.Add(TiffDict.TIFFTAG_IMAGEWIDTH, new IntElement(true));
			m_listOfElements.Add(TiffDict.TIFFTAG_IMAGELENGTH, new IntElement(true));
			m_listOfElements.Add(TiffDict.TIFFTAG_BITSPERSAMPLE, new ShortElement(true));
			m_listOfElements.Add(TiffDict.TIFFTAG_COMPRESSION, new ShortElement(true));
			m_listOfElements.Add(TiffDict.TIFFTAG_PHOTOMETRIC, new ShortElement(true));
			m_listOfElements.Add(TiffDict.TIFFTAG_IMAGEDESCRIPTION, new TiffStringElement(true));
			m_listOfElements.Add(TiffDict.TIFFTAG_MAKE, new TiffStringElement(true));
			m_listOfElements.Add(TiffDict.TIFFTAG_MODEL, new TiffStringElement(true));
			m_listOfElements.Add(TiffDict.TIFFTAG_STRIPOFFSETS, this.ImageStripOffsets);
			m_listOfElements.Add(TiffDict.TIFFTAG_SAMPLESPERPIXEL, new ShortElement(true));
			m_listOfElements.Add(TiffDict.TIFFTAG_ROWSPERSTRIP, this.RowsPerStrip);
			m_listOfElements.Add(TiffDict.TIFFTAG_STRIPBYTECOUNTS, this.ImageStripByteCounts);
			m_listOfElements.Add(TiffDict.TIFFTAG_MINSAMPLEVALUE, new ShortElement(true));
			m_listOfElements.Add(TiffDict.TIFFTAG_MAXSAMPLEVALUE, new ShortElement(true));
			m_listOfElements.Add(TiffDict.TIFFTAG_XRESOLUTION, new TiffRational());
			m_listOfElements.Add(TiffDict.TIFFTAG_YRESOLUTION, new TiffRational());
			m_listOfElements.Add(TiffDict.TIFFTAG_PLANARCONFIG, new ShortElement(true));
			m_listOfElements.Add(TiffDict.TIFFTAG_PAGENAME, new TiffStringElement(true));
			m_listOfElements.Add(TiffDict.TIFFTAG_RESOLUTIONUNIT, new ShortElement(true));
			m_listOfElements.Add(TiffDict.TIFFTAG_SOFTWARE, new TiffStringElement(true));
			m_listOfElements.Add(TiffDict.TIFFTAG_DATETIME, new FixedStringElement(TiffDict.DATETIME_SIZE));
			m_listOfElements.Add(TiffDict.TIFFTAG_ARTIST, new TiffStringElement(true));
			m_listOfElements.Add(TiffDict.TIFFTAG_HOSTCOMPUTER, new TiffStringElement(true));

			//	make sure our custom image data doesn't miss being generated.
			if (generateSpecialTags)
			{
				m_listOfElements.Add(TiffDict.TIFFTAG_MDFILETAG, new IntElement(true));
				m_listOfElements.Add(TiffDict.TIFFTAG_MDSCALEPIXEL, new TiffRational());
				m_listOfElements.Add(TiffDict.TIFFTAG_AT_BSP_STRU, this.CustomTags);
				m_listOfElements.Add(TiffDict.TIFFTAG_AT_BSP_DESC, new TiffStringElement(true));
				this.readCustomTags = true;
			}

			foreach (KeyValuePair<ushort, TiffElement> item in m_listOfElements)
			{
				m_listOfTags.Add(item.Key, new IFD_ENTRY(item.Key, item.Value));
			}
			this.NumberOfTags = (uint)m_listOfElements.Count;

			this.InitializeConstants();
			this.Compressor = new CompressCodec();
		}

		/// <summary>
		/// Convert from a scanimage header the tiff tag dictionary
		/// </summary>
		/// <param name="header">The header</param>
		/// <param name="channel">Which channel (image) to convert into one header</param>
		/// <param name="reductionFactor">To convert for BLCA</param>
		public void Convert(ScanImageHeader header, uint channel, uint reductionFactor)
		{
			// 20-bit data is written as 32 bits at the packed width only at full resolution;
			// reduced images become 16-bit. Sizes and resolutions scale by the factor with integer
			// division, so a width of 1000 at factor 3 gives 333.
			if (header.ScanTIFFType == TiffDynamicRangeType.Tiff20bits && reductionFactor == 1)
			{
				this.SetInt(TiffDict.TIFFTAG_BITSPERSAMPLE, 32);
				this.SetInt(TiffDict.TIFFTAG_IMAGEWIDTH, this.CustomTags.PackedLineLength(header.ImageWidth));
			}
			else
			{
				this.SetInt(TiffDict.TIFFTAG_BITSPERSAMPLE, 16);
				this.SetInt(TiffDict.TIFFTAG_IMAGEWIDTH, header.ImageWidth / reductionFactor);
			}
			this.SetInt(TiffDict.TIFFTAG_IMAGELENGTH, header.ImageLength / reductionFactor);
			if (header.CompressTiff)
			{
				this.SetInt(TiffDict.TIFFTAG_COMPRESSION, TiffDict.COMPRESSION_LZW);
				Compressor = new LZWcompression();
			}
			else
			{
				this.SetInt(TiffDict.TIFFTAG_COMPRESSION, TiffDict.COMPRESSION_NONE);
				this.Compressor = new CompressCodec();
			}
			// channel must be 0 or 1 to index m_channels.
			this.SetString(TiffDict.TIFFTAG_IMAGEDESCRIPTION, m_channels[(int)channel]);
			this.SetString(TiffDict.TIFFTAG_PAGENAME, m_channels[(int)channel]);
			this.SetString(TiffDict.TIFFTAG_MAKE, header.Make);
			this.SetString(TiffDict.TIFFTAG_MODEL, header.Model);
			this.SetTagResolutionX(header.ResolutionX * reductionFactor);
			this.SetTagResolutionY(header.ResolutionY * reductionFactor);
			this.SetString(TiffDict.TIFFTAG_SOFTWARE, header.Software);
			// The date goes into a FixedStringElement, so it is cut to DATETIME_SIZE - 1
			// characters.
			this.SetString(TiffDict.TIFFTAG_DATETIME, header.ScanCreationDate); 
			this.SetString(TiffDict.TIFFTAG_ARTIST, header.Operator);
			// HostComputerInfo needs an entry at channel, and at both 0 and 1 when the header is
			// marked as converted.
			this.SetString(TiffDict.TIFFTAG_HOSTCOMPUTER, header.HostComputerInfo[(int)channel]);
			string customDescription = header.Description;
			if(header.IsAgilentConverted)
			{
				customDescription += string.Format(" [Tiff converted at {0}]", DateTime.Now.ToString("yyyy:MM:dd HH:mm:ss"));
				for (int i = 0; i < 2; i++)
				{
					customDescription += string.Format(" [Image{0}: {1}]", i + 1, header.HostComputerInfo[i]);
				}
			}
			if (this.m_listOfElements.ContainsKey(TiffDict.TIFFTAG_AT_BSP_DESC))
			{
				this.SetString(TiffDict.TIFFTAG_AT_BSP_DESC, customDescription);
			}

			// Must follow the width, length, compression and bit depth settings above, since the
			// strip sizes are derived from the stored tag values.
			SetByteCountsReserveOffsets(this.GetInt(TiffDict.TIFFTAG_IMAGEWIDTH), this.GetInt(TiffDict.TIFFTAG_IMAGELENGTH),
				this.GetInt(TiffDict.TIFFTAG_COMPRESSION), this.GetInt(TiffDict.TIFFTAG_ROWSPERSTRIP), this.GetInt(TiffDict.TIFFTAG_BITSPERSAMPLE)); 
			// custom tags
		   CustomTags.Convert(header, channel, reductionFactor);
		}

		/// <summary>
		/// Convert this TiffTags back to the scan image header.
		/// </summary>
		/// <param name="header">The header which will be converted.</param>
		public void ConvertTo(ScanImageHeader header)
		{
			// Reverses Convert. 32 bits per sample means 20-bit data, and any compression other
			// than LZW is taken as none.
			header.Orientation = eScanOrientation.eUnknown;
			if (GetInt(TiffDict.TIFFTAG_BITSPERSAMPLE) == 32)
			{
				header.ScanTIFFType = TiffDynamicRangeType.Tiff20bits;
			}
			else
			{
				header.ScanTIFFType = TiffDynamicRangeType.Tiff16bits;
			}

			header.ImageWidth = this.GetInt(TiffDict.TIFFTAG_IMAGEWIDTH);
			header.ImageLength = this.GetInt(TiffDict.TIFFTAG_IMAGELENGTH);

			int compress = (int)this.GetInt(TiffDict.TIFFTAG_COMPRESSION);
			if (compress == TiffDict.COMPRESSION_LZW)
			{
				header.CompressTiff = true;
			}
			else if (compress == TiffDict.COMPRESSION_NONE)
			{
				header.CompressTiff = false;
			}
			else
			{
				header.CompressTiff = false;
			}
			header.Make = this.GetTagMake();
			header.Model = this.GetTagModel();
			
			TiffRational myres = this.GetRational(TiffDict.TIFFTAG_XRESOLUTION);

			if ((myres.Numerator.Value == 0) || (myres.Denominator.Value == 0))
			{
				header.ResolutionX = 0.0;
			}
			else
			{
				uint resunit = this.GetInt(TiffDict.TIFFTAG_RESOLUTIONUNIT);

				if (resunit == TiffDict.RESUNIT_INCH)			//	inch
				{
					// The rational is pixels per unit, so 25400 or 10000 divided by it gives
					// micrometres per pixel. 100000/50 in centimetres gives 10000 * 50 / 100000 =
					// 5. Inch results are truncated to whole numbers by the uint cast.
					header.ResolutionX = (uint)(25400.0 * myres.Denominator.Value / myres.Numerator.Value);
				}
				else if (resunit == TiffDict.RESUNIT_CENTIMETER)	//	cm
				{
					header.ResolutionX = 10000.0 * myres.Denominator.Value / myres.Numerator.Value;
				}
				else
				{
					header.ResolutionX = (double)myres.Numerator.Value / (double)myres.Denominator.Value;
				}
			}

			myres = this.GetRational(TiffDict.TIFFTAG_YRESOLUTION);
			if ((myres.Numerator.Value == 0) || (myres.Denominator.Value == 0))
			{
				header.ResolutionY = 0.0;
			}
			else
			{
				uint resunit = this.GetInt(TiffDict.TIFFTAG_RESOLUTIONUNIT);

				if (resunit == TiffDict.RESUNIT_INCH)			//	inch
				{
					header.ResolutionY = (uint)(25400.0 * myres.Denominator.Value / myres.Numerator.Value);
				}
				else if (resunit == TiffDict.RESUNIT_CENTIMETER)	//	cm
				{
					header.ResolutionY = 10000.0 * myres.Denominator.Value / myres.Numerator.Value;
				}
				else
				{
					header.ResolutionY = (double)myres.Numerator.Value / (double)myres.Denominator.Value;
				}

			}

			header.Software = this.GetTagSoftware();
			header.ScanCreationDate = this.GetTagDateTime();
			header.Operator = this.GetTagArtist();
			// The first host slot is used while no channel has been added, and the second
			// otherwise.
			if (header.Channels[0] == null)
			{
				header.HostComputerInfo[0] = this.GetTagHost();
			}
			else
			{
				header.HostComputerInfo[1] = this.GetTagHost();
			}
			// this will read customDescription if it exists in Tiff, otherwise nothing
			if (this.m_listOfElements.ContainsKey(TiffDict.TIFFTAG_AT_BSP_DESC))
			{
				header.Description = this.GetString(TiffDict.TIFFTAG_AT_BSP_DESC);
			}

			// Custom tags fill the header only for Agilent headers. Otherwise one channel is added
			// from the description, and a header already holding two or more channels throws.
			if (this.readCustomTags && header.IsAgilentTiff)
			{
				CustomTags.ConvertTo(header, Channel());
			}
			else //	load channel names
			{
				if (this.readCustomTags)
				{
					header.Barcode = CustomTags.Barcode.Value;			// custom tags hold the Barcode
				}

				if (header.NumChannels < 2)
				{
					ChannelProperties channelInfo = new ChannelProperties();
					channelInfo.channel = (uint)Channel();

					header.AddChannel(channelInfo);
				}
				else
				{
					throw new System.Exception("Too many image channels");
				}
			}
		}

		/// <summary>
		/// Update all of the offsets to be correct prior to writing
		///	This needs to be done to prepare for the list of tags to
		///	be written, so all tags now have complete elements, rather than
		///	dangling offsets.
		/// </summary>
		/// <param name="fileoffset">The offset in the file for the tiff tags</param>
		/// <returns>The location in the file for the image data</returns>
		public uint UpdateOffsets(uint fileoffset)
		{
			// Out-of-line data is laid out right after the directory, in m_listOfElements order,
			// and the image follows. Strip offsets are shifted only on the first call, because
			// SetImageOffsets adds to them. At fileoffset 8, a 300-byte directory and 120 bytes of
			// data give an image start of 428, turning {0, 2000} into {428, 2428}. Later calls,
			// such as the rewrite before output, keep the offsets already stored.
			uint offsetLocal = 0;
			uint posOffset = this.SizeOfDirectory();

			foreach (KeyValuePair<ushort, TiffElement> item in this.m_listOfElements)
			{
				item.Value.SetOffset(posOffset + fileoffset + offsetLocal);
				offsetLocal += item.Value.DataSize();	// sizeof
			}

			if (!this.bOffsetsUpdated)
			{
				this.SetImageOffsets(posOffset + fileoffset + offsetLocal);
			}
			this.bOffsetsUpdated = true;

			return posOffset + fileoffset + offsetLocal;
		}

		/// <summary>
		///		the size of all the tags and such
		///		to hold the tiff tags.
		/// </summary>
		public uint SizeOfDirectory()
		{
			// Two bytes of count, every entry, then the 4-byte next-directory offset.
			uint localSize = 0;
			// for exact size of directory, data goes after

			// number of tags
			localSize += 2;

			// only the elements which are there (the rest are 0)
			foreach (KeyValuePair<ushort, IFD_ENTRY> entry in m_listOfTags)
			{
				localSize += m_listOfTags[entry.Key].SizeOf();
			}

			// pointer to the next DIR
			localSize += 4;

			return localSize;
		}

		/// <summary>
		///		the size of the image and tags
		/// </summary>
		public uint SizeOfData()
		{
			uint localSizeofData = 0;
			foreach (KeyValuePair<ushort, TiffElement> valuePair in m_listOfElements)
			{
				localSizeofData += valuePair.Value.DataSize();
			}
			return localSizeofData;
		}

		/// <summary>
		/// With LZW the strip byte counts are summed, one strip per row of IMAGELENGTH. Otherwise
		/// the size is width times length times bytes per sample: 1000 by 2000 at 16 bits gives
		/// 4,000,000. The product wraps past uint.MaxValue in an unchecked context.
		/// </summary>
		public uint ImageSize()
		{
			//only need to look at the ByteCounts list since one element has the size of the image to paste in
			if(GetInt(TiffDict.TIFFTAG_COMPRESSION) == TiffDict.COMPRESSION_LZW)
			{
				uint size = 0;

				for (int i = 0; i < this.GetInt(TiffDict.TIFFTAG_IMAGELENGTH); i++)
				{
					size+= this.ImageStripByteCounts.Value[i];
				}
				return size;
			}
			return this.GetInt(TiffDict.TIFFTAG_IMAGEWIDTH) *
												   this.GetInt(TiffDict.TIFFTAG_IMAGELENGTH) * ((this.GetInt(TiffDict.TIFFTAG_BITSPERSAMPLE))/8);
		}

		/// <summary>
		/// For 20-bit data the width is already the packed width, so this is the packed line
		/// length.
		/// </summary>
		public uint LineSize()
		{
			//only need to look at the width and bits per sample since 
			//	the dynamic range (32 bits) doesn't determine the proper
			//	size of the actual data length, since we pack the data.
			return this.GetInt(TiffDict.TIFFTAG_IMAGEWIDTH) * ((this.GetInt(TiffDict.TIFFTAG_BITSPERSAMPLE)) / 8);
		}

		/// <summary>
		///		find out which channel index the tiff tags refer to.
		/// </summary>
		public int Channel()
		{
			// Names are tried in order. Each is checked for an exact match and then, only when no
			// custom tags were read, for a substring match, so "Red scan" gives 0 in that case.
			// Returns -1 when nothing matches.
			int iRtn = 0;
			string description = this.GetString(TiffDict.TIFFTAG_IMAGEDESCRIPTION);

			for (iRtn = 0; iRtn < ChannelNames.Length; iRtn++)
			{
				if (description == ChannelNames[iRtn])
				{
					return iRtn;
				}
				if (readCustomTags == false && description.Contains(ChannelNames[iRtn]))
				{
					return iRtn;
				}	
			}
			return -1;
		}

		/// <summary>
		///		find out the resolution of the lineplot
		/// </summary>
		public double Resolution()
		{
			// Numerator and denominator are divided as integers before the unit conversion.
			// 100000/30 gives 3333 pixels per cm, and 10000/3333 is about 3.0003. A zero
			// denominator or a quotient below 1 gives 0.
			uint localres = this.GetRational(TiffDict.TIFFTAG_XRESOLUTION).Numerator.Value;
			uint localden = this.GetRational(TiffDict.TIFFTAG_XRESOLUTION).Denominator.Value;
			uint resunit = this.GetInt(TiffDict.TIFFTAG_RESOLUTIONUNIT);
			uint myres = 0;

			if (localden == 0)
			{
				return 0.0;
			}
			else
			{	
				myres = localres / localden;				
				if (myres == 0)
				{
					return 0.0;
				}
				if (resunit == TiffDict.RESUNIT_INCH)			//	inches
				{
					return 25400.0 / myres;
				}
				else if (resunit == TiffDict.RESUNIT_CENTIMETER)	//	cm
				{
					return 10000.0 / myres;
				}
				else												//	unknown (ie. none!)
				{
					return (double)myres;
				}
			}
		}

		/// <summary>
		///		write a IFD out
		/// </summary>
		/// <param name="array"></param>
		/// <param name="fileoffset"></param>
		/// <param name="setIFD">This is if we want the IFD offset right after this tiff to be used</param>
		/// <returns>How far in this array data was written (to add to the array pointer later)</returns>
		public uint ToArray(byte[] array, uint fileoffset, bool setIFD)
		{
			// Offsets are assigned before any entry is written, so each entry points at its final
			// data. NextIFD becomes the end of this image, placing the next directory right after
			// it; setIFD false writes 0 to end the chain. Element data follows in the same order
			// UpdateOffsets used.
			uint arrayOffset = 0;

			this.NextIFD = UpdateOffsets(fileoffset);

			BitConverter.GetBytes((ushort)this.m_listOfTags.Count).CopyTo(array, arrayOffset);
			arrayOffset += 2;

			foreach (KeyValuePair<ushort, IFD_ENTRY> element in this.m_listOfTags)
			{
				element.Value.InitializeValues();

				arrayOffset = element.Value.ToArray(array, arrayOffset);
			}

			this.NextIFD+= this.ImageSize(); 
			if (setIFD == false)
			{
				this.NextIFD  = 0;
			}

			BitConverter.GetBytes(this.NextIFD).CopyTo(array, arrayOffset);
			arrayOffset += 4;

			foreach (KeyValuePair<ushort, TiffElement> element in this.m_listOfElements)
			{
				arrayOffset = element.Value.ToArray(array, arrayOffset);
			}
			return arrayOffset;
		}

		/// <summary>
		///		get the tag of make
		/// </summary>
		public string GetTagMake()
		{
			string localMake = string.Empty;
			if (this.m_listOfElements.ContainsKey(TiffDict.TIFFTAG_MAKE))
			{
				localMake = this.GetString(TiffDict.TIFFTAG_MAKE);
			}
			return localMake;
		}

		public string GetTagModel()
		{
			string localModel = string.Empty;
			if (this.m_listOfElements.ContainsKey(TiffDict.TIFFTAG_MODEL))
			{
				localModel = this.GetString(TiffDict.TIFFTAG_MODEL);
			}
			return localModel;
		}

		public string GetTagSoftware()
		{
			string localSoftware = string.Empty;
			if (this.m_listOfElements.ContainsKey(TiffDict.TIFFTAG_SOFTWARE))
			{
				localSoftware = this.GetString(TiffDict.TIFFTAG_SOFTWARE);
			}
			return localSoftware;
		}

		public string GetTagDateTime()
		{
			string localDateTime = string.Empty;
			if (this.m_listOfElements.ContainsKey(TiffDict.TIFFTAG_DATETIME))
			{
				localDateTime = this.GetString(TiffDict.TIFFTAG_DATETIME);
			}
			return localDateTime;
		}

		public string GetTagArtist()
		{
			string localArtist = string.Empty;
			if (this.m_listOfElements.ContainsKey(TiffDict.TIFFTAG_ARTIST))
			{
				localArtist = this.GetString(TiffDict.TIFFTAG_ARTIST);
			}
			return localArtist;
		}

		public string GetTagHost()
		{
			string localHost = string.Empty;
			if (this.m_listOfElements.ContainsKey(TiffDict.TIFFTAG_HOSTCOMPUTER))
			{
				localHost = this.GetString(TiffDict.TIFFTAG_HOSTCOMPUTER);
			}
			return localHost;
		}
		#endregion

		#region Public Properties

		/// <summary>
		///		get the number of tags read in.
		/// </summary>
		/// <returns>The number of tags inside the tiff image</returns>
		public uint NumberOfTags { get; protected set; }

		public string[] ChannelNames { get; set; }

		public AgilentTags CustomTags { get; protected set; }

		public uint NextIFD { get;
										protected set;
		}

		public IntElementList ImageStripOffsets { get;
													   protected set;
		}

		public IntElementList ImageStripByteCounts { get;
														protected set;
		}

		public IntElement RowsPerStrip { get;
												protected set;
		}

		public CompressCodec Compressor { get;
											protected set;
		}
		#endregion	//	Public Properties

		#region Private Methods

		/// <summary>
		/// Writes value's four bytes, then zeroes the slot from len on, so only the low len bytes
		/// survive. Callers here pass 4.
		/// </summary>
		protected uint CopyData(uint value, byte[] array, uint pos, int len)
		{
			BitConverter.GetBytes(value).CopyTo(array, pos);
			pos += (uint)len;

			for (int i = len; i < 4; i++)
			{
				array[pos] = 0;
				pos += 1;
			}
			return pos;
		}

		/// <summary>
		///	This indexes into the Listofvalues.Find the hex tags and
		///  return the value of that tag.
		/// </summary>
		/// <param name="tag">The TIFF tag (hex number) to look up in the tag list</param>
		/// <returns>This returns the element matching the tag</returns>
		private TiffElement IndexOf(ushort tag)
		{
			// An absent tag throws KeyNotFoundException. The typed accessors below throw
			// InvalidCastException when the element has another type.
			return this.m_listOfElements[tag];
		}

		private void SetInt(ushort idx, uint val)
		{
			((IntElement)IndexOf(idx)).Value = val;
		}

		public uint GetInt(ushort idx)
		{
			return ((IntElement)IndexOf(idx)).Value;
		}

		private void SetString(ushort idx, string str)
		{
			((TiffStringElement)IndexOf(idx)).Value = str;
		}

		private string GetString(ushort idx)
		{
			return ((TiffStringElement)IndexOf(idx)).Value;
		}

		private void SetRational(ushort idx, uint num, uint denom)
		{
			TiffRational temp = (TiffRational)IndexOf(idx);
			temp.Numerator.Value = num;
			temp.Denominator.Value = denom;
		}

		private void SetTagResolutionX(double resX)
		{
			// Stored as 100000/(res * 10), which is pixels per centimetre when res is in
			// micrometres: 5 gives 100000/50. The denominator is truncated, so 2.55 is stored as
			// 25 and reads back as 2.5.
			SetRational(TiffDict.TIFFTAG_XRESOLUTION, 100000, (uint)(resX * 10));
		}

		private void SetTagResolutionY(double resY)
		{
			SetRational(TiffDict.TIFFTAG_YRESOLUTION, 100000, (uint)(resY *10 ));
		}

		private TiffRational GetRational(ushort idx)
		{
			return (TiffRational)IndexOf(idx);
		}

		/// <summary>
		/// RowsPerStrip 1 gives one strip per row, which SetByteCountsReserveOffsets and the LZW
		/// size sum rely on. The MD tags are set only when generateSpecialTags added them.
		/// </summary>
		private void InitializeConstants()
		{
			SetInt(TiffDict.TIFFTAG_SUBFILETYPE, TiffDict.FILETYPE_PAGE);
			SetInt(TiffDict.TIFFTAG_PHOTOMETRIC, TiffDict.PHOTOMETRIC_MINISBLACK);
			SetInt(TiffDict.TIFFTAG_SAMPLESPERPIXEL, 1);
			SetInt(TiffDict.TIFFTAG_ROWSPERSTRIP, 1);
			SetInt(TiffDict.TIFFTAG_MINSAMPLEVALUE, 0);
			SetInt(TiffDict.TIFFTAG_MAXSAMPLEVALUE, UInt16.MaxValue);
			SetInt(TiffDict.TIFFTAG_PLANARCONFIG, TiffDict.PLANARCONFIG_CONTIG);
			SetInt(TiffDict.TIFFTAG_RESOLUTIONUNIT, TiffDict.RESUNIT_CENTIMETER);
			if (this.m_listOfElements.ContainsKey(TiffDict.TIFFTAG_MDFILETAG))
			{
				SetInt(TiffDict.TIFFTAG_MDFILETAG, 128);
				SetRational(TiffDict.TIFFTAG_MDSCALEPIXEL, 1, 1);
			}
		}

		/// <summary>
		/// With rowsPerStrip 1, height times it is one strip per row. Offsets stay relative to the
		/// image start until SetImageOffsets adds that start: width 1000 at 16 bits gives 2000
		/// bytes per row and offsets 0, 2000, 4000. Fresh arrays replace any earlier ones, so
		/// holders of the old arrays must read them again.
		/// </summary>
		private void SetByteCountsReserveOffsets(uint width, uint height, uint compress, uint rowsPerStrip, uint pixsize)
		{
			uint numImageStrips = height * rowsPerStrip;
			uint bytesPerRow = (pixsize / 8) * width;
			
			//	fill in ByteCounts element
			IntElementList tb = (IntElementList)this.m_listOfElements[TiffDict.TIFFTAG_STRIPBYTECOUNTS];
			tb.Value = new uint[numImageStrips];

			for (uint i = 0; i < numImageStrips; i++)
			{
				tb.Value[i] = bytesPerRow;
			}

			//	fill in the predicted image offset.  This can be overriden
			//	later so we don't need to have this information finalized
			//	now.
			IntElementList to = (IntElementList)this.m_listOfElements[TiffDict.TIFFTAG_STRIPOFFSETS];
			to.Value = new uint[numImageStrips];

			for (uint i = 0; i < numImageStrips; i++)
			{
				to.Value[i] = i * bytesPerRow;	//	initial will be bytesPerRow
			}
		}

		/// <summary>
		///		Once the location of the image is known, at least the first
		///		element of the location, this function can take the
		///		first image offset and set the respective offsets of
		///		these strips.
		/// </summary>
		/// <param name="imageoffset">Relative location to the tag starts of where the lineplot TIFF images start</param>
		private void SetImageOffsets( uint imageoffset)
		{
			// Adds to the existing values, so it must run only once per layout; bOffsetsUpdated
			// guards that.
			IntElementList to = (IntElementList)this.m_listOfElements[TiffDict.TIFFTAG_STRIPOFFSETS];
			
			for (int i = 0; i < to.Value.Length; i++)
			{
				to.Value[i] += imageoffset;
			}
		}

		#endregion	//	Private Methods

#region data

		private bool readCustomTags;				// BLCA files cannot include Agilent tags
		private static string[] m_channels = {"Red", "Green"};

        /// <summary>
        /// The list of TIFF tags
        /// </summary>
        private Dictionary<ushort, IFD_ENTRY> m_listOfTags;

        /// <summary>
        /// The list of TIFF tag values
        /// </summary>
        private Dictionary<ushort, TiffElement> m_listOfElements;

		/// <summary>
		///		keeps track if you update offsets once for multiple tiffs (maybe with different channel numbers)
		///		so that the next image offsets don't get changed twice
		/// </summary>
		bool bOffsetsUpdated = false;

		public bool HasAgilentTag
		{
			get
			{
				return this.readCustomTags;
			}
		}
#endregion //data
	}
	/// <summary>
	///		Top IFD_ENTRY in Tiff file
	/// </summary>
	class TIFF_HEADER : TiffMultiElement
	{
		/// <summary>
		///		intel or motorola orientation.
		/// </summary>
		public ushort ByteOrder {get;set;}

		/// <summary>
		///		version of the tiff file (should only be 42 or 0x2A);
		/// </summary>
		public ushort Version {get;set;}
		
		/// <summary>
		///		the offset of the first IFD (list of tags)
		/// </summary>
		public uint FirstIFD {get;set;}

		/// <summary>
		/// SizeOf sums the three scalar properties, 2 + 2 + 4 = 8, so the first directory starts
		/// right after the header.
		/// </summary>
		public TIFF_HEADER()
		{
			this.FirstIFD = this.SizeOf();
		}
	}
}
