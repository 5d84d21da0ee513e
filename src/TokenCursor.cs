/*
 * Holds a Token array and an offset so the pair marks a position; moves produce new cursors,
 * CurrentRef reads or writes the element at the offset, and equality checks array identity and
 * offset.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Buffers
{

public struct TokenCursor :
	ICursor
{

public Token[] Tokens;
public int Offset;

public TokenCursor(Token[] tokens)
{
	Tokens = tokens;
	Offset = 0;
}

public TokenCursor(Token[] tokens, int offset)
{
	Tokens = tokens;
	Offset = offset;
}

public TokenCursor(uint count)
{
	try
{
		// If allocation throws, Tokens stays null and the exception does not reach the caller.
		Tokens = new Token[(int)count];
}
	catch(Exception )
{
		Tokens = null;
}
	Offset = 0;
}

[SpecialName()]
public static TokenCursor FromValue(ValueType value)
{
	TokenCursor result;
	// A boxed value of any type other than TokenCursor makes the cast throw InvalidCastException.
	return ( ReferenceEquals(value,null) ? (result=(default(TokenCursor))) : (result=new TokenCursor(((TokenCursor)value).Tokens,((TokenCursor)value).Offset)));
}

[SpecialName()]
public static ref Token FirstTokenRef(ref TokenCursor cursor)
{
	return ref cursor.Tokens[0];
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsEqual(ValueType left, ValueType right)
{
	return ( (ReferenceEquals(left,null) && ReferenceEquals(right,null)) ? true : ( ReferenceEquals(right,null) ? (ReferenceEquals(((TokenCursor)left).Tokens,null)) : ( ReferenceEquals(left,null) ? ReferenceEquals(((TokenCursor)right).Tokens,null) : (ReferenceEquals(((TokenCursor)left).Tokens,((TokenCursor)right).Tokens) && ((TokenCursor)left).Offset == ((TokenCursor)right).Offset))));
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsEqual(ref TokenCursor left, ref TokenCursor right)
{
	return ReferenceEquals(left.Tokens,right.Tokens) && left.Offset == right.Offset;
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsNotEqual(ValueType left, ValueType right)
{
	// Negation of the boxed IsEqual, so its null rules apply here too.
	return !IsEqual(left,right);
}

[SpecialName()]
[return: MarshalAs(UnmanagedType.U1)]
public static bool IsNotEqual(ref TokenCursor left, ref TokenCursor right)
{
	return !IsEqual(ref left,ref right);
}

[SpecialName()]
public static TokenCursor Advance(ref TokenCursor cursor, int step)
{
	// The new cursor shares the same Tokens array; only the offset differs, by step.
	return new TokenCursor(cursor.Tokens,cursor.Offset + step);
}

public object GetItems()
{
	Token[] tokens;
	return (tokens=Tokens);
}

public int GetOffset()
{
	return Offset;
}

[SpecialName()]
public static TokenCursor Next(TokenCursor cursor)
{
	cursor.Offset = cursor.Offset + 1;
	// The parameter is a copy, so the caller's cursor keeps its old offset.
	return cursor;
}

[SpecialName()]
public static int Distance(ref TokenCursor left, ref TokenCursor right)
{
	return left.Offset - right.Offset;
}

[SpecialName()]
public static ref Token CurrentRef(ref TokenCursor cursor)
{
	// A null Tokens throws NullReferenceException; an offset outside the array throws
	// IndexOutOfRangeException.
	return ref cursor.Tokens[cursor.Offset];
}




}
}
