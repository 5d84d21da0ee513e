using System;
using System.Runtime.InteropServices;
using DiskTools;

namespace Buffers
{
  /// <summary>
  /// Cylinders, heads and sectors per track, as VDDK reports them.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct InfoGeometry
  {
    public UInt32 Cylinders;
    public UInt32 Heads;
    public UInt32 Sectors;
  }

  /// <summary>
  /// Managed copy of VDDK's disk info block, in its native layout so that Marshal.PtrToStructure
  /// can fill it: PhysGeometry is the physical geometry and AdapterType the adapter type (1 IDE,
  /// 2 BusLogic, 3 LSI Logic).
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class DiskInfo
  {
    public InfoGeometry BiosGeometry;
    public InfoGeometry PhysGeometry;
    public UInt64 Capacity;
    public Int32 AdapterType;
    public Int32 NumLinks;
    public IntPtr ParentFileNameHint;
    public IntPtr Uuid;
  }

  /// <summary>
  /// Total sectors, heads, sectors per track and sector size, in the order of the host's uint[4]
  /// geometry.
  /// </summary>
  public struct DiskGeometry
  {
    public UInt32 TotalSectors;
    public UInt32 Heads;
    public UInt32 SectorsPerTrack;
    public UInt32 SectorSize;
  }

  /// <summary>
  /// VDDK's create parameters: disk type, adapter type, hardware version and capacity in sectors.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct CreateParams
  {
    public Int32 DiskType;
    public Int32 AdapterType;
    public UInt16 HwVersion;
    public UInt64 Capacity;
  }

  /// <summary>
  /// The values behind the option indices. Index 0 is the default everywhere.
  /// </summary>
  public static class CloneTables
  {
    // Monolithic sparse, monolithic flat, split sparse, split flat.
    public static readonly Int32[] DiskTypes = { 1, 2, 3, 4 };
    // IDE, SCSI BusLogic, SCSI LSI Logic.
    public static readonly Int32[] AdapterTypes = { 1, 2, 3 };
    // Workstation 5 / ESX 3, Workstation 6, ESX 4.
    public static readonly UInt16[] HwVersions = { 4, 6, 7 };
  }

  /// <summary>
  /// Indices into CloneTables chosen in the options dialog.
  /// </summary>
  public class DiskOptions
  {
    public UInt32 DiskType;
    public UInt32 AdapterType;
    public UInt32 HwVersion;

    public void CopyFrom(DiskOptions source)
    {
      DiskHelper.CopyFields(source, this);
    }
  }

  /// <summary>
  /// What the clone dialog needs: the host's callback and state, and the source disk.
  /// </summary>
  public class CloneRequest
  {
    public QueryCallback Callback;
    public Object State;
    public String Path;
    public IntPtr Connection;
    public DiskInfo Info;
    public Int32 Result;

    public void CopyFrom(CloneRequest source)
    {
      DiskHelper.CopyFields(source, this);
    }
  }

  /// <summary>
  /// One clone job, handed by the clone dialog to the host and on to DiskHelper.CloneDisk.
  /// </summary>
  public class CloneContext
  {
    public String SourcePath;
    public IntPtr SourceConnection;
    public String DestPath;
    public IntPtr DestConnection;
    public DiskInfo SourceInfo;
    public DiskOptions Settings;
    public UInt64 ErrorCode;
  }

  /// <summary>
  /// Connection settings edited by the connect dialog. A new one is a local connection.
  /// </summary>
  public class ConnectSettings
  {
    public Byte IsLocal = 1;
    public Int32 CredType = 1;
    public String VmxSpec;
    public String ServerName;
    public String Thumbprint;
    public String UserName;
    public String Password;
    public String Cookie;
    public String SessionUserName;
    public String SessionKey;
    public UInt32 Port = 443;

    public void CopyFrom(ConnectSettings source)
    {
      DiskHelper.CopyFields(source, this);
    }
  }

  public struct UidPasswdCreds
  {
    public String UserName;
    public String Password;
  }

  public struct SessionIdCreds
  {
    public String Cookie;
    public String UserName;
    public String Key;
  }

  public struct UidPasswdCredUnion
  {
    public UidPasswdCreds UidPasswd;
  }

  public struct SessionIdCredUnion
  {
    public SessionIdCreds SessionId;
  }

  /// <summary>
  /// VDDK's connect parameters with user name and password credentials (CredType 1).
  /// </summary>
  public struct UidPasswdConnectParams
  {
    public String VmxSpec;
    public String ServerName;
    public String Thumbprint;
    public Int32 PrivateUse;
    public Int32 CredType;
    public UidPasswdCredUnion Creds;
    public UInt32 Port;
  }

  /// <summary>
  /// VDDK's connect parameters with session id credentials (CredType 2).
  /// </summary>
  public struct SessionIdConnectParams
  {
    public String VmxSpec;
    public String ServerName;
    public String Thumbprint;
    public Int32 PrivateUse;
    public Int32 CredType;
    public SessionIdCredUnion Creds;
    public UInt32 Port;
  }

  public struct BlockIterator64
  {
    public UInt32 BlockSize;
    public UInt64 Start;
    public UInt64 Total;
    public UInt32 BlockIndex;
    public UInt32 BlockOffset;
    public UInt32 Count;
    public UInt64 Remaining;
  }

  public struct BlockIterator32
  {
    public UInt32 BlockSize;
    public UInt32 Start;
    public UInt32 Total;
    public UInt32 BlockIndex;
    public UInt32 BlockOffset;
    public UInt32 Count;
    public UInt32 Remaining;
  }

  public struct ChunkIterator64
  {
    public UInt32 Index;
    public UInt64 Completed;
    public UInt64 Total;
    public UInt64 Remaining;
    public UInt32 MaxCount;
    public UInt32 Count;
  }

  public struct ChunkIterator32
  {
    public UInt32 Index;
    public UInt32 Completed;
    public UInt32 Total;
    public UInt32 Remaining;
    public UInt32 MaxCount;
    public UInt32 Count;
  }

  public delegate Byte ProgressCallback(UInt32 current, UInt32 total, Object state);
  public delegate Byte ProgressNotify(UInt32 value, Object state);
  public delegate Byte ReadBlocksFunc(Object context, UInt64 startBlock, UInt32 count, MutableBytePtr buffer);
  public delegate Byte WriteBlocksFunc(Object context, UInt64 startBlock, UInt32 count, BytePtr buffer);
  public delegate Int32 SectorReader(Object context, Int64 start, UInt32 count, MutableBytePtr buffer);
  public delegate Int32 QueryCallback(Object state, Object owner, Object cloneFunction, Object cloneArgs);
  public delegate Int32 CloneCallback(Object cloneArgs, Object progress, Object progressState);
  public delegate Byte NodeList(UInt64 first, UInt64 second, Object state);
  public delegate Int32 InvokeHandler(CallbackEvent callback, Object argument, Object state);
  public delegate Int32 CallbackEvent(Object argument);
  public delegate SByte ProgressFunc(Object data, Int32 percent);
}
