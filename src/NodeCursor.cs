/*
 * Pairs an array of WriteProgressState objects with an offset; the counting constructor creates
 * every element, Advance returns shifted copies, and the NodeAt indexer reads or updates elements
 * relative to the offset.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Buffers
{

public struct NodeCursor
{

public WriteProgressState[] Nodes;
public int Offset;

public NodeCursor(WriteProgressState[] nodes, int offset)
{
	Nodes = nodes;
	Offset = offset;
}

public NodeCursor(uint count)
{
	try
{
		Nodes = new WriteProgressState[(int)count];
// Fills each slot with a new object; an exception at any step discards the array and leaves Nodes
// null.
for (uint index = 0;index < count;++index)
{
			Nodes[(int)index] = new WriteProgressState();
}
}
	catch(Exception )
{
		Nodes = null;
}
	Offset = 0;
}

[SpecialName()]
public static NodeCursor FromValue(ValueType value)
{
	NodeCursor result;
	// The copy shares the boxed cursor's array.
	return ( ReferenceEquals(value,null) ? (result=(default(NodeCursor))) : (result=new NodeCursor(((NodeCursor)value).Nodes,((NodeCursor)value).Offset)));
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsEqual(ValueType left, ValueType right)
{
	return ( (ReferenceEquals(left,null) && ReferenceEquals(right,null)) ? true : ( ReferenceEquals(right,null) ? (ReferenceEquals(((NodeCursor)left).Nodes,null)) : ( ReferenceEquals(left,null) ? ReferenceEquals(((NodeCursor)right).Nodes,null) : (ReferenceEquals(((NodeCursor)left).Nodes,((NodeCursor)right).Nodes) && ((NodeCursor)left).Offset == ((NodeCursor)right).Offset))));
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsEqual(ref NodeCursor left, ref NodeCursor right)
{
	// Same array object and same offset; contents are never compared.
	return ReferenceEquals(left.Nodes,right.Nodes) && left.Offset == right.Offset;
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsNotEqual(ValueType left, ValueType right)
{
	return !IsEqual(left,right);
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsNotEqual(ref NodeCursor left, ref NodeCursor right)
{
	return !IsEqual(ref left,ref right);
}

[SpecialName()]
public static NodeCursor Advance(ref NodeCursor cursor, int step)
{
	return new NodeCursor(cursor.Nodes,cursor.Offset + step);
}

[IndexerName("NodeAt")]
public WriteProgressState this[int index]
{
	get
{
		WriteProgressState result;
		// With Offset 1, index 0 reads Nodes[1]; a negative index is allowed while the sum stays
		// in range.
		return result=Nodes[this.Offset + index];
}
	set
{
// Updates the stored element with AssignFrom rather than replacing the array entry.
Nodes[this.Offset + index].AssignFrom(value);
}
}




}
}
