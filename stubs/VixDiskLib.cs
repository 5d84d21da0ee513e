// Stand-in for VMware's Virtual Disk Development Kit (VDDK, vixDiskLib), which can't be had here.
// It offers only the VixDiskLib_* calls the plug-in makes, in the shapes its callers use, and does
// their work on local files: a disk is a VMDK text descriptor beside one flat extent file
// "<name>-flat.vmdk" that holds the sectors. A vCenter/ESX server is not rebuilt: a remote
// connection with a server name and credentials serves local paths. Error codes are VDDK's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Buffers
{
  /// <summary>
  /// Keeps each connection and open disk as an object in a locked table, and the counter key of
  /// that table serves as the IntPtr handle. A disk's descriptor is parsed once at open, and its
  /// flat extent is read and written at sector times 512. Open handles only flat disks: a
  /// descriptor without an "RW n FLAT" extent line is rejected as DiskInvalid, while VDDK also
  /// opens sparse VMDKs. Create and Clone both go through CreateDisk, which always writes a
  /// preallocated flat extent.
  /// </summary>
  internal static class Module
  {
    private const UInt64 Fail = 1, FileNotFound = 4, NotSupported = 6, FileError = 7, Cancelled = 10,
      FileReadOnly = 11, FileAlreadyExists = 12, DiskInvalid = 16000, DiskOutOfRange = 16007,
      InvalidConnection = 16054, CannotConnectToHost = 18000;
    private const UInt32 OpenReadOnly = 4;
    private const int SectorSize = 512;

    private static readonly String[] CreateTypes = { "monolithicSparse", "monolithicFlat", "twoGbMaxExtentSparse", "twoGbMaxExtentFlat" };
    private static readonly String[] AdapterNames = { "ide", "buslogic", "lsilogic" };
    private static readonly Dictionary<UInt64, String> Messages = new Dictionary<UInt64, String>
    {
      { Fail, "The operation failed." },
      { FileNotFound, "The disk file could not be found." },
      { NotSupported, "This operation is not supported on this connection." },
      { FileError, "The disk file could not be read or written." },
      { Cancelled, "The operation was cancelled." },
      { FileReadOnly, "The disk was opened read-only." },
      { FileAlreadyExists, "A disk file of that name already exists." },
      { DiskInvalid, "The file is not a valid virtual disk." },
      { DiskOutOfRange, "The sectors lie beyond the end of the disk." },
      { InvalidConnection, "The connection is not valid." },
      { CannotConnectToHost, "Cannot connect to the host." },
    };

    private class Connection
    {
      public bool Remote;
    }

    private class Disk
    {
      public String Path;
      public bool ReadOnly;
      public Descriptor Descriptor;
    }

    /// <summary>
    /// The descriptor of one disk: its type, size, extent file and "ddb." keys, in file order.
    /// </summary>
    private class Descriptor
    {
      public String CreateType;
      public UInt64 Capacity;
      public String Extent;
      public List<KeyValuePair<String, String>> Keys = new List<KeyValuePair<String, String>>();

      public String Get(String key)
      {
        foreach (KeyValuePair<String, String> pair in Keys)
          if (pair.Key == key)
            return pair.Value;
        return null;
      }

      public void Set(String key, String value)
      {
        int index = Keys.FindIndex(pair => pair.Key == key);
        if (index < 0)
          Keys.Add(new KeyValuePair<String, String>(key, value));
        else
          Keys[index] = new KeyValuePair<String, String>(key, value);
      }

      public UInt32 GetNumber(String key)
      {
        UInt32 value;
        UInt32.TryParse(Get(key), out value);
        return value;
      }

      public static Descriptor Load(String path)
      {
        Descriptor descriptor = new Descriptor();
        foreach (String line in File.ReadAllLines(path))
        {
          Match match;
          if ((match = Regex.Match(line, "^createType=\"([^\"]*)\"")).Success)
            descriptor.CreateType = match.Groups[1].Value;
          else if ((match = Regex.Match(line, "^RW (\\d+) FLAT \"([^\"]+)\" 0")).Success)
          {
            descriptor.Capacity = UInt64.Parse(match.Groups[1].Value);
            descriptor.Extent = match.Groups[2].Value;
          }
          else if ((match = Regex.Match(line, "^ddb\\.(\\S+) = \"([^\"]*)\"")).Success)
            descriptor.Set(match.Groups[1].Value, match.Groups[2].Value);
        }
        return descriptor.Extent == null ? null : descriptor;
      }

      public void Save(String path)
      {
        StringBuilder text = new StringBuilder();
        text.Append("# Disk DescriptorFile\nversion=1\nCID=fffffffe\nparentCID=ffffffff\n");
        text.Append("createType=\"").Append(CreateType).Append("\"\n\n# Extent description\n");
        text.Append("RW ").Append(Capacity).Append(" FLAT \"").Append(Extent).Append("\" 0\n\n# The Disk Data Base\n#DDB\n\n");
        foreach (KeyValuePair<String, String> pair in Keys)
          text.Append("ddb.").Append(pair.Key).Append(" = \"").Append(pair.Value).Append("\"\n");
        File.WriteAllText(path, text.ToString());
      }
    }

    private static readonly Object Gate = new Object();
    private static readonly Dictionary<Int64, Object> Handles = new Dictionary<Int64, Object>();
    private static Int64 nextHandle = 1;
    private static int initCount;

    private static IntPtr NewHandle(Object value)
    {
      lock (Gate)
      {
        Int64 id = nextHandle++;
        Handles[id] = value;
        return new IntPtr(id);
      }
    }

    private static T Find<T>(IntPtr handle) where T : class
    {
      lock (Gate)
      {
        Object value;
        Handles.TryGetValue(handle.ToInt64(), out value);
        return value as T;
      }
    }

    private static void Drop(IntPtr handle)
    {
      lock (Gate)
        Handles.Remove(handle.ToInt64());
    }

    private static String ExtentPath(String descriptorPath, Descriptor descriptor)
    {
      return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(descriptorPath)), descriptor.Extent);
    }

    public static UInt64 VixDiskLib_Init(UInt32 major, UInt32 minor, IntPtr log, IntPtr warn, IntPtr panic, IntPtr libDir)
    {
      // Only counts calls; the log, warn and panic callbacks and libDir are ignored, whereas VDDK
      // uses them for its logging and for its library directory.
      lock (Gate)
        initCount++;
      return 0;
    }

    public static void VixDiskLib_Exit()
    {
      lock (Gate)
        if (initCount > 0)
          initCount--;
    }

    public static UInt64 VixDiskLib_Connect(IntPtr parameters, ref IntPtr connection)
    {
      connection = NewHandle(new Connection());
      return 0;
    }

    public static UInt64 VixDiskLib_Connect_UidPasswd(ref UidPasswdConnectParams parameters, ref IntPtr connection)
    {
      // No server is contacted and the password is never checked. Only an empty server name or
      // user name fails, while VDDK connects to the host and authenticates.
      if (String.IsNullOrEmpty(parameters.ServerName) || String.IsNullOrEmpty(parameters.Creds.UidPasswd.UserName))
        return CannotConnectToHost;
      connection = NewHandle(new Connection { Remote = true });
      return 0;
    }

    public static UInt64 VixDiskLib_Connect_SessionId(ref SessionIdConnectParams parameters, ref IntPtr connection)
    {
      if (String.IsNullOrEmpty(parameters.ServerName) || String.IsNullOrEmpty(parameters.Creds.SessionId.Cookie))
        return CannotConnectToHost;
      connection = NewHandle(new Connection { Remote = true });
      return 0;
    }

    public static UInt64 VixDiskLib_Disconnect(IntPtr connection)
    {
      if (Find<Connection>(connection) == null)
        return InvalidConnection;
      Drop(connection);
      return 0;
    }

    public static UInt64 VixDiskLib_Open(IntPtr connection, String path, UInt32 flags, ref IntPtr disk)
    {
      if (Find<Connection>(connection) == null)
        return InvalidConnection;
      if (String.IsNullOrEmpty(path) || !File.Exists(path))
        return FileNotFound;
      Descriptor descriptor;
      try
      {
        descriptor = Descriptor.Load(path);
      }
      catch (IOException)
      {
        return FileError;
      }
      if (descriptor == null || !File.Exists(ExtentPath(path, descriptor)))
        return DiskInvalid;
      disk = NewHandle(new Disk { Path = path, ReadOnly = (flags & OpenReadOnly) != 0, Descriptor = descriptor });
      return 0;
    }

    public static UInt64 VixDiskLib_Close(IntPtr disk)
    {
      if (Find<Disk>(disk) == null)
        return DiskInvalid;
      Drop(disk);
      return 0;
    }

    /// <summary>
    /// Hands back native memory laid out as DiskInfo; VixDiskLib_FreeInfo frees it.
    /// </summary>
    public static UInt64 VixDiskLib_GetInfo(IntPtr disk, ref IntPtr info)
    {
      Disk open = Find<Disk>(disk);
      if (open == null)
        return DiskInvalid;
      Descriptor descriptor = open.Descriptor;
      DiskInfo value = new DiskInfo();
      value.PhysGeometry.Cylinders = descriptor.GetNumber("geometry.cylinders");
      value.PhysGeometry.Heads = descriptor.GetNumber("geometry.heads");
      value.PhysGeometry.Sectors = descriptor.GetNumber("geometry.sectors");
      value.BiosGeometry = value.PhysGeometry;
      value.Capacity = descriptor.Capacity;
      value.AdapterType = Array.IndexOf(AdapterNames, descriptor.Get("adapterType")) + 1;
      value.NumLinks = 1;
      info = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(DiskInfo)));
      Marshal.StructureToPtr(value, info, false);
      return 0;
    }

    public static void VixDiskLib_FreeInfo(IntPtr info)
    {
      if (info != IntPtr.Zero)
        Marshal.FreeHGlobal(info);
    }

    /// <summary>
    /// Moves count sectors from the extent into buffer; what was never written reads as zeros.
    /// </summary>
    public static unsafe UInt64 VixDiskLib_Read(IntPtr disk, UInt64 startSector, UInt64 count, byte* buffer)
    {
      Disk open = Find<Disk>(disk);
      if (open == null)
        return DiskInvalid;
      if (startSector + count > open.Descriptor.Capacity)
        return DiskOutOfRange;
      byte[] bytes = new byte[count * SectorSize];
      try
      {
        using (FileStream stream = new FileStream(ExtentPath(open.Path, open.Descriptor), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
          stream.Seek((Int64)startSector * SectorSize, SeekOrigin.Begin);
          int done = 0, read;
          while (done < bytes.Length && (read = stream.Read(bytes, done, bytes.Length - done)) > 0)
            done += read;
        }
      }
      catch (IOException)
      {
        return FileError;
      }
      Marshal.Copy(bytes, 0, (IntPtr)buffer, bytes.Length);
      return 0;
    }

    public static unsafe UInt64 VixDiskLib_Write(IntPtr disk, UInt64 startSector, UInt64 count, byte* buffer)
    {
      Disk open = Find<Disk>(disk);
      if (open == null)
        return DiskInvalid;
      if (open.ReadOnly)
        return FileReadOnly;
      if (startSector + count > open.Descriptor.Capacity)
        return DiskOutOfRange;
      byte[] bytes = new byte[count * SectorSize];
      Marshal.Copy((IntPtr)buffer, bytes, 0, bytes.Length);
      try
      {
        using (FileStream stream = new FileStream(ExtentPath(open.Path, open.Descriptor), FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
        {
          stream.Seek((Int64)startSector * SectorSize, SeekOrigin.Begin);
          stream.Write(bytes, 0, bytes.Length);
        }
      }
      catch (IOException)
      {
        return FileError;
      }
      return 0;
    }

    /// <summary>
    /// Stores "ddb.key"; the geometry keys change what a later GetInfo reports.
    /// </summary>
    public static UInt64 VixDiskLib_WriteMetadata(IntPtr disk, String key, String value)
    {
      Disk open = Find<Disk>(disk);
      if (open == null)
        return DiskInvalid;
      if (open.ReadOnly)
        return FileReadOnly;
      open.Descriptor.Set(key, value);
      try
      {
        open.Descriptor.Save(open.Path);
      }
      catch (IOException)
      {
        return FileError;
      }
      return 0;
    }

    /// <summary>
    /// Writes the descriptor and an extent of the capacity, heads and sectors 16/63 for IDE and
    /// 255/63 for SCSI. Progress runs from 0 to 100; a zero answer removes the disk and gives 10.
    /// </summary>
    public static UInt64 VixDiskLib_Create(IntPtr connection, String path, ref CreateParams parameters, ProgressFunc progress, Object data)
    {
      Connection target = Find<Connection>(connection);
      if (target == null)
        return InvalidConnection;
      if (target.Remote)
        return NotSupported;
      return CreateDisk(path, parameters, progress, data, null, 0);
    }

    /// <summary>
    /// Creates the target from the parameters and copies every sector of the source into it.
    /// </summary>
    public static UInt64 VixDiskLib_Clone(IntPtr destConnection, String destPath, IntPtr sourceConnection, String sourcePath, ref CreateParams parameters, ProgressFunc progress, Object data, Int32 overWrite)
    {
      if (Find<Connection>(destConnection) == null || Find<Connection>(sourceConnection) == null)
        return InvalidConnection;
      if (String.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
        return FileNotFound;
      Descriptor source;
      try
      {
        source = Descriptor.Load(sourcePath);
      }
      catch (IOException)
      {
        return FileError;
      }
      if (source == null)
        return DiskInvalid;
      if (!String.IsNullOrEmpty(destPath) && File.Exists(destPath))
      {
        if (overWrite == 0)
          return FileAlreadyExists;
        Descriptor old = Descriptor.Load(destPath);
        if (old != null)
          File.Delete(ExtentPath(destPath, old));
        File.Delete(destPath);
      }
      return CreateDisk(destPath, parameters, progress, data, ExtentPath(sourcePath, source), source.Capacity);
    }

    private static UInt64 CreateDisk(String path, CreateParams parameters, ProgressFunc progress, Object data, String copyFrom, UInt64 copySectors)
    {
      if (String.IsNullOrEmpty(path))
        return FileError;
      if (File.Exists(path))
        return FileAlreadyExists;
      Descriptor descriptor = new Descriptor();
      int type = parameters.DiskType;
      // A sparse create type is only written into the descriptor: the extent is flat and fully
      // allocated anyway, unlike VDDK, which builds a sparse disk for those types.
      descriptor.CreateType = type >= 1 && type <= CreateTypes.Length ? CreateTypes[type - 1] : CreateTypes[1];
      descriptor.Capacity = parameters.Capacity;
      descriptor.Extent = Path.GetFileNameWithoutExtension(path) + "-flat.vmdk";
      UInt32 heads = parameters.AdapterType == 1 ? 16u : 255u, sectors = 63u;
      descriptor.Set("adapterType", AdapterNames[Math.Max(0, Math.Min(parameters.AdapterType, 3) - 1)]);
      descriptor.Set("geometry.cylinders", (parameters.Capacity / (heads * sectors)).ToString());
      descriptor.Set("geometry.heads", heads.ToString());
      descriptor.Set("geometry.sectors", sectors.ToString());
      descriptor.Set("virtualHWVersion", parameters.HwVersion.ToString());
      String extent = ExtentPath(path, descriptor);
      if (File.Exists(extent))
        return FileAlreadyExists;
      bool cancelled = false;
      try
      {
        descriptor.Save(path);
        using (FileStream output = new FileStream(extent, FileMode.CreateNew, FileAccess.Write))
        {
          output.SetLength((Int64)descriptor.Capacity * SectorSize);
          cancelled = progress(data, 0) == 0;
          UInt64 total = Math.Min(copySectors, descriptor.Capacity);
          if (copyFrom != null && !cancelled)
          {
            using (FileStream input = new FileStream(copyFrom, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
              byte[] chunk = new byte[128 * SectorSize];
              for (UInt64 done = 0; done < total && !cancelled; )
              {
                int size = (int)Math.Min((UInt64)chunk.Length, (total - done) * SectorSize);
                Array.Clear(chunk, 0, size);
                input.Read(chunk, 0, size);
                output.Write(chunk, 0, size);
                done += (UInt64)size / SectorSize;
                cancelled = progress(data, (int)(done * 100 / total)) == 0;
              }
            }
          }
          else if (!cancelled)
          {
            cancelled = progress(data, 100) == 0;
          }
        }
      }
      catch (IOException)
      {
        File.Delete(extent);
        File.Delete(path);
        return FileError;
      }
      if (cancelled)
      {
        File.Delete(extent);
        File.Delete(path);
        return Cancelled;
      }
      return 0;
    }

    /// <summary>
    /// A short English sentence for the code in native memory (NUL-terminated UTF-8), or zero for
    /// a code the stand-in never gives. VixDiskLib_FreeErrorText frees it.
    /// </summary>
    public static IntPtr VixDiskLib_GetErrorText(UInt64 error, String locale)
    {
      String message;
      if (!Messages.TryGetValue(error & 0xFFFF, out message))
        return IntPtr.Zero;
      byte[] bytes = Encoding.UTF8.GetBytes(message + "\0");
      IntPtr text = Marshal.AllocHGlobal(bytes.Length);
      Marshal.Copy(bytes, 0, text, bytes.Length);
      return text;
    }

    public static void VixDiskLib_FreeErrorText(IntPtr text)
    {
      if (text != IntPtr.Zero)
        Marshal.FreeHGlobal(text);
    }
  }
}
