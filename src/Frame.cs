/*
 * Holds a header, lazily made byte storage, a length, a tag and a context cursor; Attach copies
 * another frame's fields into this one and returns it.
 */
using System;
using System.Runtime.CompilerServices;

namespace Buffers
{

public class Frame
{

public FrameHeader Header;
public MutableBytePtr Storage;
public uint Length;
public object Tag;
public readonly Cursor Context;

public MutableBytePtr Buffer
{
	get
{
		MutableBytePtr block;
		// A block judged null by MutableBytePtr.IsEqual is created here and kept in Storage.
		return ( MutableBytePtr.IsEqual((ValueType)Storage,(ValueType)null) ? (block=Storage=new MutableBytePtr(520U)) : (block=Storage));
}
}

[SpecialName()]
public static Frame Self(Frame frame)
{
	Frame result;
	return result=frame;
}

[SpecialName()]
public Frame Attach(Frame source)
{
	Frame result;
	DiskTools.DiskHelper.CopyFields(Self(source),this);
	return result=this;
}

public Frame()
{
	Header=default(FrameHeader);
	Storage=default(MutableBytePtr);
	Length=0;
	Tag=null;
	Context=new Cursor();
}




}
}
