/*
 * Encodes one strip of bytes into LZW codes and decodes such codes back into a caller-sized
 * buffer, in the form the libtiff test compares byte for byte with a file. Encode extends the
 * current string while m_EncodeTable has a child for the next byte, and at each miss adds an entry
 * and writes the string's code. WriteCode keeps the code width and the Clear in step with the
 * entries the decoder will have made by then. Decode rebuilds the same table as it reads and
 * writes each string from its last byte back to its first.
 */
using System;

namespace Agilent.MicroArray.ScanImageLib
{
    /// <summary>
    /// TIFF 6.0 LZW compression of one strip: codes of 9 to 12 bits, most significant bit first,
    /// the code width growing one code early, and a Clear code once the table is full.
    /// </summary>
    public class LZWcompression : CompressCodec
    {
        /// <summary>
        /// 256 and 257 follow the 256 single-byte codes, so entries for longer strings start at
        /// 258.
        /// </summary>
        private const int CODE_CLEAR = 256;
        private const int CODE_EOI = 257;
        private const int CODE_FIRST = 258;
        private const int BITS_MIN = 9;
        private const int BITS_MAX = 12;
        /// <summary>
        /// 4096 codes fill a 12-bit table.
        /// </summary>
        private const int TABLE_SIZE = 1 << BITS_MAX;

        /// <summary>
        /// Indexed by code: each node keeps its last byte K, its first extending string in First
        /// and its siblings in NextLeft and NextRight.
        /// </summary>
        private CodeStringNode[] m_EncodeTable;
        /// <summary>
        /// Indexed by code: each entry keeps its last byte, its length, its first byte and its
        /// prefix's code in nextAsIndex, -1 for a single byte.
        /// </summary>
        private CodeString[] m_DecodeTable;
        private BitWriter m_Writer;
        /// <summary>
        /// Counts the entries the decoder will have made, which sets both the code width and when
        /// to Clear.
        /// </summary>
        private int m_NextCode;
        private int m_NumBits;

        public override int Encode(byte[] input, ref byte[] encoded)
        {
            // Entries 0 to 255 are the roots and are made once; a later code gets a new node each
            // time it is added, so a Clear only resets the roots' children.
            if (m_EncodeTable == null)
            {
                m_EncodeTable = new CodeStringNode[TABLE_SIZE];
                for (int i = 0; i < 256; i++)
                    m_EncodeTable[i] = new CodeStringNode((byte)i);
            }
            m_Writer = new BitWriter();
            m_Writer.WordArray = encoded;
            m_NumBits = BITS_MIN;
            m_Writer.Write(CODE_CLEAR, m_NumBits);
            ClearEncodeTable();

            if (input.Length > 0)
            {
                // omega is the code of the longest string seen so far that is in the table; a
                // single byte is its own code.
                uint omega = input[0];
                for (int i = 1; i < input.Length; i++)
                {
                    byte k = input[i];
                    uint child = FindChild(omega, k);
                    if (child != UInt32.MaxValue)
                    {
                        omega = child;
                        continue;
                    }
                    // The new entry is omega plus k: on input ABAB the codes written are A, B and
                    // 258, the last standing for the second AB.
                    AddEncodeEntry(omega, k);
                    WriteCode(omega);
                    omega = k;
                }
                // the decoder adds one more entry when it reads the last code
                WriteCode(omega);
            }
            // EOI uses the width in force after the last code, the same width the decoder reads it
            // at.
            m_Writer.Write(CODE_EOI, m_NumBits);
            // A partly filled last byte is padded with zero bits so the returned byte count covers
            // every code; an empty input gives just Clear and EOI, 18 bits padded to 3 bytes.
            if (m_Writer.CurrentBitIndex > 0)
                m_Writer.Write(0, 8 - m_Writer.CurrentBitIndex);
            return m_Writer.CurrentWordIndex;
        }

        public override void Decode(byte[] encoded, ref byte[] decoded)
        {
            if (m_DecodeTable == null)
            {
                m_DecodeTable = new CodeString[TABLE_SIZE];
                for (int i = 0; i < 256; i++)
                {
                    m_DecodeTable[i].nextAsIndex = -1;
                    m_DecodeTable[i].length = 1;
                    m_DecodeTable[i].value = (byte)i;
                    m_DecodeTable[i].firstchar = (byte)i;
                }
            }
            BitReader reader = new BitReader();
            reader.WordArray = encoded;
            int numBits = BITS_MIN;
            int nextCode = CODE_FIRST;
            int oldCode = -1;
            int pos = 0;

            // Decoding stops at EOI or once decoded is full, so codes past the strip in encoded
            // are not read; the output length comes from the caller's buffer.
            while (pos < decoded.Length)
            {
                int code = reader.Read(numBits, (1 << numBits) - 1);
                if (code == CODE_EOI)
                    break;
                // The code after a Clear is a single byte, so no entry is added for it.
                if (code == CODE_CLEAR)
                {
                    numBits = BITS_MIN;
                    nextCode = CODE_FIRST;
                    oldCode = -1;
                    continue;
                }
                // Once the table holds 4096 entries nothing more is added until a Clear.
                if (oldCode != -1 && nextCode < TABLE_SIZE)
                {
                    // a code not yet in the table is the previous string plus its own first character
                    int prefix = code < nextCode ? code : oldCode;
                    // The link to oldCode lets the string be written from its last byte back to
                    // its first; value is the byte appended, and firstchar is copied so it never
                    // needs a walk.
                    m_DecodeTable[nextCode].nextAsIndex = oldCode;
                    m_DecodeTable[nextCode].length = m_DecodeTable[oldCode].length + 1;
                    m_DecodeTable[nextCode].value = m_DecodeTable[prefix].firstchar;
                    m_DecodeTable[nextCode].firstchar = m_DecodeTable[oldCode].firstchar;
                    nextCode++;
                    // The decoder lags one entry behind the encoder, so it widens at 511 where the
                    // encoder widens at 512; both switch after the 254th code since the last
                    // Clear.
                    if (nextCode >= (1 << numBits) - 1 && numBits < BITS_MAX)
                        numBits++;
                }
                oldCode = code;

                // Bytes past the end of decoded are skipped but still counted in pos, which ends
                // the loop.
                int length = m_DecodeTable[code].length;
                // For AB at pos 0, j = 1 takes B, then the prefix link leads to A for j = 0.
                for (int j = pos + length - 1; j >= pos; j--)
                {
                    if (j < decoded.Length)
                        decoded[j] = m_DecodeTable[code].value;
                    code = m_DecodeTable[code].nextAsIndex;
                }
                pos += length;
            }
        }

        /// <summary>
        /// Entries from 258 up are overwritten as they are added again, so only the roots need
        /// resetting.
        /// </summary>
        private void ClearEncodeTable()
        {
            for (int i = 0; i < 256; i++)
                m_EncodeTable[i].First = UInt32.MaxValue;
            m_NextCode = CODE_FIRST;
        }

        // the strings that extend a string are kept as a binary tree ordered by their last character
        private uint FindChild(uint prefix, byte k)
        {
            // Returns UInt32.MaxValue when prefix has no child ending in k.
            uint node = m_EncodeTable[prefix].First;
            while (node != UInt32.MaxValue && m_EncodeTable[node].K != k)
                node = k < m_EncodeTable[node].K ? m_EncodeTable[node].NextLeft : m_EncodeTable[node].NextRight;
            return node;
        }

        /// <summary>
        /// Callers add an entry only after FindChild has missed, so k never equals a sibling's K
        /// here.
        /// </summary>
        private void AddEncodeEntry(uint prefix, byte k)
        {
            uint code = (uint)m_NextCode;
            m_EncodeTable[code] = new CodeStringNode(k, prefix);
            uint node = m_EncodeTable[prefix].First;
            if (node == UInt32.MaxValue)
            {
                m_EncodeTable[prefix].First = code;
                return;
            }
            while (true)
            {
                CodeStringNode parent = m_EncodeTable[node];
                node = k < parent.K ? parent.NextLeft : parent.NextRight;
                if (node == UInt32.MaxValue)
                {
                    if (k < parent.K)
                        parent.NextLeft = code;
                    else
                        parent.NextRight = code;
                    return;
                }
            }
        }

        // write a code, then count the entry that the decoder adds on reading it
        private void WriteCode(uint code)
        {
            m_Writer.Write((int)code, m_NumBits);
            m_NextCode++;
            // Clear goes out at the 12-bit width once the count reaches 4094, two short of the
            // 4096-entry table; both sides then restart at 9 bits and code 258.
            if (m_NextCode == TABLE_SIZE - 2)
            {
                m_Writer.Write(CODE_CLEAR, m_NumBits);
                m_NumBits = BITS_MIN;
                ClearEncodeTable();
            }
            else if (m_NextCode > (1 << m_NumBits) - 1)
            {
                m_NumBits++;
            }
        }
    }
}
