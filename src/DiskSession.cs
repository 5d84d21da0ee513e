/*
 * Holds one opened disk's library handles, its info, its last read or write error and a lazily
 * made transfer buffer; the driver's session methods cast their Object argument back to this
 * class.
 */
using System;
using DiskTools;

namespace Buffers
{
  public class DiskSession
  {
    public byte IsInitialized;
    public IntPtr ConnectionHandle;
    public IntPtr DiskHandle;
    public IntPtr InfoHandle;
    public DiskInfo Info;
    public UInt64 LastErrorCode;
    public MutableBytePtr BufferCache;

    public MutableBytePtr Buffer
    {
      get
      {
        // Created on first use with 65536u and reused by later calls.
        if (MutableBytePtr.IsEqual(BufferCache, null))
        {
          MutableBytePtr block = new MutableBytePtr(65536u);
          BufferCache = block;
        }
        return BufferCache;
      }
    }

    public static DiskSession Identity(DiskSession source)
    {
      return source;
    }

    public DiskSession AssignFrom(DiskSession source)
    {
      DiskHelper.CopyFields(Identity(source), this);
      return this;
    }
  }
}
