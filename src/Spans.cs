/*
 * Provides byte-addressed views over an abstract byte store. ByteSource reads bytes and
 * fixed-width integers by byte offset, ByteSink adds writes, and each span struct pairs one store
 * with a starting byte offset so it can be indexed as ulong, uint or ushort elements. A span turns
 * an element index into a byte offset by multiplying by the element size (8, 4 or 2) and forwards
 * the call to the store's typed read or write. Spans hold no data of their own, so any number of
 * them can share one store. Conversions between spans copy only the store reference and the
 * offset, and span equality means the same store object and an equal offset.
 */
namespace Buffers {
using System;
using System.IO;
using DiskTools;

/// <summary>
/// Base of every store. Subclasses supply the four typed reads, while Compare and WriteTo are built
/// only on ReadByte, so they work for any subclass at the cost of one virtual call per byte.
/// </summary>
public abstract class ByteSource
  {
    /// <summary>
    /// Compares count bytes, starting at offset in this store and at otherOffset in other, and
    /// returns -1 or 1 at the first byte that differs, or 0 if all of them match. For example, the
    /// bytes 1,5 against 1,7 give -1 at the second byte. A zero or negative count returns 0 without
    /// reading anything.
    /// </summary>
    public virtual int Compare (
      int offset,
      ByteSource other,
      int otherOffset,
      int count)
    {
      int index = 0;
      for (
        ;
        index < count;
        ++index)
        {
          byte right;
          // Bytes are compared as unsigned values, so 0x80 orders above 0x7F.
          byte left = this.ReadByte ((int)(offset + index));
          right = other.ReadByte ((int)(otherOffset + index));
          if (left < right)
            return -1;
          if (left > right)
            return 1;
        }
      return 0;
    }

    /// <summary>
    /// Writes the bytes from offset through offset + count - 1 to stream one at a time, in
    /// ascending order. A zero or negative count writes nothing.
    /// </summary>
    public virtual void WriteTo (
      Stream stream,
      int offset,
      int count)
    {
      int index = offset;
      for (
        ;
        index < offset + count;
        ++index)
        stream.WriteByte ((byte)this.ReadByte ((int)index));
    }

    /// <summary>
    /// Each offset taken by these reads is a byte position in the store, not an element index; the
    /// spans below do the scaling by element size.
    /// </summary>
    public abstract byte ReadByte (
      int offset);

    public abstract ushort ReadUInt16 (
      int offset);

    public abstract uint ReadUInt32 (
      int offset);

    public abstract ulong ReadUInt64 (
      int offset);
  }
}
namespace Buffers {
using System;
using System.IO;

/// <summary>
/// Writable store. Because it is also a ByteSource, one sink object can be read through the
/// read-only spans and written through the mutable ones.
/// </summary>
public abstract class ByteSink : ByteSource
  {
    /// <summary>
    /// Copies count bytes from source, starting at sourceOffset, into this sink, starting at
    /// offset, one ReadByte and WriteByte pair at a time. A zero or negative count copies nothing.
    /// </summary>
    public virtual void Compare (
      int offset,
      ByteSource source,
      int sourceOffset,
      int count)
    {
      unchecked {
        int back;
        // The copy direction keeps overlapping ranges correct when source is this same sink.
        // Example: offset 4, sourceOffset 2, count 4 runs backward and writes byte 7 from 5 first,
        // so bytes 2 through 5 are each read before they are overwritten. A forward copy would
        // have overwritten bytes 4 and 5 before reading them.
        if (offset < sourceOffset)
          for (
            int forward = 0;
            forward < count;
            ++forward)
            this.WriteByte ((int)(offset + forward), (byte)source.ReadByte ((int)(sourceOffset + forward)));
        else
          for (
            back = count - 1;
            back >= 0;
            --back)
            this.WriteByte ((int)(offset + back), (byte)source.ReadByte ((int)(sourceOffset + back)));
      }
    }

    /// <summary>
    /// Reads up to count bytes from stream into this sink, starting at offset, and returns how many
    /// bytes were stored. For example, a stream holding 3 bytes with count 5 fills offset through
    /// offset + 2 and returns 3.
    /// </summary>
    public virtual int ReadFrom (
      Stream stream,
      int offset,
      int count)
    {
      int index = 0;
      for (
        ;
        index < count;
        ++index)
        {
          int value = stream.ReadByte ();
          // Stream.ReadByte returns -1 at end of stream. The bytes already stored stay written, so
          // a caller detects a short read by comparing the result with count.
          if (value == -1)
            return index;
          this.WriteByte ((int)(offset + index), (byte)value);
        }
      return index;
    }

    /// <summary>
    /// WriteByte is the only write used by the copy and stream helpers; the wider writes serve the
    /// mutable span indexers.
    /// </summary>
    public abstract void WriteByte (
      int offset,
      byte value);

    public abstract void WriteUInt16 (
      int offset,
      ushort value);

    public abstract void WriteUInt32 (
      int offset,
      uint value);

    public abstract void WriteUInt64 (
      int offset,
      ulong value);
  }
}
namespace Buffers {
using System;
using System.IO;

/// <summary>
/// Read-only view of ulong elements. Source is the shared store and Offset is the byte position of
/// element 0. Copying the struct copies only these two fields, never the bytes.
/// </summary>
public struct ULongSpan
  {
    public ByteSource Source;
    public int Offset;

    public ULongSpan (ByteSource source, int offset)
    {
      this.Source = source;
      this.Offset = offset;
    }

    /// <summary>
    /// Reinterprets a BytePtr as ulong elements at the same byte offset, with no alignment or
    /// length check.
    /// </summary>
    public static ULongSpan FromI (ref BytePtr item)
    {
      ULongSpan span = new ULongSpan (item.Source, item.Offset);
      return span;
    }

    /// <summary>
    /// A null box yields the default span, with a null Source and Offset 0. A boxed value of any
    /// other type makes the cast throw InvalidCastException.
    /// </summary>
    public static ULongSpan Unbox (ValueType boxed)
    {
      ULongSpan span;
      if (object.ReferenceEquals (boxed, null))
        span = default (ULongSpan);
      else
        span = new ULongSpan (((ULongSpan)boxed).Source, ((ULongSpan)boxed).Offset);
      return span;
    }

    /// <summary>
    /// A null box stands for the default span, so it equals a boxed span whose Source is null,
    /// whatever that span's Offset is. For example, null and a boxed span with a null Source and
    /// Offset 8 compare equal. Two non-null boxes need the same Source object and the same Offset.
    /// </summary>
    public static bool IsEqual (ValueType left, ValueType right)
    {
      bool result;
      if (object.ReferenceEquals (left, null) && object.ReferenceEquals (right, null))
        result = true;
      else
        if (object.ReferenceEquals (right, null))
          result = object.ReferenceEquals (((ULongSpan)left).Source, null);
        else
          if (object.ReferenceEquals (left, null))
            result = object.ReferenceEquals (((ULongSpan)right).Source, null);
          else
            result = object.ReferenceEquals (((ULongSpan)left).Source, ((ULongSpan)right).Source) && ((ULongSpan)left).Offset == ((ULongSpan)right).Offset;
      return result;
    }

    /// <summary>
    /// Equality is the identity of the store plus the offset, not the content, so two stores
    /// holding identical bytes are unequal.
    /// </summary>
    public static bool IsEqual (ref ULongSpan left, ref ULongSpan right)
    {
      bool result = object.ReferenceEquals (left.Source, right.Source) && left.Offset == right.Offset;
      return result;
    }

    /// <summary>
    /// Returns the negation of the matching IsEqual, so the null-box rules above apply here too.
    /// </summary>
    public static bool IsNotEqual (ValueType left, ValueType right)
    {
      bool result = (ULongSpan.IsEqual (left, right) ? 0 : 1) != 0;
      return result;
    }

    public static bool IsNotEqual (ref ULongSpan left, ref ULongSpan right)
    {
      bool result = (ULongSpan.IsEqual (ref left, ref right) ? 0 : 1) != 0;
      return result;
    }

    /// <summary>
    /// Element index becomes a byte position: with Offset 16, index 3 reads the 8 bytes at byte 40.
    /// The multiply is unchecked and no bounds check happens here, so a negative index reads before
    /// Offset, and any range check is left to the store.
    /// </summary>
    public ulong this[int index]
    {
      get
        {
          ulong value = this.Source.ReadUInt64 (this.Offset + unchecked(index * 8));
          return value;
        }
    }

    /// <summary>
    /// Returns a new span and leaves the ref argument unchanged. For example, Offset 8 advanced by
    /// 2 gives Offset 24 on the same Source.
    /// </summary>
    public static ULongSpan Advance (ref ULongSpan span, int count)
    {
      ULongSpan result = new ULongSpan (span.Source, unchecked(span.Offset + count * 8));
      return result;
    }

    /// <summary>
    /// Counts elements from right to left by dividing the byte difference by 8, truncating toward
    /// zero. Offsets 40 and 16 give 3, offsets 16 and 40 give -3, and offsets 20 and 16 give 0. The
    /// two Sources are not compared.
    /// </summary>
    public static int Distance (ref ULongSpan left, ref ULongSpan right)
    {
      int result = unchecked((left.Offset - right.Offset) / 8);
      return result;
    }

    /// <summary>
    /// Mirror of Advance: Offset 24 retreated by 2 gives Offset 8.
    /// </summary>
    public static ULongSpan Retreat (ref ULongSpan span, int count)
    {
      ULongSpan result = new ULongSpan (span.Source, unchecked(span.Offset - count * 8));
      return result;
    }

    /// <summary>
    /// The box is passed through DiskHelper.PassThrough, and its result is cast back to the box type.
    /// </summary>
    public static ULongSpan.ULongSpanBox ToBox (ref ULongSpan span)
    {
      // If PassThrough returns an object of another type, the cast throws InvalidCastException; a
      // null result passes the cast and is returned as null.
      ULongSpan.ULongSpanBox box = (ULongSpan.ULongSpanBox)DiskTools.DiskHelper.PassThrough (new ULongSpan.ULongSpanBox (span.Source, span.Offset));
      return box;
    }

    /// <summary>
    /// Keeps the store and the byte offset, dropping the ulong element size.
    /// </summary>
    public static BytePtr ToI (ref ULongSpan span)
    {
      BytePtr item = new BytePtr (span.Source, span.Offset);
      return item;
    }

    /// <summary>
    /// Captures the span's store reference and offset at boxing time, so later changes to the
    /// span's fields do not reach the box.
    /// </summary>
    public class ULongSpanBox
      {
        private ByteSource source;
        private int offset;

        public ULongSpanBox (ByteSource source, int offset)
        {
          this.source = source;
          this.offset = offset;
        }
      }
  }
}
namespace Buffers {
using System;
using System.IO;

/// <summary>
/// Writable counterpart of ULongSpan over a ByteSink, with the same offset scaling, equality and
/// distance rules.
/// </summary>
public struct MutableULongSpan
  {
    public ByteSink Sink;
    public int Offset;

    /// <summary>
    /// Allocates a fresh zero-filled array of count * 8 bytes, wrapped in a ByteArrayBuffer, with
    /// Offset 0. For example, count 3 gives 24 bytes.
    /// </summary>
    public MutableULongSpan (uint count)
    {
      this.Sink = new ByteArrayBuffer (new byte[unchecked((int)count * 8)]);
      this.Offset = 0;
    }

    public MutableULongSpan (ByteSink sink, int offset)
    {
      this.Sink = sink;
      this.Offset = offset;
    }

    public static MutableULongSpan FromL (ref MutableBytePtr block)
    {
      MutableULongSpan span = new MutableULongSpan (block.Sink, block.Offset);
      return span;
    }

    /// <summary>
    /// The as cast leaves Sink null when Source is not a ByteSink, and no error is raised until the
    /// first indexer use throws NullReferenceException.
    /// </summary>
    public static MutableULongSpan FromULongSpan (ref ULongSpan source)
    {
      MutableULongSpan span = new MutableULongSpan (source.Source as ByteSink, source.Offset);
      return span;
    }

    public static MutableULongSpan Unbox (ValueType boxed)
    {
      MutableULongSpan span;
      if (object.ReferenceEquals (boxed, null))
        span = default (MutableULongSpan);
      else
        span = new MutableULongSpan (((MutableULongSpan)boxed).Sink, ((MutableULongSpan)boxed).Offset);
      return span;
    }

    public static bool IsEqual (ValueType left, ValueType right)
    {
      bool result;
      if (object.ReferenceEquals (left, null) && object.ReferenceEquals (right, null))
        result = true;
      else
        if (object.ReferenceEquals (right, null))
          result = object.ReferenceEquals (((MutableULongSpan)left).Sink, null);
        else
          if (object.ReferenceEquals (left, null))
            result = object.ReferenceEquals (((MutableULongSpan)right).Sink, null);
          else
            result = object.ReferenceEquals (((MutableULongSpan)left).Sink, ((MutableULongSpan)right).Sink) && ((MutableULongSpan)left).Offset == ((MutableULongSpan)right).Offset;
      return result;
    }

    public static bool IsEqual (ref MutableULongSpan left, ref MutableULongSpan right)
    {
      bool result = object.ReferenceEquals (left.Sink, right.Sink) && left.Offset == right.Offset;
      return result;
    }

    public static bool IsNotEqual (ValueType left, ValueType right)
    {
      bool result = (MutableULongSpan.IsEqual (left, right) ? 0 : 1) != 0;
      return result;
    }

    public static bool IsNotEqual (ref MutableULongSpan left, ref MutableULongSpan right)
    {
      bool result = (MutableULongSpan.IsEqual (ref left, ref right) ? 0 : 1) != 0;
      return result;
    }

    /// <summary>
    /// Because the struct holds only a reference, a write through any copy of a span lands in the
    /// shared sink and is seen by every span over it.
    /// </summary>
    public ulong this[int index]
    {
      get
        {
          ulong value = this.Sink.ReadUInt64 (this.Offset + unchecked(index * 8));
          return value;
        }
      set
        {
          this.Sink.WriteUInt64 (this.Offset + unchecked(index * 8), value);
        }
    }

    public static MutableULongSpan Advance (ref MutableULongSpan span, int count)
    {
      MutableULongSpan result = new MutableULongSpan (span.Sink, unchecked(span.Offset + count * 8));
      return result;
    }

    /// <summary>
    /// Same truncating division as ULongSpan.Distance; the two Sinks are not compared.
    /// </summary>
    public static int Distance (ref MutableULongSpan left, ref MutableULongSpan right)
    {
      int result = unchecked((left.Offset - right.Offset) / 8);
      return result;
    }

    public static MutableULongSpan Retreat (ref MutableULongSpan span, int count)
    {
      MutableULongSpan result = new MutableULongSpan (span.Sink, unchecked(span.Offset - count * 8));
      return result;
    }

    public static MutableULongSpan.MutableULongSpanBox ToBox (ref MutableULongSpan span)
    {
      MutableULongSpan.MutableULongSpanBox box = (MutableULongSpan.MutableULongSpanBox)DiskTools.DiskHelper.PassThrough (new MutableULongSpan.MutableULongSpanBox (span.Sink, span.Offset));
      return box;
    }

    /// <summary>
    /// Exposes the same sink object through a read-only view, so later writes through this span are
    /// visible through the result.
    /// </summary>
    public static ULongSpan ToULongSpan (ref MutableULongSpan span)
    {
      ULongSpan result = new ULongSpan (span.Sink, span.Offset);
      return result;
    }

    /// <summary>
    /// Count is a byte count, because it goes straight to ByteSink.Compare: copying two ulongs
    /// takes count 16. When both spans share one sink, overlap is handled by Compare's choice of
    /// direction.
    /// </summary>
    public static void CopyFrom (ref ULongSpan source, ref MutableULongSpan target, int count)
    {
      target.Sink.Compare (target.Offset, source.Source, source.Offset, count);
    }

    /// <summary>
    /// Sets count bytes, not elements, to value, starting at Offset. The span is taken by value,
    /// which is enough because the writes go to the shared sink.
    /// </summary>
    public static void Fill (MutableULongSpan span, byte value, int count)
    {
      for (
        int index = 0;
        index < count;
        ++index)
        span.Sink.WriteByte (unchecked(span.Offset + index), value);
    }

    /// <summary>
    /// Keeps the sink and the byte offset, dropping the element size.
    /// </summary>
    public static MutableBytePtr ToL (ref MutableULongSpan span)
    {
      MutableBytePtr block = new MutableBytePtr (span.Sink, span.Offset);
      return block;
    }

    /// <summary>
    /// Read returns the element at the boxed position, element 0 of the span as it was when boxed.
    /// </summary>
    public class MutableULongSpanBox
      {
        private ByteSink sink;
        private int offset;

        public MutableULongSpanBox (ByteSink sink, int offset)
        {
          this.sink = sink;
          this.offset = offset;
        }

        public ulong Read ()
        {
          ulong value = this.sink.ReadUInt64 (this.offset);
          return value;
        }
      }
  }
}
namespace Buffers {
using System;
using System.IO;
using DiskTools;

/// <summary>
/// Read-only view of 4-byte uint elements, following the same pattern as ULongSpan.
/// </summary>
public struct UIntSpan
  {
    public ByteSource Source;
    public int Offset;

    public UIntSpan (ByteSource source, int offset)
    {
      this.Source = source;
      this.Offset = offset;
    }

    /// <summary>
    /// MutableBytePtr.Sink is stored as the ByteSource, so the view can read only, even though the block
    /// can be written.
    /// </summary>
    public static UIntSpan FromL (ref MutableBytePtr block)
    {
      UIntSpan span = new UIntSpan (block.Sink, block.Offset);
      return span;
    }

    public static UIntSpan FromI (ref BytePtr item)
    {
      UIntSpan span = new UIntSpan (item.Source, item.Offset);
      return span;
    }

    public static UIntSpan Unbox (ValueType boxed)
    {
      UIntSpan span;
      if (object.ReferenceEquals (boxed, null))
        span = default (UIntSpan);
      else
        span = new UIntSpan (((UIntSpan)boxed).Source, ((UIntSpan)boxed).Offset);
      return span;
    }

    public static bool IsEqual (ValueType left, ValueType right)
    {
      bool result;
      if (object.ReferenceEquals (left, null) && object.ReferenceEquals (right, null))
        result = true;
      else
        if (object.ReferenceEquals (right, null))
          result = object.ReferenceEquals (((UIntSpan)left).Source, null);
        else
          if (object.ReferenceEquals (left, null))
            result = object.ReferenceEquals (((UIntSpan)right).Source, null);
          else
            result = object.ReferenceEquals (((UIntSpan)left).Source, ((UIntSpan)right).Source) && ((UIntSpan)left).Offset == ((UIntSpan)right).Offset;
      return result;
    }

    public static bool IsEqual (ref UIntSpan left, ref UIntSpan right)
    {
      bool result = object.ReferenceEquals (left.Source, right.Source) && left.Offset == right.Offset;
      return result;
    }

    public static bool IsNotEqual (ValueType left, ValueType right)
    {
      bool result = (UIntSpan.IsEqual (left, right) ? 0 : 1) != 0;
      return result;
    }

    public static bool IsNotEqual (ref UIntSpan left, ref UIntSpan right)
    {
      bool result = (UIntSpan.IsEqual (ref left, ref right) ? 0 : 1) != 0;
      return result;
    }

    /// <summary>
    /// With Offset 8, index 2 reads the 4 bytes at byte 16.
    /// </summary>
    public uint this[int index]
    {
      get
        {
          uint value = this.Source.ReadUInt32 (this.Offset + unchecked(index * 4));
          return value;
        }
    }

    /// <summary>
    /// Byte difference over 4, truncated toward zero: offsets 14 and 4 give 10 / 4 = 2.
    /// </summary>
    public static int Distance (ref UIntSpan left, ref UIntSpan right)
    {
      int result = unchecked((left.Offset - right.Offset) / 4);
      return result;
    }

    public static UIntSpan Retreat (ref UIntSpan span, int count)
    {
      // Offset 20 retreated by 3 gives Offset 8.
      UIntSpan result = new UIntSpan (span.Source, unchecked(span.Offset - count * 4));
      return result;
    }

    public static UIntSpan.UIntSpanBox ToBox (ref UIntSpan span)
    {
      UIntSpan.UIntSpanBox box = (UIntSpan.UIntSpanBox)DiskTools.DiskHelper.PassThrough (new UIntSpan.UIntSpanBox (span.Source, span.Offset));
      return box;
    }

    public static BytePtr ToI (ref UIntSpan span)
    {
      BytePtr item = new BytePtr (span.Source, span.Offset);
      return item;
    }

    public class UIntSpanBox
      {
        private ByteSource source;
        private int offset;

        public UIntSpanBox (ByteSource source, int offset)
        {
          this.source = source;
          this.offset = offset;
        }
      }
  }
}
namespace Buffers {
using System;
using System.IO;

public struct MutableUIntSpan
  {
    public ByteSink Sink;
    public int Offset;

    /// <summary>
    /// Zero-filled buffer of count * 4 bytes at Offset 0; count 5 gives 20 bytes.
    /// </summary>
    public MutableUIntSpan (uint count)
    {
      this.Sink = new ByteArrayBuffer (new byte[unchecked((int)count * 4)]);
      this.Offset = 0;
    }

    public MutableUIntSpan (ByteSink sink, int offset)
    {
      this.Sink = sink;
      this.Offset = offset;
    }

    public static MutableUIntSpan FromL (ref MutableBytePtr block)
    {
      MutableUIntSpan span = new MutableUIntSpan (block.Sink, block.Offset);
      return span;
    }

    /// <summary>
    /// As with the ulong variant, Sink is null when the source store is not a ByteSink.
    /// </summary>
    public static MutableUIntSpan FromUIntSpan (ref UIntSpan source)
    {
      MutableUIntSpan span = new MutableUIntSpan (source.Source as ByteSink, source.Offset);
      return span;
    }

    public static MutableUIntSpan Unbox (ValueType boxed)
    {
      MutableUIntSpan span;
      if (object.ReferenceEquals (boxed, null))
        span = default (MutableUIntSpan);
      else
        span = new MutableUIntSpan (((MutableUIntSpan)boxed).Sink, ((MutableUIntSpan)boxed).Offset);
      return span;
    }

    public static bool IsEqual (ValueType left, ValueType right)
    {
      bool result;
      if (object.ReferenceEquals (left, null) && object.ReferenceEquals (right, null))
        result = true;
      else
        if (object.ReferenceEquals (right, null))
          result = object.ReferenceEquals (((MutableUIntSpan)left).Sink, null);
        else
          if (object.ReferenceEquals (left, null))
            result = object.ReferenceEquals (((MutableUIntSpan)right).Sink, null);
          else
            result = object.ReferenceEquals (((MutableUIntSpan)left).Sink, ((MutableUIntSpan)right).Sink) && ((MutableUIntSpan)left).Offset == ((MutableUIntSpan)right).Offset;
      return result;
    }

    public static bool IsEqual (ref MutableUIntSpan left, ref MutableUIntSpan right)
    {
      bool result = object.ReferenceEquals (left.Sink, right.Sink) && left.Offset == right.Offset;
      return result;
    }

    public static bool IsNotEqual (ValueType left, ValueType right)
    {
      bool result = (MutableUIntSpan.IsEqual (left, right) ? 0 : 1) != 0;
      return result;
    }

    public static bool IsNotEqual (ref MutableUIntSpan left, ref MutableUIntSpan right)
    {
      bool result = (MutableUIntSpan.IsEqual (ref left, ref right) ? 0 : 1) != 0;
      return result;
    }

    public uint this[int index]
    {
      get
        {
          uint value = this.Sink.ReadUInt32 (this.Offset + unchecked(index * 4));
          return value;
        }
      set
        {
          // Writes go to the shared sink, so every span over the same bytes sees them.
          this.Sink.WriteUInt32 (this.Offset + unchecked(index * 4), value);
        }
    }

    public static MutableUIntSpan Advance (ref MutableUIntSpan span, int count)
    {
      MutableUIntSpan result = new MutableUIntSpan (span.Sink, unchecked(span.Offset + count * 4));
      return result;
    }

    public static int Distance (ref MutableUIntSpan left, ref MutableUIntSpan right)
    {
      int result = unchecked((left.Offset - right.Offset) / 4);
      return result;
    }

    public static MutableUIntSpan Retreat (ref MutableUIntSpan span, int count)
    {
      MutableUIntSpan result = new MutableUIntSpan (span.Sink, unchecked(span.Offset - count * 4));
      return result;
    }

    public static MutableUIntSpan.MutableUIntSpanBox ToBox (ref MutableUIntSpan span)
    {
      MutableUIntSpan.MutableUIntSpanBox box = (MutableUIntSpan.MutableUIntSpanBox)DiskTools.DiskHelper.PassThrough (new MutableUIntSpan.MutableUIntSpanBox (span.Sink, span.Offset));
      return box;
    }

    public static UIntSpan ToUIntSpan (ref MutableUIntSpan span)
    {
      UIntSpan result = new UIntSpan (span.Sink, span.Offset);
      return result;
    }

    /// <summary>
    /// Count is in bytes: copying three uints takes count 12.
    /// </summary>
    public static void CopyFrom (ref UIntSpan source, ref MutableUIntSpan target, int count)
    {
      target.Sink.Compare (target.Offset, source.Source, source.Offset, count);
    }

    /// <summary>
    /// Count is in bytes: count 4 sets exactly one uint element.
    /// </summary>
    public static void Fill (MutableUIntSpan span, byte value, int count)
    {
      for (
        int index = 0;
        index < count;
        ++index)
        span.Sink.WriteByte (unchecked(span.Offset + index), value);
    }

    public static MutableBytePtr ToL (ref MutableUIntSpan span)
    {
      MutableBytePtr block = new MutableBytePtr (span.Sink, span.Offset);
      return block;
    }

    /// <summary>
    /// Produces a read-only BytePtr over the same sink object.
    /// </summary>
    public static BytePtr ToI (ref MutableUIntSpan span)
    {
      BytePtr item = new BytePtr (span.Sink, span.Offset);
      return item;
    }

    public class MutableUIntSpanBox
      {
        private ByteSink sink;
        private int offset;

        public MutableUIntSpanBox (ByteSink sink, int offset)
        {
          this.sink = sink;
          this.offset = offset;
        }

        /// <summary>
        /// Reads the uint at the boxed offset, element 0 at boxing time.
        /// </summary>
        public uint Read ()
        {
          uint value = this.sink.ReadUInt32 (this.offset);
          return value;
        }
      }
  }
}
namespace Buffers {
using System;
using System.IO;

/// <summary>
/// Read-only view of 2-byte ushort elements. It can also be built directly from a ushort array.
/// </summary>
public struct UShortSpan
  {
    public ByteSource Source;
    public int Offset;

    private UShortSpan (ushort[] values)
    {
      // Zeroing first leaves Offset at 0 and, for a null array, Source null as well, so
      // FromArray(null) equals the default span.
      this = default (UShortSpan);
      if (values != null)
        this.Source = new UShortNibbles (values);
    }

    public UShortSpan (ByteSource source, int offset)
    {
      this.Source = source;
      this.Offset = offset;
    }

    public static UShortSpan FromArray (ushort[] values)
    {
      UShortSpan span = new UShortSpan (values);
      return span;
    }

    public static UShortSpan FromI (ref BytePtr item)
    {
      UShortSpan span = new UShortSpan (item.Source, item.Offset);
      return span;
    }

    public static UShortSpan Unbox (ValueType boxed)
    {
      UShortSpan span;
      if (object.ReferenceEquals (boxed, null))
        span = default (UShortSpan);
      else
        span = new UShortSpan (((UShortSpan)boxed).Source, ((UShortSpan)boxed).Offset);
      return span;
    }

    public static bool IsEqual (ValueType left, ValueType right)
    {
      bool result;
      if (object.ReferenceEquals (left, null) && object.ReferenceEquals (right, null))
        result = true;
      else
        if (object.ReferenceEquals (right, null))
          result = object.ReferenceEquals (((UShortSpan)left).Source, null);
        else
          if (object.ReferenceEquals (left, null))
            result = object.ReferenceEquals (((UShortSpan)right).Source, null);
          else
            result = object.ReferenceEquals (((UShortSpan)left).Source, ((UShortSpan)right).Source) && ((UShortSpan)left).Offset == ((UShortSpan)right).Offset;
      return result;
    }

    public static bool IsEqual (ref UShortSpan left, ref UShortSpan right)
    {
      bool result = object.ReferenceEquals (left.Source, right.Source) && left.Offset == right.Offset;
      return result;
    }

    public static bool IsNotEqual (ValueType left, ValueType right)
    {
      bool result = (UShortSpan.IsEqual (left, right) ? 0 : 1) != 0;
      return result;
    }

    public static bool IsNotEqual (ref UShortSpan left, ref UShortSpan right)
    {
      bool result = (UShortSpan.IsEqual (ref left, ref right) ? 0 : 1) != 0;
      return result;
    }

    /// <summary>
    /// With Offset 6, index 5 reads the 2 bytes at byte 16.
    /// </summary>
    public ushort this[int index]
    {
      get
        {
          ushort value = this.Source.ReadUInt16 (this.Offset + unchecked(index * 2));
          return value;
        }
    }

    public static UShortSpan Advance (ref UShortSpan span, int count)
    {
      UShortSpan result = new UShortSpan (span.Source, unchecked(span.Offset + count * 2));
      return result;
    }

    /// <summary>
    /// Byte difference over 2, truncated toward zero: offsets 9 and 4 give 5 / 2 = 2.
    /// </summary>
    public static int Distance (ref UShortSpan left, ref UShortSpan right)
    {
      int result = unchecked((left.Offset - right.Offset) / 2);
      return result;
    }

    public static UShortSpan Retreat (ref UShortSpan span, int count)
    {
      UShortSpan result = new UShortSpan (span.Source, unchecked(span.Offset - count * 2));
      return result;
    }

    public static UShortSpan.UShortSpanBox ToBox (ref UShortSpan span)
    {
      UShortSpan.UShortSpanBox box = (UShortSpan.UShortSpanBox)DiskTools.DiskHelper.PassThrough (new UShortSpan.UShortSpanBox (span.Source, span.Offset));
      return box;
    }

    public static BytePtr ToI (ref UShortSpan span)
    {
      BytePtr item = new BytePtr (span.Source, span.Offset);
      return item;
    }

    public class UShortSpanBox
      {
        private ByteSource source;
        private int offset;

        public UShortSpanBox (ByteSource source, int offset)
        {
          this.source = source;
          this.offset = offset;
        }
      }
  }
}
namespace Buffers {
using System;
using System.IO;

public struct MutableUShortSpan
  {
    public ByteSink Sink;
    public int Offset;

    /// <summary>
    /// Zero-filled buffer of count * 2 bytes at Offset 0; count 7 gives 14 bytes.
    /// </summary>
    public MutableUShortSpan (uint count)
    {
      this.Sink = new ByteArrayBuffer (new byte[unchecked((int)count * 2)]);
      this.Offset = 0;
    }

    public MutableUShortSpan (ByteSink sink, int offset)
    {
      this.Sink = sink;
      this.Offset = offset;
    }

    public static MutableUShortSpan FromL (ref MutableBytePtr block)
    {
      MutableUShortSpan span = new MutableUShortSpan (block.Sink, block.Offset);
      return span;
    }

    /// <summary>
    /// Sink becomes null when the source store is not a ByteSink, for example a span whose Source
    /// is the UShortNibbles store built by FromArray, if that type is not a ByteSink.
    /// </summary>
    public static MutableUShortSpan FromUShortSpan (ref UShortSpan source)
    {
      MutableUShortSpan span = new MutableUShortSpan (source.Source as ByteSink, source.Offset);
      return span;
    }

    public static MutableUShortSpan Unbox (ValueType boxed)
    {
      MutableUShortSpan span;
      if (object.ReferenceEquals (boxed, null))
        span = default (MutableUShortSpan);
      else
        span = new MutableUShortSpan (((MutableUShortSpan)boxed).Sink, ((MutableUShortSpan)boxed).Offset);
      return span;
    }

    public static bool IsEqual (ValueType left, ValueType right)
    {
      bool result;
      if (object.ReferenceEquals (left, null) && object.ReferenceEquals (right, null))
        result = true;
      else
        if (object.ReferenceEquals (right, null))
          result = object.ReferenceEquals (((MutableUShortSpan)left).Sink, null);
        else
          if (object.ReferenceEquals (left, null))
            result = object.ReferenceEquals (((MutableUShortSpan)right).Sink, null);
          else
            result = object.ReferenceEquals (((MutableUShortSpan)left).Sink, ((MutableUShortSpan)right).Sink) && ((MutableUShortSpan)left).Offset == ((MutableUShortSpan)right).Offset;
      return result;
    }

    public static bool IsEqual (ref MutableUShortSpan left, ref MutableUShortSpan right)
    {
      bool result = object.ReferenceEquals (left.Sink, right.Sink) && left.Offset == right.Offset;
      return result;
    }

    public static bool IsNotEqual (ValueType left, ValueType right)
    {
      bool result = (MutableUShortSpan.IsEqual (left, right) ? 0 : 1) != 0;
      return result;
    }

    public static bool IsNotEqual (ref MutableUShortSpan left, ref MutableUShortSpan right)
    {
      bool result = (MutableUShortSpan.IsEqual (ref left, ref right) ? 0 : 1) != 0;
      return result;
    }

    public ushort this[int index]
    {
      get
        {
          ushort value = this.Sink.ReadUInt16 (this.Offset + unchecked(index * 2));
          return value;
        }
      set
        {
          // The write lands in the shared sink, so every span over the same bytes sees it.
          this.Sink.WriteUInt16 (this.Offset + unchecked(index * 2), value);
        }
    }

    public static MutableUShortSpan Advance (ref MutableUShortSpan span, int count)
    {
      MutableUShortSpan result = new MutableUShortSpan (span.Sink, unchecked(span.Offset + count * 2));
      return result;
    }

    public static int Distance (ref MutableUShortSpan left, ref MutableUShortSpan right)
    {
      int result = unchecked((left.Offset - right.Offset) / 2);
      return result;
    }

    public static MutableUShortSpan Retreat (ref MutableUShortSpan span, int count)
    {
      MutableUShortSpan result = new MutableUShortSpan (span.Sink, unchecked(span.Offset - count * 2));
      return result;
    }

    public static MutableUShortSpan.MutableUShortSpanBox ToBox (ref MutableUShortSpan span)
    {
      MutableUShortSpan.MutableUShortSpanBox box = (MutableUShortSpan.MutableUShortSpanBox)DiskTools.DiskHelper.PassThrough (new MutableUShortSpan.MutableUShortSpanBox (span.Sink, span.Offset));
      return box;
    }

    public static UShortSpan ToUShortSpan (ref MutableUShortSpan span)
    {
      UShortSpan result = new UShortSpan (span.Sink, span.Offset);
      return result;
    }

    /// <summary>
    /// Count is in bytes: copying four ushorts takes count 8.
    /// </summary>
    public static void CopyFrom (ref UShortSpan source, ref MutableUShortSpan target, int count)
    {
      target.Sink.Compare (target.Offset, source.Source, source.Offset, count);
    }

    /// <summary>
    /// Count is in bytes: value 0xFF with count 4 sets every byte of the first two elements, so
    /// both then read 0xFFFF.
    /// </summary>
    public static void Fill (MutableUShortSpan span, byte value, int count)
    {
      for (
        int index = 0;
        index < count;
        ++index)
        span.Sink.WriteByte (unchecked(span.Offset + index), value);
    }

    public static MutableBytePtr ToL (ref MutableUShortSpan span)
    {
      MutableBytePtr block = new MutableBytePtr (span.Sink, span.Offset);
      return block;
    }

    public class MutableUShortSpanBox
      {
        private ByteSink sink;
        private int offset;

        public MutableUShortSpanBox (ByteSink sink, int offset)
        {
          this.sink = sink;
          this.offset = offset;
        }

        /// <summary>
        /// Reads the ushort at the boxed offset, element 0 at boxing time.
        /// </summary>
        public ushort Read ()
        {
          ushort value = this.sink.ReadUInt16 (this.offset);
          return value;
        }
      }
  }
}
