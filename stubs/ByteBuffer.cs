// Stand-in for the outside System.ByteBuffer library, which no registry serves: a byte array with a
// length and a read/write position, holding only the members that mcCLT and mcSVR call.
using System.IO;

namespace System.ByteBuffer
{
    public class ByteBuffer
    {
        byte[] data;

        public int Length { get; private set; }
        public int Position { get; private set; }

        public ByteBuffer(byte[] array)
        {
            data = array;
            Length = array.Length;
        }

        public void SetLength(int length)
        {
            Length = length;
        }

        public void SetPosition(int position)
        {
            Position = position;
        }

        public void PushByte(byte value)
        {
            data[Position++] = value;
            Length = Math.Max(Length, Position);
        }

        public void PushByte(int index, byte value)
        {
            data[index] = value;
        }

        public void PushByteArray(byte[] values)
        {
            foreach (byte value in values)
                PushByte(value);
        }

        public byte[] ToByteArray()
        {
            byte[] result = new byte[Length];
            Array.Copy(data, result, Length);
            return result;
        }

        public byte PopByte()
        {
            if (Position >= Length)
                throw new EndOfStreamException();
            return data[Position++];
        }

        public byte[] PopByteArray(int count)
        {
            if (Position + count > Length)
                throw new EndOfStreamException();
            byte[] result = new byte[count];
            Array.Copy(data, Position, result, 0, count);
            Position += count;
            return result;
        }

        public uint PopUInt()
        {
            return (uint)PopNumber(4);
        }

        public long PopLong()
        {
            return (long)PopNumber(8);
        }

        // big-endian, as network data is sent
        ulong PopNumber(int size)
        {
            ulong value = 0;
            foreach (byte part in PopByteArray(size))
                value = (value << 8) | part;
            return value;
        }
    }
}
