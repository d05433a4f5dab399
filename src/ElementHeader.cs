/*
 * Packs a queue element's header into a 40-byte block: the split flag at byte 0, ElementSize at
 * byte 4 and TotalLength at byte 8, with the remaining bytes left zero. The byte-array constructor
 * reads those same offsets, so its input needs at least 12 bytes.
 */
using System;
namespace TELVAREX
{
    class ElementHeader
    {
        public bool Split;
        public int ElementSize;
        public int TotalLength;

        /// <summary>
        /// TotalLength stays zero until the caller sets it.
        /// </summary>
        public ElementHeader(bool split, int elementSize)
        {
            Split = split;
            ElementSize = elementSize;
        }

        public ElementHeader(byte[] bytes)
        {
            Split = BitConverter.ToBoolean(bytes, 0);
            ElementSize = BitConverter.ToInt32(bytes, 4);
            TotalLength = BitConverter.ToInt32(bytes, 8);
        }

        public byte[] BuildByteHeader()
        {
            byte[] bytes = new byte[40];
            BitConverter.GetBytes(Split).CopyTo(bytes, 0);
            BitConverter.GetBytes(ElementSize).CopyTo(bytes, 4);
            BitConverter.GetBytes(TotalLength).CopyTo(bytes, 8);
            return bytes;
        }
    }
}
