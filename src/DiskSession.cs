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
    public DataBlock BufferCache;

    /// <summary>
    /// Created on first use at 64 KiB, which is the size ExecuteReadChunks assumes, and reused
    /// after that.
    /// </summary>
    public DataBlock Buffer
    {
      get
      {
        if (DataBlock.aas(BufferCache, null))
        {
          DataBlock block = new DataBlock(65536u);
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
      DiskHelper.iy(Identity(source), this);
      return this;
    }
  }
}
