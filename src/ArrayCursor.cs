/*
 * Pairs a Slot array with an offset to mark a position in it; Advance and Next return moved
 * copies, CurrentRef and FirstItemRef return references into the shared array, and equality
 * compares array identity and offset.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Buffers
{

public struct ArrayCursor :
	ICursor
{

public Slot[] Items;
public int Offset;

public ArrayCursor(Slot[] items)
{
	Items = items;
	Offset = 0;
}

public ArrayCursor(Slot[] items, int offset)
{
	Items = items;
	Offset = offset;
}

public ArrayCursor(uint count)
{
	try
{
		// Any exception here, such as a count too large to allocate, is swallowed and leaves Items
		// null with Offset 0.
		Items = new Slot[(int)count];
}
	catch(Exception )
{
		Items = null;
}
	Offset = 0;
}

[SpecialName()]
public static ArrayCursor FromValue(ValueType value)
{
	ArrayCursor result;
	// A null box yields a cursor with no array; a box holding any other type throws on the cast.
	return ( ReferenceEquals(value,null) ? (result=(default(ArrayCursor))) : (result=new ArrayCursor(((ArrayCursor)value).Items,((ArrayCursor)value).Offset)));
}

[SpecialName()]
public static ref Slot FirstItemRef(ref ArrayCursor cursor)
{
	return ref cursor.Items[0];
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsEqual(ValueType left, ValueType right)
{
	// A null side equals a cursor whose Items is null, whatever its offset; otherwise both must
	// hold the same array object and the same offset.
	return ( (ReferenceEquals(left,null) && ReferenceEquals(right,null)) ? true : ( ReferenceEquals(right,null) ? (ReferenceEquals(((ArrayCursor)left).Items,null)) : ( ReferenceEquals(left,null) ? ReferenceEquals(((ArrayCursor)right).Items,null) : (ReferenceEquals(((ArrayCursor)left).Items,((ArrayCursor)right).Items) && ((ArrayCursor)left).Offset == ((ArrayCursor)right).Offset))));
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsEqual(ref ArrayCursor left, ref ArrayCursor right)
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
public static bool IsNotEqual(ref ArrayCursor left, ref ArrayCursor right)
{
	return !IsEqual(ref left,ref right);
}

[SpecialName()]
public static ArrayCursor Advance(ref ArrayCursor cursor, int step)
{
	return new ArrayCursor(cursor.Items,cursor.Offset + step);
}

public object GetItems()
{
	Slot[] items;
	return (items=Items);
}

public int GetOffset()
{
	return Offset;
}

/// <summary>
/// Takes the cursor by value, so only the returned copy moves forward by one.
/// </summary>
[SpecialName()]
public static ArrayCursor Next(ArrayCursor cursor)
{
	cursor.Offset = cursor.Offset + 1;
	return cursor;
}

[SpecialName()]
public static int Distance(ref ArrayCursor left, ref ArrayCursor right)
{
	return left.Offset - right.Offset;
}

[SpecialName()]
public static ref Slot CurrentRef(ref ArrayCursor cursor)
{
	return ref cursor.Items[cursor.Offset];
}




}
}
