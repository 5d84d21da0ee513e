/*
 * Holds a Record array and an offset as a position; the struct offers construction, unboxing,
 * equality, stepping, distance and element references, and its GetItems and GetOffset return the
 * two fields.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Buffers
{

public struct RecordCursor :
	ICursor
{

public Record[] Records;
public int Offset;

public RecordCursor(Record[] records)
{
	Records = records;
	Offset = 0;
}

public RecordCursor(Record[] records, int offset)
{
	Records = records;
	Offset = offset;
}

public RecordCursor(uint count)
{
	try
{
		// Any exception from the allocation is swallowed; the cursor then has null Records and
		// Offset 0.
		Records = new Record[(int)count];
}
	catch(Exception )
{
		Records = null;
}
	Offset = 0;
}

[SpecialName()]
public static RecordCursor FromValue(ValueType value)
{
	RecordCursor result;
	return ( ReferenceEquals(value,null) ? (result=(default(RecordCursor))) : (result=new RecordCursor(((RecordCursor)value).Records,((RecordCursor)value).Offset)));
}

[SpecialName()]
public static ref Record FirstRecordRef(ref RecordCursor cursor)
{
	// Returns a reference to element 0 regardless of Offset, so writes through it change the
	// array's first record.
	return ref cursor.Records[0];
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsEqual(ValueType left, ValueType right)
{
	// Both null gives true; one null gives true only when the other's Records is null; otherwise
	// arrays must be the same object and offsets equal.
	return ( (ReferenceEquals(left,null) && ReferenceEquals(right,null)) ? true : ( ReferenceEquals(right,null) ? (ReferenceEquals(((RecordCursor)left).Records,null)) : ( ReferenceEquals(left,null) ? ReferenceEquals(((RecordCursor)right).Records,null) : (ReferenceEquals(((RecordCursor)left).Records,((RecordCursor)right).Records) && ((RecordCursor)left).Offset == ((RecordCursor)right).Offset))));
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsEqual(ref RecordCursor left, ref RecordCursor right)
{
	return ReferenceEquals(left.Records,right.Records) && left.Offset == right.Offset;
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsNotEqual(ValueType left, ValueType right)
{
	return !IsEqual(left,right);
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsNotEqual(ref RecordCursor left, ref RecordCursor right)
{
	return !IsEqual(ref left,ref right);
}

[SpecialName()]
public static RecordCursor Advance(ref RecordCursor cursor, int step)
{
	return new RecordCursor(cursor.Records,cursor.Offset + step);
}

public object GetItems()
{
	Record[] records;
	return (records=Records);
}

public int GetOffset()
{
	return Offset;
}

[SpecialName()]
public static RecordCursor Next(RecordCursor cursor)
{
	cursor.Offset = cursor.Offset + 1;
	return cursor;
}

[SpecialName()]
public static int Distance(ref RecordCursor left, ref RecordCursor right)
{
	// Subtracts right from left regardless of which arrays the cursors hold.
	return left.Offset - right.Offset;
}

[SpecialName()]
public static ref Record CurrentRef(ref RecordCursor cursor)
{
	// Writes through the returned reference change the shared array seen by every cursor over it.
	return ref cursor.Records[cursor.Offset];
}




}
}
