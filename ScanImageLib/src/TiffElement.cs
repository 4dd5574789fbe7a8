/*
 * Serializes TIFF tag values to and from byte arrays by reflecting over the public properties of
 * element classes. TiffElement defines the contract: SizeOf per item, Count of items, DataSize in
 * bytes, ToArray writing at an offset and returning the next offset, and ToClass reading the same
 * way. TiffElementList handles one array property of UInt32, UInt16 or double values.
 * TiffMultiElement walks every public property in turn, recursing into nested elements, with
 * TifAttr fixing array lengths. All values pass through BitConverter, so the bytes follow the
 * machine's byte order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;

namespace Agilent.MicroArray.ScanImageLib
{
    /// <summary>
    /// Gives an array or FixedStringElement property of a TiffMultiElement a fixed element count in
    /// Num. The constructor preallocates that many items, and ToClass reads that many instead of
    /// the caller's count. A Num of 0 is treated as no fixed length.
    /// </summary>
    class TifAttr : System.Attribute
    {
        public TifAttr()
            : base()
        {
        }

        public uint Num;
    }

    /// <summary>
    /// Base for every tag value. The base ToArray and ToClass move no bytes and return the offset
    /// they were given, so an element that overrides neither occupies nothing in the buffer.
    /// </summary>
    abstract class TiffElement
    {
        protected UInt32 m_FileOffset;
        public TIFFDataType TiffType;

        public virtual UInt32 GetOffset()
        {
            return m_FileOffset;
        }

        public void SetOffset(UInt32 value)
        {
            this.m_FileOffset = value;
        }

        public TiffElement()
        {
            TiffType = TIFFDataType.TIFF_NOTYPE;
        }

        public abstract UInt32 SizeOf();

        /// <summary>
        /// Bytes taken by the value: for example, three UInt32 items give 4 × 3 = 12.
        /// TiffMultiElement replaces this with its own per-property sum.
        /// </summary>
        public virtual UInt32 DataSize()
        {
            return SizeOf() * Count();
        }

        public virtual UInt32 Count()
        {
            return 1;
        }
        public virtual UInt32 ToArray(Byte[] array, UInt32 arrayOffset)
        {
            return arrayOffset;
        }

        public virtual UInt32 ToClass(Byte[] array, UInt32 arrayOffset, UInt32 count)
        {
            return arrayOffset;
        }
    }

    /// <summary>
    /// Binds to the first public property of the runtime type. GetType in this base constructor
    /// already returns the subclass, so IntElementList and ShortElementList find their Value
    /// property. A subclass with no public property fails here with an index error.
    /// </summary>
    class TiffElementList : TiffElement
    {
        protected System.Reflection.PropertyInfo m_Prop;
        protected System.Type m_Type;

        public TiffElementList()
        {
            System.Reflection.PropertyInfo[] piList = this.GetType().GetProperties();

            this.m_Prop = piList[0];
            this.m_Type = m_Prop.PropertyType;
        }
        /// <summary>
        /// Value must be set before Count, SizeOf-based sizing or ToArray run. An array type other
        /// than the three listed gives a count and item size of 0 and writes nothing.
        /// </summary>
        public override uint Count()
        {
            UInt32 numElements = 0;
            if (m_Type == typeof(UInt32[]))
            {
                numElements = (UInt32)((UInt32[])m_Prop.GetValue(this, null)).Length;
            }
            else if (this.m_Type == typeof(UInt16[]))
            {
                numElements = (UInt32)((UInt16[])m_Prop.GetValue(this, null)).Length;
            }
            else if (this.m_Type == typeof(double[]))
            {
                numElements = (UInt32)((double[])m_Prop.GetValue(this, null)).Length;
            }

            return numElements;
        }
        public override uint SizeOf()
        {
            UInt32 size = 0;
            if (m_Type == typeof(UInt32[]))
            {
                size = 4;
            }
            else if (this.m_Type == typeof(UInt16[]))
            {
                size = 2;
            }
            else if (this.m_Type == typeof(double[]))
            {
                size = 8;
            }
            return size;
        }
        /// <summary>
        /// Writes each item with BitConverter and advances the offset. For example, two UInt32
        /// values at offset 10 fill bytes 10 to 17 and return 18. The target buffer must already be
        /// large enough, because nothing is checked on this path.
        /// </summary>
        public override uint ToArray(byte[] array, uint arrayOffset)
        {
            UInt32 numElements = Count();

            if (m_Type == typeof(UInt32[]))
            {
                UInt32[] value = (UInt32[])m_Prop.GetValue(this, null);
                for (int i = 0; i < numElements; i++)
                {
                    BitConverter.GetBytes(value[i]).CopyTo(array, (int)arrayOffset);
                    arrayOffset += 4;
                }
            }
            else if (this.m_Type == typeof(UInt16[]))
            {
                UInt16[] value = (UInt16[])m_Prop.GetValue(this, null);
                for (int i = 0; i < numElements; i++)
                {
                    BitConverter.GetBytes(value[i]).CopyTo(array, (int)arrayOffset);
                    arrayOffset += 2;
                }
            }
            else if (this.m_Type == typeof(double[]))
            {
                double[] value = (double[])m_Prop.GetValue(this , null);
                for (int i = 0; i < numElements; i++)
                {
                    BitConverter.GetBytes(value[i]).CopyTo(array, (int)arrayOffset);
                    arrayOffset += 8;
                }
            }

            return arrayOffset;
        }

        /// <summary>
        /// Bounds are checked before any byte is read, so a short buffer throws
        /// ArgumentOutOfRangeException and leaves Value unchanged. On success, Value is replaced by
        /// a new array of count items. For example, three UInt16 values at offset 100 read bytes
        /// 100 to 105 and return 106.
        /// </summary>
        public override uint ToClass(byte[] array, uint arrayOffset, uint count)
        {
            CheckRange(array, arrayOffset, count, SizeOf());
            if (m_Type == typeof(UInt32[]))
            {
                UInt32[] value = new UInt32[count];
                for (int i = 0; i < count; i++)
                {
                    value[i] = (UInt32)BitConverter.ToInt32(array, (int)arrayOffset);
                    arrayOffset += 4;
                }
                m_Prop.SetValue(this, value, null);
            }
            else if (this.m_Type == typeof(UInt16[]))
            {
                UInt16[] value = new UInt16[count];
                for (int i = 0; i < count; i++)
                {
                    value[i] = (UInt16)BitConverter.ToInt16(array, (int)arrayOffset);
                    arrayOffset += 2;
                }
                m_Prop.SetValue(this, value, null);
            }
            else if (this.m_Type == typeof(double[]))
            {
                double[] value = new double[count];
                for (int i = 0; i < count; i++)
                {
                    value[i] = BitConverter.ToDouble(array, (int)arrayOffset);
                    arrayOffset += 8;
                }
                m_Prop.SetValue(this, value, null);
            }

            return arrayOffset;
        }

        /// <summary>
        /// Works in ulong so the sum cannot wrap at 32 bits. Offset 4,294,967,000 plus 100
        /// four-byte items is 4,294,967,400; as a uint sum that would wrap to 104 and pass.
        /// </summary>
        private static void CheckRange(byte[] array, uint arrayOffset, uint count, uint elementSize)
        {
            if ((ulong)arrayOffset + (ulong)count * elementSize > (ulong)array.Length)
            {
                throw new ArgumentOutOfRangeException("count");
            }
        }
       
    }
    class IntElementList : TiffElementList
    {
        public IntElementList()
            : base()
        {
            // TIFF LONG items are 4 bytes, matching the UInt32 items of Value.
            TiffType = TIFFDataType.TIFF_LONG;
        }

        public UInt32[] Value { get; set; }
    }

    class ShortElementList : TiffElementList
    {
        public ShortElementList()
            : base()
        {
            // TIFF SHORT items are 2 bytes, matching the UInt16 items of Value.
            TiffType = TIFFDataType.TIFF_SHORT;
        }

        public UInt16[] Value { get; set; }
    }

    /// <summary>
    /// Used to define elements with no known count and/or multiple virtual types
    /// </summary>
    class TiffMultiElement : TiffElement
    {
        /// <summary>
        /// Cached once per instance. DataSize, SizeOf, ToArray and ToClass all iterate this same
        /// list, so its order is the element's byte layout.
        /// </summary>
        protected System.Reflection.PropertyInfo[] m_PropList;

        /// <summary>
        /// Preallocates only properties that carry a TifAttr with a nonzero Num: arrays get that
        /// many zero items, and FixedStringElement properties get that length. Everything else
        /// keeps its default, so a subclass must create unsized arrays and nested elements itself
        /// before DataSize, SizeOf or ToArray touch them.
        /// </summary>
        public TiffMultiElement()
        {
            m_PropList = this.GetType().GetProperties();

            for (int i = 0; i < m_PropList.Length; i++)
            {
                System.Reflection.PropertyInfo prop = m_PropList[i];
                UInt32 numElements = GetNumElements(prop);
                if (numElements > 0)
                {
                    if (prop.PropertyType == typeof(UInt32[]))
                    {
                        prop.SetValue(this, new UInt32[numElements], null);
                        for (int j = 0; j < numElements; j++)
                        {
                            ((UInt32[])prop.GetValue(this, null))[j] = 0;
                        }
                    }
                    else if (prop.PropertyType == typeof(double[]))
                    {
                        prop.SetValue(this, new double[numElements], null);
                         for (int j = 0; j < numElements; j++)
                        {
                            ((double[])prop.GetValue(this, null))[j] = 0.0;
                        }
                    }
                    else if (prop.PropertyType == typeof(UInt16[]))
                    {
                        prop.SetValue(this, new UInt16[numElements], null);
                        for (int j = 0; j < numElements; j++)
                        {
                            ((UInt16[])prop.GetValue(this, null))[j] = 0;
                        }
                    }
                    else if (prop.PropertyType == typeof(byte[]))
                    {
                        prop.SetValue(this, new byte[numElements], null);
                        for (int j = 0; j < numElements; j++)
                        {
                            ((byte[])prop.GetValue(this, null))[j] = 0;
                        }
                    }

                    else if (prop.PropertyType == typeof(FixedStringElement) && prop.PropertyType != typeof(OverflowStringElement))
                    {
                        prop.SetValue(this, new FixedStringElement(numElements), null);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the Num of the first TifAttr on the property, or 0 when it has none.
        /// </summary>
        public UInt32 GetNumElements(PropertyInfo prop)
        {
            UInt32 num = 0;

            TifAttr[] attrs = (TifAttr[])prop.GetCustomAttributes(typeof(TifAttr), false);
            if (attrs.Length > 0)
            {
                num = attrs[0].Num;
            }
            return num;
        }

        /// <summary>
        /// Sums bytes per property: 4 for UInt32, 2 for UInt16, 8 for double, array length times
        /// item size, one per byte, and a nested element's own DataSize. Null arrays add 0, and
        /// property types not listed add nothing.
        /// </summary>
        public override UInt32 DataSize()
        {
            uint dataSize = 0;
            for (int i = 0; i < m_PropList.Length; i++)
            {
                System.Reflection.PropertyInfo prop = m_PropList[i];
                Type type = prop.PropertyType;

                if (type == typeof(UInt32))
                {
                    dataSize += 4;
                }
                else if (type == typeof(UInt32[]))
                {
                    if (prop.GetValue(this, null) != null)
                    {
                        dataSize += (UInt32)(((UInt32[])prop.GetValue(this, null)).Length * 4);
                    }
                }
                else if (type == typeof(UInt16))
                {
                    dataSize += 2;
                }
                else if (type == typeof(UInt16[]))
                {
                    if (prop.GetValue(this, null) != null)
                    {
                        dataSize += (UInt32)(((UInt16[])prop.GetValue(this, null)).Length * 2);
                    }
                }
                else if (type == typeof(double))
                {
                    dataSize += 8;
                }
                else if (type == typeof(double[]))
                {
                    if (prop.GetValue(this, null) != null)
                    {
                        dataSize += (UInt32)(((double[])prop.GetValue(this, null)).Length * 8);
                    }
                }
                else if (type == typeof(byte[]))
                {
                    if (prop.GetValue(this, null) != null)
                    {
                        dataSize += (UInt32)((byte[])prop.GetValue(this, null)).Length;
                    }
                }
                else if (type == typeof(TiffElement) || type.BaseType == typeof(TiffElement) ||
                    type.BaseType.BaseType == typeof(TiffElement) || type.BaseType.BaseType.BaseType == typeof(TiffElement))
                {
                    // A nested element is recognised only when its property type is TiffElement
                    // itself or derives from it within three levels. Deeper types are skipped here
                    // and in the other walks.
                    dataSize += ((TiffElement)prop.GetValue(this, null)).DataSize();
                }
            }
            return dataSize;
        }

        /// <summary>
        /// Count equals the byte total, so the base SizeOf × Count formula is not used. For
        /// SizeElement, whose only properties are two UInt32 values, SizeOf, DataSize and Count are
        /// all 8.
        /// </summary>
        public override UInt32 Count()
        {
            return DataSize();
        }

        /// <summary>
        /// Adds one item size per property, whatever an array's length. For example, a UInt16 and a
        /// five-item double[] give 2 + 8 = 10 here, while DataSize gives 2 + 40 = 42.
        /// </summary>
        public override uint SizeOf()
        {
            UInt32 sizeOf = 0;
            for (int i = 0; i < m_PropList.Length; i++)
            {
                System.Reflection.PropertyInfo prop = m_PropList[i];
                Type type = prop.PropertyType;

                if (type == typeof(byte[]))
                {
                    sizeOf += 1;
                }
                else if (type == typeof(UInt32) || type == typeof(UInt32[]))
                {
                    sizeOf += 4;
                }
                else if (type == typeof(UInt16) || type == typeof(UInt16[]))
                {
                    sizeOf += 2;
                }
                else if (type == typeof(double) || type == typeof(double[]))
                {
                    sizeOf += 8;
                }
                else if (type == typeof(TiffElement) || type.BaseType == typeof(TiffElement) ||
                    type.BaseType.BaseType == typeof(TiffElement) || type.BaseType.BaseType.BaseType == typeof(TiffElement))
                {
                    sizeOf += ((TiffElement)prop.GetValue(this, null)).SizeOf();
                }
            }
            return sizeOf;
        }

        /// <summary>
        /// Writes properties in list order and returns the offset just past the last byte. Array
        /// properties must be non-null, and the buffer must hold DataSize bytes from arrayOffset.
        /// </summary>
        public override UInt32 ToArray(Byte[] array, UInt32 arrayOffset)
        {            
            for (int i = 0; i < m_PropList.Length; i++)
            {
                System.Reflection.PropertyInfo prop = m_PropList[i];
                Type type = prop.PropertyType;

                if (type == typeof(UInt32))
                {
                    UInt32 value = (UInt32)prop.GetValue(this, null);
                    BitConverter.GetBytes(value).CopyTo(array, (int)arrayOffset);
                    arrayOffset += 4;
                }
                else if (type == typeof(UInt16))
                {
                    UInt16 value = (UInt16)prop.GetValue(this, null);
                    BitConverter.GetBytes(value).CopyTo(array, (int)arrayOffset);
                    arrayOffset += 2;
                }
                else if (type == typeof(double))
                {
                    double value = (double)prop.GetValue(this, null);
                    BitConverter.GetBytes(value).CopyTo(array, (int)arrayOffset);
                    arrayOffset += 8;
                }
                else if (type == typeof(byte[]))
                {
                    byte[] value = (byte[])prop.GetValue(this, null);
                    foreach (byte val in value)
                    {
                        array[arrayOffset] = val;
                        arrayOffset += 1;
                    }
                }
                else if (type == typeof(UInt32[]))
                {
                    UInt32[] value = (UInt32[])prop.GetValue(this, null);
                    foreach (UInt32 val in value)
                    {
                        BitConverter.GetBytes(val).CopyTo(array, (int)arrayOffset);
                        arrayOffset += 4;
                    }
                }
                else if (type == typeof(UInt16[]))
                {
                    UInt16[] value = (UInt16[])prop.GetValue(this, null);
                    foreach (UInt16 val in value)
                    {
                        BitConverter.GetBytes(val).CopyTo(array, (int)arrayOffset);
                        arrayOffset += 2;
                    }
                }
                else if (type == typeof(double[]))
                {
                    Double[] value = (Double[])prop.GetValue(this, null);
                    foreach (double val in value)
                    {
                        BitConverter.GetBytes(val).CopyTo(array, (int)arrayOffset);
                        arrayOffset += 8;
                    }
                }
                else if (type == typeof(TiffElement) || type.BaseType == typeof(TiffElement) ||
                    type.BaseType.BaseType == typeof(TiffElement) || type.BaseType.BaseType.BaseType == typeof(TiffElement))
                {
                    arrayOffset = ((TiffElement)prop.GetValue(this, null)).ToArray(array, arrayOffset);
                }
            }
            return arrayOffset;
        }

        /// <summary>
        /// Reads properties back in the same order that ToArray writes them. A TifAttr Num fixes an
        /// array's length; without one, the caller's count is used for every such array and passed
        /// unchanged to nested elements. For example, an unsized byte[] with count 12 consumes 12
        /// bytes.
        /// </summary>
        public override uint ToClass(byte[] array, uint arrayOffset, uint count)
        {            
            for (int i = 0; i < m_PropList.Length; i++)
            {
                System.Reflection.PropertyInfo prop = m_PropList[i];
                Type type = prop.PropertyType;

                UInt32 numElements = 0;
                TifAttr[] attrs = (TifAttr[])prop.GetCustomAttributes(typeof(TifAttr), false);
                if (attrs.Length > 0)
                {
                    numElements = attrs[0].Num;
                }
                if (type == typeof(UInt32))
                {
                    UInt32 value =(UInt32)BitConverter.ToInt32(array, (int)arrayOffset);
                    prop.SetValue(this, value, null);
                    arrayOffset += 4;
                }
                else if (type == typeof(UInt16))
                {
                    UInt16 value = (UInt16)BitConverter.ToInt16(array, (int)arrayOffset);
                    prop.SetValue(this, value, null);
                    arrayOffset += 2;
                }
                else if (type == typeof(double))
                {
                    double value = BitConverter.ToDouble(array, (int)arrayOffset);
                    prop.SetValue(this, value, null);
                    arrayOffset += 8;
                }
                else if (type == typeof(byte[]))
                {
                    if (numElements == 0)
                    {
                        numElements = count;
                    }
                    // The bound is checked before the array is allocated, so an oversized count
                    // throws instead of allocating or reading past the end.
                    CheckRange(array, arrayOffset, numElements, 1);
                    byte[] value = new byte[numElements];
                    for (int j = 0; j < numElements; j++)
                    {
                        value[j] = array[arrayOffset];
                        arrayOffset += 1;
                    }
                    prop.SetValue(this, value, null);
                }
                else if (type == typeof(uint[]))
                {
                    if (numElements == 0)
                    {
                        numElements = count;
                    }
                    
                    CheckRange(array, arrayOffset, numElements, 4);
                    UInt32[] value = new UInt32[numElements];
                    for (int j = 0; j < numElements; j++)
                    {
                        value[j] = (UInt32)BitConverter.ToInt32(array, (int)arrayOffset);
                        arrayOffset += 4;
                    }
                    prop.SetValue(this, value, null);
                }
                else if (type == typeof(UInt16[]))
                {
                    if (numElements == 0)
                    {
                        numElements = count;
                    }
                    CheckRange(array, arrayOffset, numElements, 2);
                    UInt16[] value = new UInt16[numElements];
                    for (int j = 0; j < numElements; j++)
                    {
                        value[j] = (UInt16)BitConverter.ToInt16(array, (int)arrayOffset);
                        arrayOffset += 2;
                    }
                    prop.SetValue(this, value, null);
                }
                else if (type == typeof(double[]))
                {
                    if (numElements == 0)
                    {
                        numElements = count;
                    }

                    CheckRange(array, arrayOffset, numElements, 8);
                    double[] value = new double[numElements];
                    for (int j = 0; j < numElements; j++)
                    {
                        value[j] = BitConverter.ToDouble(array, (int)arrayOffset);
                        arrayOffset += 8;
                    }
                    prop.SetValue(this, value, null);
                }
                else if (type == typeof(TiffElement) || type.BaseType == typeof(TiffElement) ||
                    type.BaseType.BaseType == typeof(TiffElement) || type.BaseType.BaseType.BaseType == typeof(TiffElement))
                {
                    // The nested element reads in place and returns where it stopped, so the walk
                    // continues right after its bytes.
                    arrayOffset = ((TiffElement)prop.GetValue(this, null)).ToClass(array, arrayOffset, count);
                }
            }
            return arrayOffset;
        }

        /// <summary>
        /// The same ulong bound test as in TiffElementList, kept private to each class.
        /// </summary>
        private static void CheckRange(byte[] array, uint arrayOffset, uint count, uint elementSize)
        {
            if ((ulong)arrayOffset + (ulong)count * elementSize > (ulong)array.Length)
            {
                throw new ArgumentOutOfRangeException("count");
            }
        }
    }
}
