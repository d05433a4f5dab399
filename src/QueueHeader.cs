/*
 * Converts a queue's control data to and from a 100-byte block. Four ints sit at bytes 0, 4, 8 and
 * 12: size, element count, first element offset and first free offset. The UTF-8 name follows from
 * byte 16, gets at most 84 bytes, and is zero-terminated only when it is shorter.
 */
using System;
using System.Text;
namespace TELVAREX
{
    class QueueHeader
    {
        const int nameOffset = 16;
        const int headerSize = 100;

        public String Name;
        public int QueueSize;
        public int NumberOfElements;
        public int FirstElementOffset;
        public int FirstFreeOffset;

        /// <summary>
        /// Counts and offsets start at zero. A 136-byte name, such as a GUID plus 100 letters,
        /// keeps only its first 84 bytes.
        /// </summary>
        public QueueHeader(String name, int queueSize)
        {
            Name = name;
            QueueSize = queueSize;
            Name = new QueueHeader(BuildByteHeader()).Name; // as the header holds it: a long name is cut to fit
        }

        public QueueHeader(byte[] bytes)
        {
            QueueSize = BitConverter.ToInt32(bytes, 0);
            NumberOfElements = BitConverter.ToInt32(bytes, 4);
            FirstElementOffset = BitConverter.ToInt32(bytes, 8);
            FirstFreeOffset = BitConverter.ToInt32(bytes, 12);
            // Searches bytes 16 to 99 for the first zero. A name that fills all 84 bytes has none,
            // so it then runs to byte 100. The input must hold at least 100 bytes.
            int nameEnd = Array.IndexOf(bytes, (byte)0, nameOffset, headerSize - nameOffset);
            if (nameEnd < 0)
                nameEnd = headerSize;
            Name = Encoding.UTF8.GetString(bytes, nameOffset, nameEnd - nameOffset);
        }

        public byte[] BuildByteHeader()
        {
            byte[] bytes = new byte[headerSize];
            BitConverter.GetBytes(QueueSize).CopyTo(bytes, 0);
            BitConverter.GetBytes(NumberOfElements).CopyTo(bytes, 4);
            BitConverter.GetBytes(FirstElementOffset).CopyTo(bytes, 8);
            BitConverter.GetBytes(FirstFreeOffset).CopyTo(bytes, 12);
            byte[] name = Encoding.UTF8.GetBytes(Name);
            Array.Copy(name, 0, bytes, nameOffset, Math.Min(name.Length, headerSize - nameOffset));
            return bytes;
        }
    }
}
