/*
 * Marks a position in an Entry array by holding the array and an offset, and offers the same
 * moves, comparisons and element references as the other array cursors; GetItems and GetOffset
 * expose the two fields, typed as object and int.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Buffers
{

public struct EntryCursor :
	ICursor
{

public Entry[] Entries;
public int Offset;

public EntryCursor(Entry[] entries)
{
	Entries = entries;
	Offset = 0;
}

public EntryCursor(Entry[] entries, int offset)
{
	Entries = entries;
	Offset = offset;
}

public EntryCursor(uint count)
{
	try
{
		// A failed allocation is caught and leaves Entries null rather than throwing, so callers
		// get a cursor with no array.
		Entries = new Entry[(int)count];
}
	catch(Exception )
{
		Entries = null;
}
	Offset = 0;
}

[SpecialName()]
public static EntryCursor FromValue(ValueType value)
{
	EntryCursor result;
	return ( ReferenceEquals(value,null) ? (result=(default(EntryCursor))) : (result=new EntryCursor(((EntryCursor)value).Entries,((EntryCursor)value).Offset)));
}

[SpecialName()]
public static ref Entry FirstEntryRef(ref EntryCursor cursor)
{
	// Always element 0, ignoring Offset; an empty array throws IndexOutOfRangeException.
	return ref cursor.Entries[0];
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsEqual(ValueType left, ValueType right)
{
	return ( (ReferenceEquals(left,null) && ReferenceEquals(right,null)) ? true : ( ReferenceEquals(right,null) ? (ReferenceEquals(((EntryCursor)left).Entries,null)) : ( ReferenceEquals(left,null) ? ReferenceEquals(((EntryCursor)right).Entries,null) : (ReferenceEquals(((EntryCursor)left).Entries,((EntryCursor)right).Entries) && ((EntryCursor)left).Offset == ((EntryCursor)right).Offset))));
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsEqual(ref EntryCursor left, ref EntryCursor right)
{
	// Arrays compare by reference, so two distinct arrays with equal contents still make the
	// cursors unequal.
	return ReferenceEquals(left.Entries,right.Entries) && left.Offset == right.Offset;
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsNotEqual(ValueType left, ValueType right)
{
	return !IsEqual(left,right);
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsNotEqual(ref EntryCursor left, ref EntryCursor right)
{
	return !IsEqual(ref left,ref right);
}

[SpecialName()]
public static EntryCursor Advance(ref EntryCursor cursor, int step)
{
	return new EntryCursor(cursor.Entries,cursor.Offset + step);
}

public object GetItems()
{
	Entry[] entries;
	return (entries=Entries);
}

public int GetOffset()
{
	return Offset;
}

[SpecialName()]
public static EntryCursor Next(EntryCursor cursor)
{
	// Changes only the local copy passed in; the caller must use the returned cursor.
	cursor.Offset = cursor.Offset + 1;
	return cursor;
}

[SpecialName()]
public static int Distance(ref EntryCursor left, ref EntryCursor right)
{
	// Only offsets are subtracted, with no check that both cursors share an array; offsets 3 and 7
	// give -4.
	return left.Offset - right.Offset;
}

[SpecialName()]
public static ref Entry CurrentRef(ref EntryCursor cursor)
{
	return ref cursor.Entries[cursor.Offset];
}




}
}
