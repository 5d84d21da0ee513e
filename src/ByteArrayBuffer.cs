/*
 * Exposes a plain byte array as both a ByteSink and an IByteSource, reading and writing 8-, 16-,
 * 32- and 64-bit unsigned values in little-endian order at caller-given indexes. Bulk operations
 * go straight to the array: block copies from other array-backed sources, and Stream reads and
 * writes. GetBackingArray hands the same array to code that pins or copies it.
 */
using System;
using System.IO;

namespace Buffers
{
  public class ByteArrayBuffer : ByteSink, IByteSource
  {
    /// <summary>
    /// The array is kept as given, not copied, so writes through this buffer are visible to every
    /// holder of it; indexes are not checked here, so one past the end throws
    /// IndexOutOfRangeException.
    /// </summary>
    public byte[] Bytes;

    public ByteArrayBuffer(byte[] bytes)
    {
      Bytes = bytes;
    }

    public override byte ReadByte(int index)
    {
      return Bytes[index];
    }

    public override void WriteByte(int index, byte value)
    {
      Bytes[index] = value;
    }

    public override ushort ReadUInt16(int index)
    {
      // Low byte first: bytes 0x34, 0x12 at index and index+1 give 0x1234.
      return (ushort)(Bytes[index] + ((uint)Bytes[index + 1] << 8));
    }

    public override void WriteUInt16(int index, ushort value)
    {
      // Stores the low byte at index and the high byte at index+1, the inverse of ReadUInt16.
      Bytes[index] = (byte)(value & 255u);
      Bytes[index + 1] = (byte)(value >> 8 & 255);
    }

    public override uint ReadUInt32(int index)
    {
      // Byte i is shifted left by 8*i, so bytes 01 00 00 80 read as 0x80000001.
      uint value = Bytes[index] + ((uint)Bytes[index + 1] << 8) + ((uint)Bytes[index + 2] << 16) + ((uint)Bytes[index + 3] << 24);
      return value;
    }

    public override void WriteUInt32(int index, uint value)
    {
      Bytes[index] = (byte)(value & 255u);
      Bytes[index + 1] = (byte)(value >> 8 & 255u);
      Bytes[index + 2] = (byte)(value >> 16 & 255u);
      Bytes[index + 3] = (byte)(value >> 24 & 255u);
    }

    public override ulong ReadUInt64(int index)
    {
      // Each byte is cast to ulong before shifting, because a shift on an int operand masks its
      // count to five bits and would not widen past 32 bits.
      ulong value = (ulong)Bytes[index]
        + ((ulong)Bytes[index + 1] << 8)
        + ((ulong)Bytes[index + 2] << 16)
        + ((ulong)Bytes[index + 3] << 24)
        + ((ulong)Bytes[index + 4] << 32)
        + ((ulong)Bytes[index + 5] << 40)
        + ((ulong)Bytes[index + 6] << 48)
        + ((ulong)Bytes[index + 7] << 56);
      return value;
    }

    public override void WriteUInt64(int index, ulong value)
    {
      Bytes[index] = (byte)(value & 255ul);
      Bytes[index + 1] = (byte)(value >> 8 & 255ul);
      Bytes[index + 2] = (byte)(value >> 16 & 255ul);
      Bytes[index + 3] = (byte)(value >> 24 & 255ul);
      Bytes[index + 4] = (byte)(value >> 32 & 255ul);
      Bytes[index + 5] = (byte)(value >> 40 & 255ul);
      Bytes[index + 6] = (byte)(value >> 48 & 255ul);
      Bytes[index + 7] = (byte)(value >> 56 & 255ul);
    }

    public override void Compare(int index, ByteSource source, int sourceIndex, int count)
    {
      // When source also implements IByteSource, count bytes of its backing array starting at
      // sourceIndex are block-copied into Bytes at index; otherwise the base implementation does
      // the work.
      IByteSource other = source as IByteSource;
      if (other == null)
      {
        base.Compare(index, source, sourceIndex, count);
      }
      else
      {
        System.Buffer.BlockCopy(other.GetBackingArray(), sourceIndex, Bytes, index, count);
      }
    }

    public override void WriteTo(Stream stream, int offset, int count)
    {
      stream.Write(Bytes, offset, count);
    }

    public override int ReadFrom(Stream stream, int offset, int count)
    {
      // Returns how many bytes Stream.Read placed at offset, which can be fewer than count and is
      // 0 at end of stream.
      return stream.Read(Bytes, offset, count);
    }

    /// <summary>
    /// Returns the live array, not a copy; the sector read and write helpers pin it to hand a
    /// pointer to native code.
    /// </summary>
    public virtual Array GetBackingArray()
    {
      return Bytes;
    }
  }
}
