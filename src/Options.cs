/*
 * Holds option records the driver fills from host arguments: CreateOptions and OpenOptions come
 * from DiskHelper's packed-array initialisers, and WriteProgressState carries a progress callback
 * plus the chunk position during disk creation.
 */
using System;
using DiskTools;

namespace Buffers
{
  public class CreateOptions
  {
    public Object State;
    public Delegate Callback;
    public Delegate Completion;

    public static CreateOptions Identity(CreateOptions source)
    {
      return source;
    }

    /// <summary>
    /// Hands the field copy to DiskHelper.CopyFields with source first and this second, then
    /// returns this for chaining; Identity returns its argument unchanged.
    /// </summary>
    public CreateOptions AssignFrom(CreateOptions source)
    {
      DiskHelper.CopyFields(Identity(source), this);
      return this;
    }
  }

  public class OpenOptions
  {
    public Object State;
    public Delegate ProgressCallback;
    public Delegate ReadCallback;
    public Delegate WriteCallback;

    public static OpenOptions Identity(OpenOptions source)
    {
      return source;
    }

    public OpenOptions AssignFrom(OpenOptions source)
    {
      DiskHelper.CopyFields(Identity(source), this);
      return this;
    }
  }

  public class WriteProgressState
  {
    public ProgressCallback Callback;
    public Object State;
    /// <summary>
    /// Sector where the current chunk starts, set before each chunk query in CreateDiskCore.
    /// </summary>
    public UInt32 Offset;
    public UInt32 TotalSectors;
    public UInt32 Reserved;

    public static WriteProgressState Identity(WriteProgressState source)
    {
      return source;
    }

    public WriteProgressState AssignFrom(WriteProgressState source)
    {
      DiskHelper.CopyFields(Identity(source), this);
      return this;
    }
  }
}
