/*
 * Gives a position in a BytePtr array as an array plus offset; moves return new cursors,
 * references from CurrentRef and FirstItemRef write straight into the shared array, and GetItems
 * and GetOffset report the fields.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Buffers
{

/// <summary>
/// Cursor over a BytePtr array. The counting constructor leaves the elements at their default values.
/// </summary>
public struct ItemCursor :
	ICursor
{

public BytePtr[] Items;
public int Offset;

public ItemCursor(BytePtr[] items)
{
	Items = items;
	Offset = 0;
}

public ItemCursor(BytePtr[] items, int offset)
{
	Items = items;
	Offset = offset;
}

public ItemCursor(uint count)
{
	try
{
		Items = new BytePtr[(int)count];
}
	catch(Exception )
{
		Items = null;
}
	Offset = 0;
}

[SpecialName()]
public static ItemCursor FromValue(ValueType value)
{
	ItemCursor result;
	// Unboxes and copies both fields, so the result shares the original array; a null box gives
	// the default cursor with a null array.
	return ( ReferenceEquals(value,null) ? (result=(default(ItemCursor))) : (result=new ItemCursor(((ItemCursor)value).Items,((ItemCursor)value).Offset)));
}

[SpecialName()]
public static ref BytePtr FirstItemRef(ref ItemCursor cursor)
{
	return ref cursor.Items[0];
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsEqual(ValueType left, ValueType right)
{
	// Worked case: a boxed cursor with null Items and Offset 4 compared with null is equal, since
	// a null side only checks the other side's array.
	return ( (ReferenceEquals(left,null) && ReferenceEquals(right,null)) ? true : ( ReferenceEquals(right,null) ? (ReferenceEquals(((ItemCursor)left).Items,null)) : ( ReferenceEquals(left,null) ? ReferenceEquals(((ItemCursor)right).Items,null) : (ReferenceEquals(((ItemCursor)left).Items,((ItemCursor)right).Items) && ((ItemCursor)left).Offset == ((ItemCursor)right).Offset))));
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsEqual(ref ItemCursor left, ref ItemCursor right)
{
	return ReferenceEquals(left.Items,right.Items) && left.Offset == right.Offset;
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsNotEqual(ValueType left, ValueType right)
{
	return !IsEqual(left,right);
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsNotEqual(ref ItemCursor left, ref ItemCursor right)
{
	return !IsEqual(ref left,ref right);
}

[SpecialName()]
public static ItemCursor Advance(ref ItemCursor cursor, int step)
{
	// Step may be negative; there is no range check, so a bad offset surfaces only when indexing.
	return new ItemCursor(cursor.Items,cursor.Offset + step);
}

public object GetItems()
{
	BytePtr[] items;
	return (items=Items);
}

public int GetOffset()
{
	return Offset;
}

[SpecialName()]
public static ItemCursor Next(ItemCursor cursor)
{
	cursor.Offset = cursor.Offset + 1;
	return cursor;
}

[SpecialName()]
public static int Distance(ref ItemCursor left, ref ItemCursor right)
{
	// Ignores the arrays; offsets 10 and 4 give 6.
	return left.Offset - right.Offset;
}

[SpecialName()]
public static ref BytePtr CurrentRef(ref ItemCursor cursor)
{
	// An offset equal to the array length, a past-the-end position, throws here.
	return ref cursor.Items[cursor.Offset];
}




}
}
