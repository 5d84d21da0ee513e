/*
 * Pairs a Frame array with an offset; the counting constructor gives every slot its own Frame, and
 * the FrameAt indexer reads or overwrites frames relative to the offset without replacing array
 * entries.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Buffers
{

public struct FrameCursor
{

public Frame[] Frames;
public int Offset;

public FrameCursor(Frame[] frames, int offset)
{
	Frames = frames;
	Offset = offset;
}

public FrameCursor(uint count)
{
	try
{
		Frames = new Frame[(int)count];
for (uint index = 0;index < count;++index)
{
			// Each slot gets a distinct Frame so the indexer setter has an object to copy into;
			// any exception leaves Frames null.
			Frames[(int)index] = new Frame();
}
}
	catch(Exception )
{
		Frames = null;
}
	Offset = 0;
}

[SpecialName()]
public static FrameCursor FromValue(ValueType value)
{
	FrameCursor result;
	return ( ReferenceEquals(value,null) ? (result=(default(FrameCursor))) : (result=new FrameCursor(((FrameCursor)value).Frames,((FrameCursor)value).Offset)));
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsEqual(ValueType left, ValueType right)
{
	return ( (ReferenceEquals(left,null) && ReferenceEquals(right,null)) ? true : ( ReferenceEquals(right,null) ? (ReferenceEquals(((FrameCursor)left).Frames,null)) : ( ReferenceEquals(left,null) ? ReferenceEquals(((FrameCursor)right).Frames,null) : (ReferenceEquals(((FrameCursor)left).Frames,((FrameCursor)right).Frames) && ((FrameCursor)left).Offset == ((FrameCursor)right).Offset))));
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsEqual(ref FrameCursor left, ref FrameCursor right)
{
	return ReferenceEquals(left.Frames,right.Frames) && left.Offset == right.Offset;
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsNotEqual(ValueType left, ValueType right)
{
	return !IsEqual(left,right);
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsNotEqual(ref FrameCursor left, ref FrameCursor right)
{
	return !IsEqual(ref left,ref right);
}

[IndexerName("FrameAt")]
public Frame this[int index]
{
	get
{
		Frame result;
		// Returns the Frame object itself, so changes made through it show up in the array.
		return result=Frames[this.Offset + index];
}
	set
{
// Copies the value's fields into the existing frame via Attach; the array keeps the same object,
// so every holder of it sees the new fields.
Frames[this.Offset + index].Attach(value);
}
}




}
}
