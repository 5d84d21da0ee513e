/*
 * Pairs an array of ValueSlot elements with an offset; the counting constructor fills every
 * element, and the SlotAt indexer reads or updates elements relative to the offset, so cursors
 * sharing one array work on the same elements.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Buffers
{

public struct BlockCursor
{

public ValueSlot[] Slots;
public int Offset;

public BlockCursor(ValueSlot[] slots, int offset)
{
	Slots = slots;
	Offset = offset;
}

public BlockCursor(uint count)
{
	try
{
		// If allocation or any element constructor throws, the whole array is dropped and Slots is
		// null, even when some elements were already made.
		Slots = new ValueSlot[(int)count];
for (uint index = 0;index < count;++index)
{
			Slots[(int)index] = new ValueSlot();
}
}
	catch(Exception )
{
		Slots = null;
}
	Offset = 0;
}

[SpecialName()]
public static BlockCursor FromValue(ValueType value)
{
	BlockCursor result;
	return ( ReferenceEquals(value,null) ? (result=(default(BlockCursor))) : (result=new BlockCursor(((BlockCursor)value).Slots,((BlockCursor)value).Offset)));
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsEqual(ValueType left, ValueType right)
{
	return ( (ReferenceEquals(left,null) && ReferenceEquals(right,null)) ? true : ( ReferenceEquals(right,null) ? (ReferenceEquals(((BlockCursor)left).Slots,null)) : ( ReferenceEquals(left,null) ? ReferenceEquals(((BlockCursor)right).Slots,null) : (ReferenceEquals(((BlockCursor)left).Slots,((BlockCursor)right).Slots) && ((BlockCursor)left).Offset == ((BlockCursor)right).Offset))));
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsEqual(ref BlockCursor left, ref BlockCursor right)
{
	return ReferenceEquals(left.Slots,right.Slots) && left.Offset == right.Offset;
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsNotEqual(ValueType left, ValueType right)
{
	return !IsEqual(left,right);
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsNotEqual(ref BlockCursor left, ref BlockCursor right)
{
	return !IsEqual(ref left,ref right);
}

[SpecialName()]
public static BlockCursor Advance(ref BlockCursor cursor, int step)
{
	// No bounds check: Offset may go negative or past the end, and only a later indexing fails.
	return new BlockCursor(cursor.Slots,cursor.Offset + step);
}

[IndexerName("SlotAt")]
public ValueSlot this[int index]
{
	get
{
		ValueSlot result;
		// The index is relative to Offset: with Offset 2, index 3 reads Slots[5].
		return result=Slots[this.Offset + index];
}
	set
{
// Updates the stored element through its Attach instead of replacing the array entry.
Slots[this.Offset + index].Attach(value);
}
}




}
}
