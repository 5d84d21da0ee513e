/*
 * Checks DiskHelper's block and text routines against in-memory fakes, using xUnit. Each test
 * builds its own byte array as a disk, wraps it in reader or writer delegates, and reads results
 * back through the ByteArrayBuffer behind a MutableBytePtr. The disk tests cover unaligned reads
 * and writes, and empty-sector checks with and without a bitmap callback. The other tests cover
 * UTF-8 and Shift JIS conversion in both directions, and equality on pointer and cursor types.
 */
using System;
using System.Linq;
using System.Text;
using Buffers;
using DiskTools;
using Xunit;

namespace PluginTests
{
  /// <summary>
  /// The rules under the jobs: unaligned block I/O, empty-range detection, text conversion and the
  /// pointer equality rule.
  /// </summary>
  public class RulesTests
  {
    private static byte[] Pattern(int length)
    {
      return Enumerable.Range(0, length).Select(i => (byte)(i % 251)).ToArray();
    }

    // A block device of 512-byte blocks over an array.
    private static ReadBlocksFunc Reader(byte[] disk)
    {
      return (context, block, count, buffer) => {
        // Copies count whole 512-byte blocks, starting at block times 512, into the sink at its
        // offset. It returns 1, the value the test expects back from ReadUnaligned and
        // WriteUnaligned.
        Buffer.BlockCopy(disk, (int)block * 512, ((ByteArrayBuffer)buffer.Sink).Bytes, buffer.Offset, (int)count * 512);
        return 1;
      };
    }

    [Fact]
    public void UnalignedIoCoversHeadMiddleAndTailAndKeepsNeighbours()
    {
      byte[] disk = Pattern(4 * 512);
      MutableBytePtr target = new MutableBytePtr(1000u);
      // Offset 700 with length 1000 splits into three parts. The head is 324 bytes of block 1 (700
      // to 1023), the middle is all of block 2, and the tail is 164 bytes of block 3 (1536 to
      // 1699). The last argument is a 512-byte scratch block.
      Assert.Equal(1, DiskHelper.ReadUnaligned(Reader(disk), null, 700, 1000, target, 512, new MutableBytePtr(512u)));
      Assert.Equal(disk.Skip(700).Take(1000), ((ByteArrayBuffer)target.Sink).Bytes);

      // Keeps a copy so the bytes outside the written range can be compared afterwards.
      byte[] before = (byte[])disk.Clone();
      byte[] data = Enumerable.Repeat((byte)0xEE, 1000).ToArray();
      WriteBlocksFunc write = (context, block, count, source) => {
        Buffer.BlockCopy(((ByteArrayBuffer)source.Source).Bytes, source.Offset, disk, (int)block * 512, (int)count * 512);
        return 1;
      };
      // The reader is passed too, so the partial head and tail blocks can be read before they are
      // written back.
      Assert.Equal(1, DiskHelper.WriteUnaligned(Reader(disk), null, write, null, 700, 1000, new BytePtr(new ByteArrayBuffer(data), 0), 512, new MutableBytePtr(512u)));
      Assert.Equal(before.Take(700), disk.Take(700));
      Assert.All(disk.Skip(700).Take(1000), b => Assert.Equal(0xEE, b));
      Assert.Equal(before.Skip(1700), disk.Skip(1700));
    }

    private static int Check(byte[] disk, CreateOptions options, uint start, uint count, out byte empty)
    {
      DiskGeometry geometry = new DiskGeometry { TotalSectors = (uint)disk.Length / 512, SectorSize = 512 };
      SectorReader reader = (context, position, length, buffer) => {
        // Unlike the block reader, this delegate takes positions and lengths in bytes.
        Buffer.BlockCopy(disk, (int)position, ((ByteArrayBuffer)buffer.Sink).Bytes, buffer.Offset, (int)length);
        return 0;
      };
      // Preset to 2, which is neither result, so the assertions pass only if the call sets it.
      empty = 2;
      return DiskHelper.CheckSectorsEmpty(reader, null, options, ref geometry, new MutableBytePtr(4 * 512u), 4, start, count, ref empty, null, null);
    }

    [Fact]
    public void CheckSectorsEmptyTellsZeroFromDataAndHonoursTheBitmap()
    {
      byte[] disk = new byte[16 * 512];
      // The only nonzero byte, in sector 5.
      disk[5 * 512 + 7] = 1;
      byte empty;
      Assert.Equal(0, Check(disk, null, 0, 5, out empty));
      Assert.Equal(1, empty);
      Assert.Equal(0, Check(disk, null, 3, 6, out empty));
      Assert.Equal(0, empty);
      // Sectors 10 to 16 run past the 16 sectors in the geometry, and the call returns -207.
      Assert.Equal(-207, Check(disk, null, 10, 7, out empty));

      // The bitmap marks sectors that hold data; unmarked sectors are not read.
      byte mark = 0;
      // Stores mark into the array packed[0] at index packed[1]. With mark 0, no sector is marked.
      Func<object, uint, uint, object[], int> bitmap = (state, first, count, packed) => {
        ((byte[])packed[0])[(int)packed[1]] = mark;
        return 0;
      };
      CreateOptions options = DiskHelper.InitCreateOptions(new object[] { "state", bitmap, null }, new CreateOptions());
      // Sector 5 holds data, but with no bitmap mark the range still reports empty.
      Assert.Equal(0, Check(disk, options, 4, 4, out empty));
      Assert.Equal(1, empty);
      // A value of 2 sets bit 1, and the same range is now reported as holding data.
      mark = 1 << 1;
      Assert.Equal(0, Check(disk, options, 4, 4, out empty));
      Assert.Equal(0, empty);
    }

    private static byte[] Converted(string text, uint code, Func<TextSpan, TextBuilder, Tuple<uint, TextBuilder>> convert)
    {
      TextBuilder builder = default(TextBuilder);
      DiskHelper.InitBuilder(ref builder, new MutableBytePtr(64u), 0, 64);
      Tuple<uint, TextBuilder> result = convert(new TextSpan(text, code), builder);
      // The helper treats 0xFFFFFFFF as a failed conversion.
      Assert.NotEqual(0xFFFFFFFF, result.Item1);
      // Only the first Length bytes of the 64-byte buffer are output.
      return ((ByteArrayBuffer)result.Item2.Buffer.Sink).Bytes.Take((int)result.Item2.Length).ToArray();
    }

    [Fact]
    public void TextConvertsBetweenUtf8AndShiftJis()
    {
      byte[] sjis = { 0x93, 0xFA, 0x96, 0x7B, 0x8C, 0xEA, 0x41 };
      Assert.Equal(sjis, Converted("日本語A", 2, (s, b) => Tuple.Create(DiskHelper.Utf8ToSjis(ref s, ref b), b)));
      Assert.Equal(Encoding.UTF8.GetBytes("日本語A"), Converted("日本語A", 0, (s, b) => Tuple.Create(DiskHelper.SjisToUtf8(ref s, ref b), b)));
    }

    [Fact]
    public void PointersAndCursorsAreEqualOnlyAtTheSamePlace()
    {
      Assert.True(MutableBytePtr.IsEqual(default(MutableBytePtr), null));
      Assert.False(MutableBytePtr.IsEqual(new MutableBytePtr(4u), null));
      ByteArrayBuffer buffer = new ByteArrayBuffer(new byte[4]);
      // Pointers over the same buffer compare unequal unless their offsets match.
      Assert.True(BytePtr.IsNotEqual(new BytePtr(buffer, 1), new BytePtr(buffer, 2)));
      Assert.False(BytePtr.IsNotEqual(new BytePtr(buffer, 1), new BytePtr(buffer, 1)));
      Slot[] slots = new Slot[2];
      Assert.False(ArrayCursor.IsEqual(new ArrayCursor(slots, 0), new ArrayCursor(slots, 1)));
      Assert.True(ArrayCursor.IsEqual(new ArrayCursor(slots, 1), new ArrayCursor(slots, 1)));
      Assert.True(ArrayCursor.IsEqual(default(ArrayCursor), null));
      BytePtr[] items = new BytePtr[2];
      Assert.True(ItemCursor.IsEqual(new ItemCursor(items, 1), new ItemCursor(items, 1)));
      Assert.True(SourceSlice.AreEqual(new SourceSlice(buffer, 1, 1), new SourceSlice(buffer, 1, 1)));
      Assert.True(SourceCursor.AreEqual(new SourceCursor(buffer, 1, 1), new SourceCursor(buffer, 1, 1)));
      Cursor[] cells = new Cursor[2];
      Assert.True(CellBuffer.AreEqual(new CellBuffer(cells, 1), new CellBuffer(cells, 1)));
    }
  }
}
