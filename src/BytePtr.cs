/*
 * Two pointer structs act as byte pointers over buffer objects. BytePtr reads through a ByteSource
 * and MutableBytePtr writes through a ByteSink, and each pairs its buffer with an int offset.
 * Advance and Distance only add to or subtract offsets and check no bounds. Byte access,
 * comparison, copying and stream transfer are handed to the buffer object at the pointer's offset.
 * In the boxed comparisons a null box stands for a pointer with no buffer. MutableBytePtr converts
 * to and from BytePtr, so a writable buffer can be passed to read-only code.
 */
namespace Buffers {
using System;
using System.IO;

/// <summary>
/// Read-only byte pointer: a ByteSource and a byte offset, the stride-1 member of the span family.
/// Two pointers are equal only when they share the same source instance and the same offset.
/// </summary>
public struct BytePtr
  {
    /// <summary>
    /// A null Source marks a pointer with no buffer. Every read below calls a method on it, so
    /// reading through such a pointer throws NullReferenceException.
    /// </summary>
    public ByteSource Source;
    public int Offset;

    public BytePtr (ByteSource source, int offset)
    {
      this.Source = source;
      this.Offset = offset;
    }

    /// <summary>
    /// A null box gives the default pointer, with a null Source and Offset 0. Any other box must
    /// hold a BytePtr, because the unboxing cast throws otherwise.
    /// </summary>
    public static BytePtr FromValue (ValueType boxed)
    {
      BytePtr ptr;
      if (object.ReferenceEquals (boxed, null))
        ptr = default (BytePtr);
      else
        ptr = new BytePtr (((BytePtr)boxed).Source, ((BytePtr)boxed).Offset);
      return ptr;
    }

    /// <summary>
    /// A null box acts as the null pointer. It equals any box whose Source is null, whatever its
    /// Offset, so a pointer with a null Source and Offset 7 equals null. Two non-null pointers must
    /// share the same source instance, not merely equal bytes, and the same offset.
    /// </summary>
    public static bool IsEqual (ValueType left, ValueType right)
    {
      bool result;
      if (object.ReferenceEquals (left, null) && object.ReferenceEquals (right, null))
        result = true;
      else
        if (object.ReferenceEquals (right, null))
          result = object.ReferenceEquals (((BytePtr)left).Source, null);
        else
          if (object.ReferenceEquals (left, null))
            result = object.ReferenceEquals (((BytePtr)right).Source, null);
          else
            result = object.ReferenceEquals (((BytePtr)left).Source, ((BytePtr)right).Source) && ((BytePtr)left).Offset == ((BytePtr)right).Offset;
      return result;
    }

    public static bool IsEqual (ref BytePtr left, ref BytePtr right)
    {
      bool result = object.ReferenceEquals (left.Source, right.Source) && left.Offset == right.Offset;
      return result;
    }

    /// <summary>
    /// This is the negation of the boxed IsEqual, so a null box is not unequal to a pointer that
    /// has no source.
    /// </summary>
    public static bool IsNotEqual (ValueType left, ValueType right)
    {
      bool result = (BytePtr.IsEqual (left, right) ? 0 : 1) != 0;
      return result;
    }

    public static bool IsNotEqual (ref BytePtr left, ref BytePtr right)
    {
      bool result = (BytePtr.IsEqual (ref left, ref right) ? 0 : 1) != 0;
      return result;
    }


    /// <summary>
    /// The offset wraps instead of throwing: Offset int.MaxValue advanced by 1 gives int.MinValue.
    /// A negative count moves backwards, and the source stays the same instance.
    /// </summary>
    public static BytePtr Advance (ref BytePtr ptr, int count)
    {
      BytePtr result = new BytePtr (ptr.Source, unchecked(ptr.Offset + count));
      return result;
    }

    /// <summary>
    /// Only the offsets are subtracted, and nothing checks that both pointers share a source.
    /// Offsets 10 and 4 give 6 bytes.
    /// </summary>
    public static int Distance (ref BytePtr left, ref BytePtr right)
    {
      int result = unchecked(left.Offset - right.Offset);
      return result;
    }

    /// <summary>
    /// Compares count bytes as unsigned values and gives -1, 0 or 1.
    /// </summary>
    public static int Compare (ref BytePtr left, ref BytePtr right, int count)
    {
      int result = left.Source.Compare (left.Offset, right.Source, right.Offset, count);
      return result;
    }

    /// <summary>
    /// The box is built from the pointer's source and offset at the time of the call. Its ReadByte
    /// reads the byte at that offset.
    /// </summary>
    public static BytePtr.BytePtrBox Deref (ref BytePtr ptr)
    {
      BytePtr.BytePtrBox box = (BytePtr.BytePtrBox)DiskTools.DiskHelper.PassThrough (new BytePtr.BytePtrBox (ptr.Source, ptr.Offset));
      return box;
    }

    public void WriteTo (Stream stream, int count)
    {
      this.Source.WriteTo (stream, this.Offset, count);
    }

    public class BytePtrBox
      {
        private ByteSource source;
        private int offset;

        public BytePtrBox (ByteSource source, int offset)
        {
          this.source = source;
          this.offset = offset;
        }

        public byte ReadByte ()
        {
          byte value = this.source.ReadByte (this.offset);
          return value;
        }
      }
  }
}
namespace Buffers {
using System;
using System.IO;

/// <summary>
/// Writable byte pointer over a ByteSink, with the same equality rule as BytePtr.
/// </summary>
public struct MutableBytePtr
  {
    public ByteSink Sink;
    public int Offset;

    /// <summary>
    /// Allocates count zeroed bytes starting at offset 0. When the allocation fails the Sink stays
    /// null, which IsEqual (ptr, null) reports.
    /// </summary>
    public MutableBytePtr (uint count)
    {
      // A struct constructor must assign every field before it ends. Assigning default first
      // leaves Offset at 0, and Sink null if the allocation throws.
      this = default (MutableBytePtr);
      try
        {
          this.Sink = new ByteArrayBuffer (new byte[count]);
        }
      catch (Exception)
        {
          this.Sink = null;
        }
    }

    public MutableBytePtr (ByteSink sink, int offset)
    {
      this.Sink = sink;
      this.Offset = offset;
    }

    /// <summary>
    /// Becomes a pointer with a null Sink when the source is not a ByteSink.
    /// </summary>
    public static MutableBytePtr FromReadOnly (ref BytePtr source)
    {
      MutableBytePtr ptr = new MutableBytePtr (source.Source as ByteSink, source.Offset);
      return ptr;
    }

    /// <summary>
    /// Same rule as BytePtr.FromValue, applied to a boxed MutableBytePtr.
    /// </summary>
    public static MutableBytePtr FromValue (ValueType boxed)
    {
      MutableBytePtr ptr;
      if (object.ReferenceEquals (boxed, null))
        ptr = default (MutableBytePtr);
      else
        ptr = new MutableBytePtr (((MutableBytePtr)boxed).Sink, ((MutableBytePtr)boxed).Offset);
      return ptr;
    }

    /// <summary>
    /// Mirrors BytePtr.IsEqual. A null box equals a pointer whose Sink is null, and otherwise both
    /// the sink instance and the offset must match.
    /// </summary>
    public static bool IsEqual (ValueType left, ValueType right)
    {
      bool result;
      if (object.ReferenceEquals (left, null) && object.ReferenceEquals (right, null))
        result = true;
      else
        if (object.ReferenceEquals (right, null))
          result = object.ReferenceEquals (((MutableBytePtr)left).Sink, null);
        else
          if (object.ReferenceEquals (left, null))
            result = object.ReferenceEquals (((MutableBytePtr)right).Sink, null);
          else
            result = object.ReferenceEquals (((MutableBytePtr)left).Sink, ((MutableBytePtr)right).Sink) && ((MutableBytePtr)left).Offset == ((MutableBytePtr)right).Offset;
      return result;
    }

    public static bool IsEqual (ref MutableBytePtr left, ref MutableBytePtr right)
    {
      bool result = object.ReferenceEquals (left.Sink, right.Sink) && left.Offset == right.Offset;
      return result;
    }

    public static bool IsNotEqual (ValueType left, ValueType right)
    {
      bool result = (MutableBytePtr.IsEqual (left, right) ? 0 : 1) != 0;
      return result;
    }

    public static bool IsNotEqual (ref MutableBytePtr left, ref MutableBytePtr right)
    {
      bool result = (MutableBytePtr.IsEqual (ref left, ref right) ? 0 : 1) != 0;
      return result;
    }


    /// <summary>
    /// Uses the same wrapping offset arithmetic as BytePtr.Advance, and the result refers to the
    /// same sink instance.
    /// </summary>
    public static MutableBytePtr Advance (ref MutableBytePtr ptr, int count)
    {
      MutableBytePtr result = new MutableBytePtr (ptr.Sink, unchecked(ptr.Offset + count));
      return result;
    }

    /// <summary>
    /// The sink serves as the source of the result, so the read-only pointer sees the same bytes,
    /// including anything written later through this pointer.
    /// </summary>
    public static BytePtr AsReadOnly (ref MutableBytePtr ptr)
    {
      BytePtr result = new BytePtr (ptr.Sink, ptr.Offset);
      return result;
    }

    /// <summary>
    /// Copies count bytes; overlapping ranges in one sink are handled by ByteSink.Compare.
    /// </summary>
    public static void Copy (ref BytePtr source, ref MutableBytePtr target, int count)
    {
      // The target sink and offset are passed first and the source second, the reverse of this
      // method's parameter order.
      target.Sink.Compare (target.Offset, source.Source, source.Offset, count);
    }

    public int ReadFrom (Stream stream, int count)
    {
      int result = this.Sink.ReadFrom (stream, this.Offset, count);
      return result;
    }
  }
}
