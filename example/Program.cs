// The host's part, and no more: one verb per job of the plug-in, each calling the public static
// methods of Buffers.VMwareVmdkOfficial in the order the host program calls them.
using System;
using System.IO;
using System.Text;
using Buffers;

static class Program
{
  [STAThread]
  static int Main(string[] args)
  {
    if (args.Length < 2)
    {
      Console.WriteLine("usage: example info|read|write|empty|create|clone <disk.vmdk> [arguments]");
      return 2;
    }
    string path = args[1];
    switch (args[0])
    {
      case "info": return Info(path);
      case "read": return Session(path, 1, s => Read(s, long.Parse(args[2]), uint.Parse(args[3])));
      case "write": return Session(path, 0, s => VMwareVmdkOfficial.WriteRange(s, long.Parse(args[2]), (uint)Encoding.UTF8.GetByteCount(args[3]), new object[] { Encoding.UTF8.GetBytes(args[3]), 0 }));
      case "empty": return Session(path, 1, s => Empty(s, uint.Parse(args[2]), uint.Parse(args[3])));
      case "create": return Create(path, args[2]);
      case "clone": return Failed("clone", VMwareVmdkOfficial.QueryDisk(new Func<object, object, Delegate, object, int>(RunClone), null, path, null), null);
    }
    Console.WriteLine("unknown verb " + args[0]);
    return 2;
  }

  // The open context: no first callback, the invoker that runs the connect step, no owner.
  static object[] OpenContext()
  {
    return new object[] { null, null, new Func<Delegate, object, object, int>((step, argument, state) => (int)step.DynamicInvoke(argument)), null, null };
  }

  static int Info(string path)
  {
    object session = VMwareVmdkOfficial.CreateContext();
    int result = VMwareVmdkOfficial.OpenDisk(session, path, 1, OpenContext());
    if (result != 0)
      return Failed("open", result, null);
    uint[] geometry = new uint[4];
    VMwareVmdkOfficial.GetGeometry(session, geometry);
    Console.WriteLine("driver: {0} ({1})", VMwareVmdkOfficial.GetProductName(), ProductInfo.GetProductName());
    Console.WriteLine("open flags: {0}, chunk size: {1}", VMwareVmdkOfficial.GetOpenFlags(), VMwareVmdkOfficial.GetDefaultChunkSize());
    Console.WriteLine("sectors: {0}, heads: {1}, sectors per track: {2}, sector size: {3}, valid: {4}",
      geometry[0], geometry[1], geometry[2], geometry[3], VMwareVmdkOfficial.ValidateGeometry(geometry) == 0 ? "yes" : "no");
    VMwareVmdkOfficial.CloseSession(session);
    VMwareVmdkOfficial.ReleaseContext(session);
    return 0;
  }

  // Opens the disk, runs one session job, prints its failure if any, and closes the session.
  static int Session(string path, byte readOnly, Func<object, int> job)
  {
    object session = VMwareVmdkOfficial.CreateContext();
    int result = VMwareVmdkOfficial.OpenDisk(session, path, readOnly, OpenContext());
    if (result != 0)
      return Failed("open", result, null);
    result = job(session);
    Failed("disk", result, session);
    VMwareVmdkOfficial.CloseSession(session);
    VMwareVmdkOfficial.ReleaseContext(session);
    return result;
  }

  static int Read(object session, long offset, uint count)
  {
    byte[] bytes = new byte[count];
    int result = VMwareVmdkOfficial.ReadRange(session, offset, count, new object[] { bytes, 0 });
    if (result == 0)
      Console.WriteLine(BitConverter.ToString(bytes).Replace("-", " "));
    return result;
  }

  static int Empty(object session, uint first, uint sectors)
  {
    byte[] flag = new byte[1];
    int result = VMwareVmdkOfficial.ReadChunks(session, null, first, sectors, flag, null, null);
    if (result == 0)
      Console.WriteLine(flag[0] != 0 ? "empty" : "not empty");
    return result;
  }

  // Prints a nonzero result and the plug-in's sentence for it: the session's last error, or the
  // last failure of open, create or clone.
  static int Failed(string job, int result, object session)
  {
    if (result == 0)
      return 0;
    byte[] text = new byte[1024];
    uint[] length = new uint[1];
    object[] packed = new object[] { text, 0 };
    byte described = session != null ? VMwareVmdkOfficial.ReadDisk(session, packed, (uint)text.Length, length) : VMwareVmdkOfficial.ReadLastDisk(packed, (uint)text.Length, length);
    Console.WriteLine("{0} failed: {1}{2}", job, result, described != 0 ? ": " + Encoding.UTF8.GetString(text, 0, (int)length[0]) : "");
    return result;
  }

  static byte Progress(uint current, uint total, object state)
  {
    Console.WriteLine("progress: {0}%", total == 0 ? 100 : (ulong)current * 100 / total);
    return 1;
  }

  // The raw image is the source: its geometry, its bytes, and which of its sector ranges are
  // all zero, so that sparse disk types can skip them.
  static int Create(string path, string rawPath)
  {
    object options = VMwareVmdkOfficial.CreateGeometry();
    if (VMwareVmdkOfficial.RunDiskAction(options, path, null) != 0)
      return 1;
    using (FileStream raw = new FileStream(rawPath, FileMode.Open, FileAccess.Read))
    {
      object[] source = {
        raw,
        new Action<object, uint[]>((state, g) => { g[0] = (uint)((raw.Length + 511) / 512); g[1] = 16; g[2] = 63; g[3] = 512; }),
        new Func<object, long, uint, object[], int>(ReadRaw),
        new Func<object, object, uint, uint, byte[], Delegate, object, int>((state, readState, first, count, skip, callback, callbackState) => {
          byte[] bytes = new byte[count * 512];
          ReadRaw(state, first * 512L, (uint)bytes.Length, new object[] { bytes, 0 });
          skip[0] = Array.TrueForAll(bytes, b => b == 0) ? (byte)1 : (byte)0;
          return 0;
        }),
      };
      int result = VMwareVmdkOfficial.CreateDiskFromArgs(path, source, null, new Func<uint, uint, object, byte>(Progress), null, options);
      VMwareVmdkOfficial.ReleaseContext(options);
      return Failed("create", result, null);
    }
  }

  // Reads count bytes at offset of the raw file into the packed buffer; past its end reads zeros.
  static int ReadRaw(object state, long offset, uint count, object[] packed)
  {
    FileStream raw = (FileStream)state;
    byte[] bytes = (byte[])packed[0];
    Array.Clear(bytes, (int)packed[1], (int)count);
    raw.Seek(offset, SeekOrigin.Begin);
    int done = 0, read;
    while (done < count && (read = raw.Read(bytes, (int)packed[1] + done, (int)count - done)) > 0)
      done += read;
    return 0;
  }

  // The clone dialog hands over its clone function; the host runs it with a progress callback.
  static int RunClone(object state, object owner, Delegate clone, object cloneArgs)
  {
    return (int)clone.DynamicInvoke(cloneArgs, new Func<uint, uint, object, byte>(Progress), null);
  }
}
