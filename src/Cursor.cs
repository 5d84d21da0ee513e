using System;

namespace Buffers
{
  /// <summary>
  /// A position in an object array: the object[] member of the slice family.
  /// </summary>
  public struct ObjectSegment
  {
    public Object[] Items;
    public int Position;

    public ObjectSegment(Object[] items, int position)
    {
      Items = items;
      Position = position;
    }

    public static ObjectSegment FromValue(ValueType value)
    {
      if (ReferenceEquals(value, null))
        return default(ObjectSegment);
      ObjectSegment other = (ObjectSegment)value;
      return new ObjectSegment(other.Items, other.Position);
    }

    /// <summary>
    /// A null box equals a segment with no array; otherwise the same array at the same position.
    /// </summary>
    public static bool IsEqual(ValueType left, ValueType right)
    {
      if (ReferenceEquals(left, null) && ReferenceEquals(right, null))
        return true;
      if (ReferenceEquals(right, null))
        return ReferenceEquals(((ObjectSegment)left).Items, null);
      if (ReferenceEquals(left, null))
        return ReferenceEquals(((ObjectSegment)right).Items, null);
      return ReferenceEquals(((ObjectSegment)left).Items, ((ObjectSegment)right).Items) && ((ObjectSegment)left).Position == ((ObjectSegment)right).Position;
    }

    public static bool IsNotEqual(ValueType left, ValueType right)
    {
      return !IsEqual(left, right);
    }
  }

  /// <summary>
  /// A growable object list kept by DiskHelper's cursor helpers: RangeStart is the count and
  /// RangeEnd the capacity of Segment.
  /// </summary>
  public class Cursor
  {
    public ObjectSegment Segment;
    public uint RangeStart;
    public uint RangeEnd;

    public void Chain(Cursor source)
    {
      Segment = source.Segment;
      RangeStart = source.RangeStart;
      RangeEnd = source.RangeEnd;
    }
  }

  public interface ICursor
  {
    object GetItems();
    int GetOffset();
  }

  /// <summary>
  /// A byte store whose bytes can be block-copied straight from its backing array.
  /// </summary>
  public interface IByteSource
  {
    Array GetBackingArray();
  }

  // Element types of the cursors and slices; nothing reads their members.
  public struct Slot { }
  public struct Token { }
  public struct Record { }
  public struct Entry { }
  public struct de { }
  public struct dg { }
  public struct di { }
  public struct FrameHeader { }
}
