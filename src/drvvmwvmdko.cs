/*
 * Implements a disk driver over VixDiskLib: static entry points open a disk into a DiskSession,
 * report geometry, read and write 512-byte sectors at any byte alignment, create a new disk copied
 * from a source, and open the clone dialog. Host delegates arrive as Object arrays or plain
 * Delegates and are wrapped in callback-pair records before going through DiskHelper adapters. A
 * failed library call usually yields result -215, with its code kept in the static LastError or
 * the session's LastErrorCode for ReadLastDisk and ReadDisk to describe. After a successful
 * VixDiskLib_Init, each entry point calls VixDiskLib_Exit before returning, except OpenDisk on
 * success, whose session keeps the library open until CloseSession.
 */
using System;
using System.Runtime.InteropServices;
using DiskTools;

namespace Buffers
{

public partial class VMwareVmdkOfficial
{

/// <summary>
/// One static value shared by all calls, overwritten by each failure recorded here, so ReadLastDisk
/// describes only the latest.
/// </summary>
public static UInt64 LastError = 0ul;
public static readonly ConnectSettings SyncLock = new ConnectSettings();

public static string GetProductName() {
  return "VMware Virtual Disk Development Kit";
}

public static UInt32 GetOpenFlags() {
  return 0;
}

public static UInt32 GetDefaultChunkSize() {
  return 256 * 5;
}

public static Object CreateContext() {
  Object context = DiskHelper.CreateSession();
  return context;
}

public static void ReleaseContext(Object context) {
  DiskHelper.Release(context);
}

/// <summary>
/// Clears the handles and init flag without releasing them; CloseSession calls it only after
/// releasing each one, so a repeated close does nothing more. Info and BufferCache are left as they
/// are.
/// </summary>
public static void ResetSession(Object session) {
  DiskSession disk = (DiskSession)session;
  disk.IsInitialized = 0;
  disk.ConnectionHandle = IntPtr.Zero;
  disk.DiskHandle = IntPtr.Zero;
  disk.InfoHandle = IntPtr.Zero;
  disk.LastErrorCode = 0;
}

/// <summary>
/// Releases in reverse order of acquisition, info, disk, connection and then the library, skipping
/// any zero handle, so it also undoes a session that failed partway through OpenDisk.
/// </summary>
public static void CloseSession(Object session) {
  DiskSession disk = (DiskSession)session;
  if (disk.InfoHandle!=IntPtr.Zero) Module.VixDiskLib_FreeInfo(disk.InfoHandle);
  if (disk.DiskHandle!=IntPtr.Zero) Module.VixDiskLib_Close(disk.DiskHandle);
  if (disk.ConnectionHandle!=IntPtr.Zero) Module.VixDiskLib_Disconnect(disk.ConnectionHandle);
  if (disk.IsInitialized!=0) Module.VixDiskLib_Exit();
  ResetSession(session);
}

/// <summary>
/// context must be an Object array of at least five items: [0] and [1] are the first delegate and
/// its state, [2] and [3] the second delegate and its state, and [4] is stored as Extra.
/// </summary>
public static ValueSlot BuildCallbackContext(Object context) {
  Object[] values = (Object[])context;
  ValueSlot slot = new ValueSlot();
  CallbackPairA first = new CallbackPairA();
  first.Callback = (Delegate)values[0];
  first.State = values[1];
  slot.First = new NodeList(DiskHelper.InvokeCallbackA);
  slot.Data = first;
  CallbackPairB second = new CallbackPairB();
  second.Callback = (Delegate)values[2];
  second.State = values[3];
  // Second is the invoker OpenDisk runs its connect step through, with the second pair as its
  // state.
  slot.Second = new InvokeHandler(DiskHelper.InvokeCallbackB);
  slot.State = second;
  // Extra becomes the owner object passed on to DiskHelper.Connect.
  slot.Extra = values[4];
  return slot;
}

/// <summary>
/// Connects with mode 1 and writes the new handle and library error back into the record by ref,
/// where OpenDisk reads them after the invoker returns.
/// </summary>
public static Int32 RunDiskStep(Object state) {
  PackedRecord record = (PackedRecord)state;
  Int32 result = DiskHelper.Connect(ref record.Connection, record.Owner, 1, ref record.ErrorCode);
  return result;
}

public static Int32 OpenDisk(Object session, String path, Byte readOnly, Object context) {
  DiskSession disk = (DiskSession)session;
  Int32 result;
  // The library is initialised per opened session; IsInitialized records success so CloseSession
  // calls Exit only when Init succeeded.
  UInt64 error = Module.VixDiskLib_Init(1u, 0u, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
  if (0ul != error) {
    result = -215;
    LastError = error;
  } else {
    disk.IsInitialized = 1;
    ValueSlot slot = BuildCallbackContext(context);
    PackedRecord record = new PackedRecord();
    record.Connection = IntPtr.Zero;
    record.Owner = slot.Extra;
    record.ErrorCode = 0ul;
    // The connect step runs through the caller-supplied invoker. On a -215 result the library code
    // is taken from record.ErrorCode rather than from a direct call.
    result = slot.Second.Invoke(new CallbackEvent(RunDiskStep), record, slot.State);
    if (result == 0) {
      disk.ConnectionHandle = record.Connection;
      UInt32 flags;
      // A nonzero readOnly maps to open flag 4, the flag QueryDiskInfo also opens with; otherwise
      // 0.
      if (readOnly != 0) flags = 4u; else flags = 0u;
      error = Module.VixDiskLib_Open(disk.ConnectionHandle, path, flags, ref disk.DiskHandle);
      if (0ul != error) {
        result = -215;
        LastError = error;
      } else {
        error = Module.VixDiskLib_GetInfo(disk.DiskHandle, ref disk.InfoHandle);
        if (0ul != error) {
          result = -215;
          LastError = error;
        } else {
          disk.Info = new DiskInfo();
          // Copies the native info block into a managed DiskInfo; InfoHandle stays allocated until
          // CloseSession frees it.
          Marshal.PtrToStructure(disk.InfoHandle, disk.Info);
          // Success returns here so the session keeps its handles; every failure falls through to
          // CloseSession below.
          return 0;
        }
      }
    } else if (result == -215) {
      LastError = record.ErrorCode;
    }
  }
  // Undoes whatever was acquired before the failure, then returns -215 or the invoker's own
  // result.
  CloseSession(session);
  return result;
}

public static void FillGeometry(Object session, ref DiskGeometry geometry) {
  DiskSession disk = (DiskSession)session;
  // The UInt32 cast keeps the low 32 bits of the capacity in sectors; sector size is set to 512
  // for every disk.
  geometry.TotalSectors = (UInt32)disk.Info.Capacity;
  geometry.Heads = disk.Info.PhysGeometry.Heads;
  geometry.SectorsPerTrack = disk.Info.PhysGeometry.Sectors;
  geometry.SectorSize = 512u;
}

/// <summary>
/// values needs at least four slots: total sectors, heads, sectors per track, then sector size, the
/// order ValidateGeometry reads.
/// </summary>
public static void GetGeometry(Object session, UInt32[] values) {
  DiskGeometry geometry = default(DiskGeometry);
  FillGeometry(session, ref geometry);
  values[0] = geometry.TotalSectors;
  values[1] = geometry.Heads;
  values[2] = geometry.SectorsPerTrack;
  values[3] = geometry.SectorSize;
}

/// <summary>
/// block.Sink must be a ByteArrayBuffer; its array is pinned at block.Offset only for the native
/// call, and the library code comes back unchanged, 0 meaning success.
/// </summary>
public static unsafe UInt64 ReadSectors(IntPtr handle, UInt64 startSector, UInt64 sectorCount, MutableBytePtr block) {
  ByteArrayBuffer buffer = block.Sink as ByteArrayBuffer;
  byte[] bytes = buffer.GetBackingArray() as byte[];
  fixed (byte* pointer = &bytes[block.Offset]) {
    return Module.VixDiskLib_Read(handle, startSector, sectorCount, pointer);
  }
}

public static unsafe UInt64 WriteSectors(IntPtr handle, UInt64 startSector, UInt64 sectorCount, BytePtr block) {
  ByteArrayBuffer buffer = block.Source as ByteArrayBuffer;
  byte[] bytes = buffer.GetBackingArray() as byte[];
  fixed (byte* pointer = &bytes[block.Offset]) {
    return Module.VixDiskLib_Write(handle, startSector, sectorCount, pointer);
  }
}

/// <summary>
/// Adapts the raw read to the Byte-returning callback shape: returns 1 when the library code is 0,
/// leaving the code in read.Result for the caller to report.
/// </summary>
public static Byte ReadSectorCallback(Object state, UInt64 startSector, UInt32 sectorCount, MutableBytePtr block) {
  ReadState read = (ReadState)state;
  read.Result = ReadSectors(read.Handle, startSector, sectorCount, block);
  Byte ok = 0ul != read.Result ? (Byte)0 : (Byte)1;
  return ok;
}

public static Byte WriteSectorCallback(Object state, UInt64 startSector, UInt32 sectorCount, BytePtr block) {
  WriteState write = (WriteState)state;
  write.Result = WriteSectors(write.Handle, startSector, sectorCount, block);
  Byte ok = 0ul != write.Result ? (Byte)0 : (Byte)1;
  return ok;
}

/// <summary>
/// Hands the byte range to DiskHelper.ReadUnaligned with ReadSectorCallback, a 512-byte scratch
/// sector and sector size 512.
/// </summary>
public static Int32 ReadAllSectors(Object session, Int64 start, UInt32 count, MutableBytePtr block) {
  Int32 result;
  DiskSession disk = (DiskSession)session;
  MutableBytePtr sector = new MutableBytePtr(512u);
  ReadState read = new ReadState();
  read.Handle = disk.DiskHandle;
  read.Result = 0ul;
  if (DiskHelper.ReadUnaligned(new ReadBlocksFunc(ReadSectorCallback), read, start, count, block, 512u, sector) != 0) {
    result = 0;
  } else if (0ul == read.Result) {
    result = -207;
  } else {
    disk.LastErrorCode = read.Result;
    result = -215;
  }
  return result;
}

public static Int32 WriteAllSectors(Object session, Int64 start, UInt32 count, BytePtr block) {
  Int32 result;
  DiskSession disk = (DiskSession)session;
  Byte readOk, writeOk;
  MutableBytePtr sector = new MutableBytePtr(512u);
  ReadState read = new ReadState();
  read.Handle = disk.DiskHandle;
  read.Result = 0ul;
  WriteState write = new WriteState();
  write.Handle = disk.DiskHandle;
  write.Result = 0ul;
  // Both callbacks use the session's disk handle but keep separate result codes, so the failure
  // can be attributed afterwards.
  if (DiskHelper.WriteUnaligned(new ReadBlocksFunc(ReadSectorCallback), read, new WriteBlocksFunc(WriteSectorCallback), write, start, count, block, 512u, sector) != 0) {
    result = 0;
  } else {
    readOk = 0ul != read.Result ? (Byte)0 : (Byte)1;
    writeOk = 0ul != write.Result ? (Byte)0 : (Byte)1;
    // -207 when neither callback saw a library error; the read code is checked first, so if both
    // failed the read code is stored.
    if (readOk != 0 && writeOk != 0) {
      result = -207;
    } else if (readOk == 0) {
      disk.LastErrorCode = read.Result;
      result = -215;
    } else {
      disk.LastErrorCode = write.Result;
      result = -215;
    }
  }
  return result;
}

/// <summary>
/// args packs the caller's buffer pointer, which DiskHelper unpacks before the sector-level read;
/// WriteRange does the same for writes.
/// </summary>
public static Int32 ReadRange(Object session, Int64 start, UInt32 count, Object[] args) {
  MutableBytePtr block = DiskHelper.UnpackMutablePointer(args);
  Int32 result = ReadAllSectors(session, start, count, block);
  return result;
}

public static Int32 WriteRange(Object session, Int64 start, UInt32 count, Object[] args) {
  BytePtr block = DiskHelper.UnpackPointer(args);
  Int32 result = WriteAllSectors(session, start, count, block);
  return result;
}

public static Int32 ExecuteReadChunks(Object session, CreateOptions options, UInt32 start, UInt32 count, ref Byte flag, ProgressNotify callback, Object state) {
  DiskSession disk = (DiskSession)session;
  DiskGeometry geometry = default(DiskGeometry);
  FillGeometry(disk, ref geometry);
  MutableBytePtr buffer = disk.Buffer;
  // The session buffer is reused on every call, and 65536u divided by the sector size, 65536 / 512
  // = 128, is passed as its capacity in sectors.
  Int32 result = DiskHelper.CheckSectorsEmpty(new SectorReader(ReadAllSectors), disk, options, ref geometry, buffer, 65536u / geometry.SectorSize, start, count, ref flag, callback, state);
  return result;
}

public static Int32 ReadChunks(Object session, Object[] args, UInt32 start, UInt32 count, Byte[] flag, Delegate callback, Object state) {
  CreateOptions options = DiskHelper.InitCreateOptions(args, CreateOptions.Identity(new CreateOptions()));
  CallbackPairC pair = new CallbackPairC();
  pair.Callback = callback;
  pair.State = state;
  // flag[0] is copied into a local for the ref parameter and written back afterwards, so the
  // caller sees any change.
  Byte flagValue = flag[0];
  Int32 result = ExecuteReadChunks(session, options, start, count, ref flagValue, new ProgressNotify(DiskHelper.InvokeCallbackC), pair);
  flag[0] = flagValue;
  return result;
}

/// <summary>
/// Returns 0 only for a 512-byte sector size in values[3], and -1 for any other.
/// </summary>
public static Int32 ValidateGeometry(UInt32[] values) {
  Int32 result;
  if (values[3] == 512u) {
    result = 0;
  } else {
    result = -1;
  }
  return result;
}

/// <summary>
/// All three fields are CloneTables indexes; 0 selects the first entry of each table.
/// </summary>
public static Object CreateGeometry() {
  DiskOptions options = new DiskOptions();
  options.DiskType = 0u;
  options.AdapterType = 0u;
  options.HwVersion = 0u;
  return options;
}

public static Int32 RunDiskAction(Object target, String path, Object owner) {
  Int32 result = DiskHelper.ShowOptions(target, path, owner);
  return result;
}

public static void Placeholder(Object state) {
}

/// <summary>
/// Turns the library's percent into a progress call of percent out of 100; a zero answer becomes 0
/// and any other becomes 1.
/// </summary>
public static SByte ReportProgress(Object state, Int32 percent) {
  ProgressState progress = (ProgressState)state;
  Byte answer = progress.Callback.Invoke((UInt32)percent, 100u, progress.State);
  SByte result = answer == 0 ? (SByte)0 : (SByte)1;
  return result;
}

/// <summary>
/// Creates a disk at path with the source's sector count, then copies source sectors into it in
/// nested spans, chunks and 128-sector pieces, reporting progress after each. Returns 0 on success,
/// 1 when creation fails with low 16 bits equal to 10 or progress answers 0, -205 when the buffer
/// cannot be made, -215 for library failures, or a nonzero result passed up from DiskHelper.
/// </summary>
public static Int32 CreateDiskCore(String path, OpenOptions source, CreateOptions readOptions, ProgressCallback progress, Object progressState, Object optionsObject) {
  Byte skipPiece = 0;
  Byte skipChunk = 0;
  UInt64 error;
  Int32 result;
  UInt32 position, chunk, span, piece, chunkSize, spanSize, remaining, totalSectors, maxSpan, cylinders;
  WriteProgressState chunkState;
  IntPtr connection = IntPtr.Zero;
  IntPtr diskHandle = IntPtr.Zero;
  IntPtr infoHandle = IntPtr.Zero;
  Int32 diskType;
  MutableBytePtr buffer;
  BytePtr block;
  DiskOptions options = (DiskOptions)optionsObject;
  Byte checkAllocation;
  DiskInfo info;
  UInt32 bufferSectors = 128u;
  UInt32 maxChunk = 65536u;
  ProgressState reporter = new ProgressState();
  DiskGeometry geometry = default(DiskGeometry);
  CreateParams spec = default(CreateParams);
  // Each acquisition below is released in reverse order on every later path: buffer, disk handle,
  // connection, then Exit.
  error = Module.VixDiskLib_Init(1u, 0u, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
  if (0ul != error) {
    result = -215;
    LastError = error;
  } else {
    error = Module.VixDiskLib_Connect(IntPtr.Zero, ref connection);
    if (0ul != error) {
      result = -215;
      LastError = error;
    } else {
      DiskHelper.QueryGeometry(source, ref geometry);
      // options holds indexes that DiskTypes, AdapterTypes and HwVersions turn into the values the
      // create call takes; an index beyond a table throws.
      diskType = CloneTables.DiskTypes[(int)options.DiskType];
      spec.DiskType = diskType;
      spec.AdapterType = CloneTables.AdapterTypes[(int)options.AdapterType];
      spec.HwVersion = CloneTables.HwVersions[(int)options.HwVersion];
      spec.Capacity = geometry.TotalSectors;
      reporter.Callback = progress;
      reporter.State = progressState;
      error = Module.VixDiskLib_Create(connection, path, ref spec, new ProgressFunc(ReportProgress), reporter);
      if (0ul != error) {
        // Only the low 16 bits are compared; a match gives 1 with LastError untouched, the same
        // result a declined progress call gives.
        if ((error & 0xffffUL) == 10ul) {
          result = 1;
        } else {
          result = -215;
          LastError = error;
        }
      } else {
        error = Module.VixDiskLib_Open(connection, path, 0u, ref diskHandle);
        if (0ul != error) {
          result = -215;
          LastError = error;
        } else {
          error = Module.VixDiskLib_GetInfo(diskHandle, ref infoHandle);
          if (0ul != error) {
            result = -215;
            LastError = error;
          } else {
            info = new DiskInfo();
            Marshal.PtrToStructure(infoHandle, info);
            result = 0;
            // Geometry metadata is written only when the new disk's heads or sectors per track
            // differ from the source's, and the writes stop at the first failure.
            if (info.PhysGeometry.Heads != geometry.Heads || info.PhysGeometry.Sectors != geometry.SectorsPerTrack) {
              // 2,097,152 sectors with 16 heads and 63 sectors per track give 2,097,152 / 1008 =
              // 2080 cylinders, the 512-sector remainder dropped; for disk type value 1 the count
              // is capped at 0x3fff, 16383.
              cylinders = geometry.TotalSectors / (geometry.Heads * geometry.SectorsPerTrack);
              if (cylinders > 0x3fff && CloneTables.DiskTypes[(int)options.DiskType] == 1) cylinders = 0x3fff;
              error = Module.VixDiskLib_WriteMetadata(diskHandle, "geometry.cylinders", cylinders.ToString());
              if (0ul == error) {
                error = Module.VixDiskLib_WriteMetadata(diskHandle, "geometry.heads", geometry.Heads.ToString());
              }
              if (0ul == error) {
                error = Module.VixDiskLib_WriteMetadata(diskHandle, "geometry.sectors", geometry.SectorsPerTrack.ToString());
              }
              if (0ul != error) {
                result = -215;
                LastError = error;
              }
            }
            // Freed before copying whether or not the metadata writes succeeded.
            Module.VixDiskLib_FreeInfo(infoHandle);
            if (0 == result) {
              // Disk type values 3 and 4 split the copy into spans of at most 4,192,256 sectors;
              // other types copy in one span.
              if (diskType == 3 || diskType == 4) maxSpan = 4192256u; else maxSpan = UInt32.MaxValue;
              // For types 1 and 3 each chunk and piece is first passed to DiskHelper.WriteSectors
              // on the source, and copying is skipped when it sets the skip flag.
              if (diskType == 1 || diskType == 3) checkAllocation = 1; else checkAllocation = 0;
              // 128 sectors of 512 bytes, 65536 bytes, the largest piece read and written at once.
              buffer = DiskHelper.CreateBuffer(bufferSectors * 512u);
              if (MutableBytePtr.IsEqual(buffer, null)) {
                result = -205;
              } else {
                totalSectors = geometry.TotalSectors;
                remaining = totalSectors;
                position = 0u;
                while (remaining > 0u) {
                  // With type 0 and 200,000 sectors: one span of 200,000, chunks of 65,536,
                  // 65,536, 65,536 and 3,392, each copied in 128-sector pieces.
                  if (remaining > maxSpan) span = maxSpan; else span = remaining;
                  spanSize = span;
                  while (span > 0u) {
                    if (span > maxChunk) chunk = maxChunk; else chunk = span;
                    if (checkAllocation != 0) {
                      chunkState = new WriteProgressState();
                      chunkState.Callback = progress;
                      chunkState.State = progressState;
                      chunkState.TotalSectors = totalSectors;
                      chunkState.Offset = position;
                      chunkState.Reserved = 0u;
                      // Each chunk gets a fresh progress state holding its start sector and the
                      // total.
                      result = DiskHelper.WriteSectors(source, readOptions, position, chunk, ref skipChunk, DiskHelper.CreateWriteProgressCallback(), WriteProgressState.Identity(chunkState));
                      if (result != 0) break;
                      // A flagged chunk is skipped whole: position and span advance with no read,
                      // write or progress call.
                      if (skipChunk != 0) {
                        span -= chunk;
                        position += chunk;
                        continue;
                      }
                    }
                    chunkSize = chunk;
                    while (chunk > 0u) {
                      if (chunk > bufferSectors) piece = bufferSectors; else piece = chunk;
                      if (checkAllocation != 0) {
                        // Same query per piece, without a progress callback; a flagged piece
                        // advances position without copying.
                        result = DiskHelper.WriteSectors(source, readOptions, position, piece, ref skipPiece, null, null);
                        if (result != 0) break;
                        if (skipPiece != 0) {
                          chunk -= piece;
                          position += piece;
                          continue;
                        }
                      }
                      // Reads the piece from source at byte offset position * 512 into the shared
                      // buffer; the long multiply keeps offsets past 4 GiB from wrapping.
                      result = DiskHelper.ReadSectors(source, position * 512L, piece * 512u, buffer);
                      if (result != 0) break;
                      // The same buffer is viewed read-only for the write, which pins its array.
                      block = MutableBytePtr.AsReadOnly(ref buffer);
                      error = WriteSectors(diskHandle, position, piece, block);
                      if (0ul != error) {
                        result = -215;
                        LastError = error;
                        break;
                      }
                      chunk -= piece;
                      position += piece;
                      // A zero answer from progress stops the copy with result 1; each loop level
                      // checks result and breaks in turn.
                      if (progress.Invoke(position, totalSectors, progressState) == 0) {
                        result = 1;
                        break;
                      }
                    }
                    if (result != 0) break;
                    span -= chunkSize;
                    // Progress is reported again at the end of each chunk and each span, with the
                    // same position.
                    if (progress.Invoke(position, totalSectors, progressState) == 0) {
                      result = 1;
                      break;
                    }
                  }
                  if (result != 0) break;
                  remaining -= spanSize;
                  if (progress.Invoke(position, totalSectors, progressState) == 0) {
                    result = 1;
                    break;
                  }
                }
                // Released on every exit from the loops, including cancel and errors.
                DiskHelper.Release(buffer);
              }
            }
          }
          // Closed on every path once Open succeeded.
          Module.VixDiskLib_Close(diskHandle);
        }
      }
      Module.VixDiskLib_Disconnect(connection);
    }
    Module.VixDiskLib_Exit();
  }
  return result;
}

/// <summary>
/// Unpacks the host argument arrays into options and wraps callback with its state so
/// DiskHelper.InvokeCallbackD can serve as the progress delegate.
/// </summary>
public static Int32 CreateDiskFromArgs(String path, Object[] sourceArgs, Object[] readArgs, Delegate callback, Object state, Object options) {
  OpenOptions source = DiskHelper.InitOpenOptions(sourceArgs, OpenOptions.Identity(new OpenOptions()));
  CreateOptions readOptions = DiskHelper.InitCreateOptions(readArgs, CreateOptions.Identity(new CreateOptions()));
  CallbackPairD pair = new CallbackPairD();
  pair.Callback = callback;
  pair.State = state;
  Int32 result = CreateDiskCore(path, source, readOptions, new ProgressCallback(DiskHelper.InvokeCallbackD), pair, options);
  return result;
}

/// <summary>
/// Opens path read-only just long enough to read its info, then shows the clone dialog with the
/// still-open connection. Returns -201 for a null or empty path before touching the library,
/// request.Result when the dialog call returns nonzero, and 1 otherwise.
/// </summary>
public static Int32 QueryDiskInfo(QueryCallback callback, Object callbackState, String path, Object owner) {
  UInt64 error;
  Int32 result;
  CloneRequest request = new CloneRequest();
  IntPtr connection = IntPtr.Zero;
  IntPtr diskHandle = IntPtr.Zero;
  IntPtr infoHandle = IntPtr.Zero;
  if (path == null || path.Length == 0) {
    return -201;
  }
  error = Module.VixDiskLib_Init(1u, 0u, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
  if (0ul != error) {
    result = -215;
    LastError = error;
  } else {
    result = DiskHelper.Connect(ref connection, owner, 1, ref error);
    if (result != 0) {
      if (result == -215) LastError = error;
    } else {
      error = Module.VixDiskLib_Open(connection, path, 4u, ref diskHandle);
      if (0ul != error) {
        result = -215;
        LastError = error;
      } else {
        error = Module.VixDiskLib_GetInfo(diskHandle, ref infoHandle);
        if (0ul != error) {
          result = -215;
          LastError = error;
        } else {
          DiskInfo info = new DiskInfo();
          Marshal.PtrToStructure(infoHandle, info);
          // The disk handle is closed and zeroed so cleanup skips it, while the connection stays
          // open because the dialog's clone uses it as the source connection.
          Module.VixDiskLib_Close(diskHandle);
          diskHandle = IntPtr.Zero;
          request.Callback = callback;
          request.State = callbackState;
          request.Path = path;
          request.Connection = connection;
          request.Info = info;
          if (DiskHelper.ShowCloneDialog(owner, request) != 0) {
            result = request.Result;
          } else {
            result = 1;
          }
        }
      }
    }
  }
  // Runs on every path past the path check; zero handles are skipped.
  if (infoHandle != IntPtr.Zero) Module.VixDiskLib_FreeInfo(infoHandle);
  if (diskHandle != IntPtr.Zero) Module.VixDiskLib_Close(diskHandle);
  if (connection != IntPtr.Zero) Module.VixDiskLib_Disconnect(connection);
  Module.VixDiskLib_Exit();
  return result;
}

/// <summary>
/// Wraps the host delegate and state so InvokeCallbackE becomes the typed callback the clone dialog
/// invokes.
/// </summary>
public static Int32 QueryDisk(Delegate callback, Object state, String path, Object owner) {
  CallbackPairE pair = new CallbackPairE();
  pair.Callback = callback;
  pair.State = state;
  Int32 result = QueryDiskInfo(new QueryCallback(DiskHelper.InvokeCallbackE), pair, path, owner);
  return result;
}

/// <summary>
/// Describes the session's own last read or write error rather than the static LastError.
/// </summary>
public static Byte ReadDisk(Object session, Object[] text, UInt32 size, UInt32[] length) {
  DiskSession disk = (DiskSession)session;
  Byte result = DescribeError(disk.LastErrorCode, text, size, length);
  return result;
}

public static Byte ReadLastDisk(Object[] text, UInt32 size, UInt32[] length) {
  Byte result = DescribeError(LastError, text, size, length);
  return result;
}

/// <summary>
/// Writes the library's sentence for error, converted from UTF-8 to the default text encoding and
/// terminated, into the host's packed buffer text, never past size bytes. length[0] gets the
/// sentence's byte length without the terminator. Returns 1, or 0 when there is no sentence or it
/// does not fit.
/// </summary>
public static Byte DescribeError(UInt64 error, Object[] text, UInt32 size, UInt32[] length) {
  Byte result = 0;
  length[0] = 0u;
  // A zero pointer means no sentence, so the method returns 0 with length[0] already 0.
  IntPtr message = Module.VixDiskLib_GetErrorText(error, null);
  if (message != IntPtr.Zero) {
    Int32 count = 0;
    while (Marshal.ReadByte(message, count) != 0) count++;
    Byte[] bytes = new Byte[count + 1];
    Marshal.Copy(message, bytes, 0, count + 1);
    // Freed right after copying; only the managed copy is used from here on.
    Module.VixDiskLib_FreeErrorText(message);
    TextBuilder builder = default(TextBuilder);
    // The builder writes into the host's buffer from offset 0, bounded by size.
    DiskHelper.InitBuilder(ref builder, DiskHelper.UnpackMutablePointer(text), 0u, size);
    TextSpan format = new TextSpan("%s", 2u);
    // The copied bytes go through a two-character %s pattern; on success the written length is
    // read back from the builder.
    if (DiskHelper.FormatText(ref builder, TextSpan.DefaultEncoding, format.Data, 2u, new BytePtr(new ByteArrayBuffer(bytes), 0), 2u) != 0) {
      length[0] = builder.Length;
      result = 1;
    }
  }
  return result;
}

/// <summary>
/// Carries the disk handle to ReadSectorCallback and brings back the last library code, 0 while no
/// read failed; WriteState does the same for writes.
/// </summary>
public class ReadState
{
public IntPtr Handle;
public UInt64 Result;
}

public class WriteState
{
public IntPtr Handle;
public UInt64 Result;
}

/// <summary>
/// Pairs the host progress callback with its state for ReportProgress, which the create call
/// receives as its progress delegate.
/// </summary>
public class ProgressState
{
public ProgressCallback Callback;
public Object State;
}

}
}
