/*
 * Static helpers that link a disk tool's dialogs, files and the disk library behind Module to
 * caller delegates, plus a byte-level text, path and number toolkit. File wrappers catch
 * exceptions and return byte 1 or 0, while Connect and CloneDisk return 0 for success, 1 when the
 * user or a progress callback declines, and negative codes for failures. Callbacks travel as pair
 * objects holding a Delegate and its state, run through DynamicInvoke, and byte pointers are
 * flattened to an array plus offset. Text routines take TextSpan or TextBuilder plus an encoding
 * code that selects per-encoding table entries, and searches return 0xFFFFFFFF when nothing
 * matches.
 */
namespace DiskTools {
    using System;
    using System.IO;
    using System.Text;
    using Buffers;

    internal partial class DiskHelper {
        /// <summary>
        /// Returns 1 only when the modal ConnectDialog closes with DialogResult.OK and 0 for every
        /// other result; the using block disposes the dialog on both paths. dialog_owner is cast to
        /// IWin32Window, so an owner object that does not implement it throws InvalidCastException
        /// instead of returning 0.
        /// </summary>
        public static byte ShowConnectDialog(object dialog_owner, ConnectSettings cmd, byte get_filespec) {
            using (ConnectDialog dlg = new ConnectDialog(cmd, get_filespec)) {
                if (dlg.ShowDialog((System.Windows.Forms.IWin32Window)dialog_owner) != System.Windows.Forms.DialogResult.OK) {
                    return 0;
                }
                return 1;
            }
        }

        /// <summary>
        /// Opens an existing file whose path is a terminated string in TextSpan.FileNameEncoding,
        /// read-only when readonly_mode is nonzero and read-write when it is zero. stream is
        /// assigned only after the FileStream constructor succeeds. A missing file, a sharing
        /// conflict or a failed path conversion all land in the catch and return 0 with stream
        /// untouched. The caller owns the open stream.
        /// </summary>
        public static byte OpenDiskFile(BytePtr dstpath, byte readonly_mode, ref FileStream stream) {
            try {
                TextSpan p = default(TextSpan);
                // InitText scans for the encoding's terminator to set the length, so dstpath must
                // contain one.
                InitText(ref p, dstpath, TextSpan.FileNameEncoding);
                String s = p.ToText(TextSpan.FileNameEncoding);
                FileAccess access;
                if (0 != readonly_mode) {
                    access = FileAccess.Read;
                }
                else {
                    access = FileAccess.ReadWrite;
                }
                // FileMode.Open never creates a file, so a missing path throws
                // FileNotFoundException here and becomes 0 below.
                stream = new FileStream(s, FileMode.Open, access);
                return 1;
            }
            catch {
                return 0;
            }
        }

        /// <summary>
        /// Uses the same path conversion as OpenDiskFile but FileMode.Create, which truncates an
        /// existing file to zero length or creates a new one, always with read-write access; any
        /// exception returns 0 with stream unchanged.
        /// </summary>
        public static byte CreateDiskFile(BytePtr dstpath, ref FileStream stream) {
            try {
                TextSpan p = default(TextSpan);
                InitText(ref p, dstpath, TextSpan.FileNameEncoding);
                String s = p.ToText(TextSpan.FileNameEncoding);
                stream = new FileStream(s, FileMode.Create, FileAccess.ReadWrite);
                return 1;
            }
            catch {
                return 0;
            }
        }

        /// <summary>
        /// stream must not be null, because Close is called before the null test. Calling Dispose
        /// after Close is allowed on a FileStream.
        /// </summary>
        public static void CloseFile(FileStream stream) {
            stream.Close();
            IDisposable id = stream;
            if (null != id)
                id.Dispose();
        }

        /// <summary>
        /// Copies stream.Length into len and returns 1; if Length throws, for example on a closed
        /// stream or one that cannot seek, len keeps its old value and the result is 0.
        /// </summary>
        public static byte TryGetFileLength(FileStream stream, ref Int64 len) {
            try {
                len = stream.Length;
                return 1;
            }
            catch {
                return 0;
            }
        }

        /// <summary>
        /// Seeks to the absolute byte offset pos and reads len bytes into p. The result is 1 only
        /// when ReadFrom returns exactly len; a short read at end of file returns 0 even though the
        /// bytes that did arrive are already in p. Example: in a 1000-byte file, pos 900 and len
        /// 200 deliver 100 bytes and return 0.
        /// </summary>
        public static byte TryReadBlock(FileStream stream, Int64 pos, uint len, MutableBytePtr p) {
            try {
                stream.Seek(pos, SeekOrigin.Begin);
                // len is cast to int for ReadFrom, so a single block must stay at or below
                // int.MaxValue bytes.
                if (p.ReadFrom(stream, (int)len) != (int)len) {
                    return 0;
                }
                return 1;
            }
            catch {
                return 0;
            }
        }

        /// <summary>
        /// Seeks to pos and writes len bytes from p. WriteTo returns no count, so 1 means only that
        /// no exception was thrown.
        /// </summary>
        public static byte TryWriteBlock(FileStream stream, Int64 pos, uint len, BytePtr p) {
            try {
                stream.Seek(pos, SeekOrigin.Begin);
                p.WriteTo(stream, (int)len);
                return 1;
            }
            catch {
                return 0;
            }
        }

        /// <summary>
        /// len must be exactly 4. Any other value throws a plain Exception before the try block, so
        /// it reaches the caller instead of turning into 0.
        /// </summary>
        public static byte TryWriteUInt32(FileStream stream, Int64 pos, uint len, ref uint val) {
            if (4 != len) {
                throw new Exception();
            }
            try {
                stream.Seek(pos, SeekOrigin.Begin);
                byte[] b = new byte[4];
                // The four bytes are written least significant first, a little-endian layout on
                // every host: val 0x11223344 is stored as 44 33 22 11.
                b[0] = GetByte0(val);
                b[1] = GetByte1(val);
                b[2] = GetByte2(val);
                b[3] = GetByte3(val);
                stream.Write(b, 0, 4);
                return 1;
            }
            catch {
                return 0;
            }
        }

        /// <summary>
        /// Allocates a fresh n-byte buffer; the matching Release overload below does nothing, so
        /// the garbage collector reclaims the buffer.
        /// </summary>
        public static MutableBytePtr CreateBuffer(uint n) {
            MutableBytePtr p = new MutableBytePtr(n);
            return p;
        }

        /// <summary>
        /// Both Release overloads are empty, so calling them frees nothing and calling them more
        /// than once has no effect.
        /// </summary>
        public static void Release(MutableBytePtr p) {
            // ignore.
        }

        public static void Release(Object o) {
            // ignore.
        }

        /// <summary>
        /// ToPathString turns dstpath into a .NET path. A null result, a path that does not name an
        /// existing file and any exception all give 0. File.Exists answers false for a directory,
        /// so a directory path also gives 0.
        /// </summary>
        public static byte FileExists(BytePtr dstpath) {
            try {
                String s = ToPathString(dstpath);
                if (null == s) {
                    return 0;
                }
                else if (File.Exists(s)) {
                    return 1;
                }
                return 0;
            }
            catch {
                return 0;
            }
        }

        /// <summary>
        /// Puts the low byte in bits 8-15 and adds the high byte as bits 0-7, so 0x1234 becomes
        /// 0x3412. The two parts occupy separate bytes, so the addition never carries.
        /// </summary>
        public static ushort SwapUInt16Bytes(ushort v) {
            ushort u = (ushort)(((uint)GetLowByte(v) << 8) + GetHighByte(v));
            return u;
        }

        /// <summary>
        /// Swaps unconditionally, while the ToLittleEndian and FromLittleEndian helpers below
        /// return their input untouched, so this family treats the host as little-endian.
        /// </summary>
        public static ushort ToBigEndian16(ushort v) {
            ushort u = SwapUInt16Bytes(v);
            return u;
        }

        /// <summary>
        /// Moves byte 0 to bits 24-31, byte 1 to 16-23, byte 2 to 8-15 and byte 3 to 0-7, so
        /// 0x11223344 becomes 0x44332211. Each byte lands in its own field, so the sums cannot
        /// carry.
        /// </summary>
        public static uint SwapUInt32Bytes(uint v) {
            uint u = ((uint)GetByte0(v) << 24) + ((uint)GetByte1(v) << 16) + ((uint)GetByte2(v) << 8) + GetByte3(v);
            return u;
        }

        public static uint ToBigEndian32(uint v) {
            uint u = SwapUInt32Bytes(v);
            return u;
        }

        /// <summary>
        /// Same reversal over eight bytes using the ulong byte extractors: 0x0102030405060708
        /// becomes 0x0807060504030201.
        /// </summary>
        public static ulong SwapUInt64Bytes(ulong v) {
            ulong u = (((ulong)GetByte0(v) << 56) +
             ((ulong)GetByte1(v) << 48) +
             ((ulong)GetByte2(v) << 40) +
             ((ulong)GetByte3(v) << 32) +
             ((ulong)GetByte4(v) << 24) +
             ((ulong)GetByte5(v) << 16) +
             ((ulong)GetByte6(v) << 8) +
             ((ulong)GetByte7(v)));
            return u;
        }

        public static ulong ToBigEndian64(ulong v) {
            ulong u = SwapUInt64Bytes(v);
            return u;
        }

        /// <summary>
        /// These six converters return their input unchanged; values in host order count as
        /// little-endian here, which matches the big-endian helpers above that always swap.
        /// </summary>
        public static ushort ToLittleEndian16(ushort v) {
            return v;
        }

        public static ushort FromLittleEndian16(ushort v) {
            return v;
        }

        public static uint ToLittleEndian32(uint v) {
            return v;
        }

        public static uint FromLittleEndian32(uint v) {
            return v;
        }

        public static ulong ToLittleEndian64(ulong v) {
            return v;
        }

        public static ulong FromLittleEndian64(ulong v) {
            return v;
        }

        /// <summary>
        /// Counts whole seconds from the fixed epoch built in the first line of the body to the
        /// current local time, and the uint cast drops the fraction. DateTime subtraction ignores
        /// Kind, so the result is a plain wall-clock difference with no time-zone adjustment.
        /// </summary>
        public static uint GetUnixTimeNow() {
            DateTime dt2 = new DateTime(2000, 1, 1);
            DateTime dt = DateTime.Now;
            uint x = (uint)(dt - dt2).TotalSeconds;
            return x;
        }

        /// <summary>
        /// Builds a 32-bit id from two 16-bit draws, the first becoming bits 16-31 and the second
        /// bits 0-15, so each half ranges over 0 to 0xFFFF. The generator is reseeded on every call
        /// from DateTime.Now.Ticks cast to int, and equal seeds give equal sequences, so two calls
        /// that see the same tick value return the same id.
        /// </summary>
        public static uint GenerateRandomId() {
            uint u;
            Random r = new Random((int)DateTime.Now.Ticks);
            u = (uint)r.Next(0x00010000);
            u <<= 16;
            u += (uint)r.Next(0x00010000);
            return u;
        }

        /// <summary>
        /// Deletes the file named by the terminated path. File.Delete does not throw for an absent
        /// file in an existing directory, so that case also returns 1. A missing directory, a
        /// read-only or locked file, or a malformed path throws and returns 0.
        /// </summary>
        public static byte DeleteFile(BytePtr dstpath) {
            try {
                TextSpan p = default(TextSpan);
                InitText(ref p, dstpath, TextSpan.FileNameEncoding);
                File.Delete(p.ToText(TextSpan.FileNameEncoding));
                return 1;
            }
            catch {
                return 0;
            }
        }

        /// <summary>
        /// Same steps as DeleteFile with a fully qualified File.Delete, so its results match
        /// DeleteFile case for case.
        /// </summary>
        public static byte RemoveFile(BytePtr dstpath) {
            try {
                TextSpan p = default(TextSpan);
                InitText(ref p, dstpath, TextSpan.FileNameEncoding);
                System.IO.File.Delete(p.ToText(TextSpan.FileNameEncoding));
                return 1;
            }
            catch {
                return 0;
            }
        }

        /// <summary>
        /// File.Copy is called without the overwrite flag, so an existing destination throws
        /// IOException and the result is 0; the source stays in place either way.
        /// </summary>
        public static byte CopyFile(BytePtr src, BytePtr dst) {
            try {
                TextSpan s = default(TextSpan), d = default(TextSpan);
                InitText(ref s, src, TextSpan.FileNameEncoding);
                InitText(ref d, dst, TextSpan.FileNameEncoding);
                System.IO.File.Copy(s.ToText(TextSpan.FileNameEncoding), d.ToText(TextSpan.FileNameEncoding));
                return 1;
            }
            catch {
                return 0;
            }
        }

        /// <summary>
        /// The two-argument File.Move throws when the destination already exists, which returns 0;
        /// on success the source name no longer exists.
        /// </summary>
        public static byte MoveFile(BytePtr src, BytePtr dst) {
            try {
                TextSpan s = default(TextSpan), d = default(TextSpan);
                InitText(ref s, src, TextSpan.FileNameEncoding);
                InitText(ref d, dst, TextSpan.FileNameEncoding);
                System.IO.File.Move(s.ToText(TextSpan.FileNameEncoding), d.ToText(TextSpan.FileNameEncoding));
                return 1;
            }
            catch {
                return 0;
            }
        }

        /// <summary>
        /// Performs an overwriting move: an existing destination is deleted first, then the source
        /// is moved onto its name. The two steps run one after the other, so if the move throws
        /// after the delete succeeded, the old destination is already gone and the result is 0.
        /// </summary>
        public static byte ReplaceFile(BytePtr src, BytePtr dst) {
            try {
                TextSpan s = default(TextSpan), d = default(TextSpan);
                InitText(ref s, src, TextSpan.FileNameEncoding);
                InitText(ref d, dst, TextSpan.FileNameEncoding);
                // Only an existing destination is deleted. DeleteFile reconverts dst from its
                // original pointer, and a 0 from it stops the method before the move is tried.
                if (System.IO.File.Exists(d.ToText(TextSpan.FileNameEncoding))) {
                    if (DeleteFile(dst) == 0) {
                        return 0;
                    }
                }
                System.IO.File.Move(s.ToText(TextSpan.FileNameEncoding), d.ToText(TextSpan.FileNameEncoding));
                return 1;
            }
            catch {
                return 0;
            }
        }

        /// <summary>
        /// Reads the file length through FileInfo. FileInfo.Length throws FileNotFoundException for
        /// a missing file, and that or any other exception returns 0 with size unchanged.
        /// </summary>
        public static byte TryGetSize(BytePtr dstpath, ref Int64 size) {
            try {
                TextSpan p = default(TextSpan);
                InitText(ref p, dstpath, TextSpan.FileNameEncoding);
                String s = p.ToText(TextSpan.FileNameEncoding);
                System.IO.FileInfo fi = new System.IO.FileInfo(s);
                size = fi.Length;
                return 1;
            }
            catch {
                return 0;
            }
        }

        /// <summary>
        /// Reads the last-write time in UTC and stores it in v as whole seconds since the fixed
        /// epoch built below. Only the path conversion and the time lookup sit inside the try, so a
        /// failure there returns 0 with v untouched; once past the try, the method always returns
        /// 1.
        /// </summary>
        public static byte TryGetModifiedTime(BytePtr srcpath, ref uint v) {
            DateTime dt;
            try {
                TextSpan p = default(TextSpan);
                InitText(ref p, srcpath, TextSpan.FileNameEncoding);
                String s = p.ToText(TextSpan.FileNameEncoding);
                dt = System.IO.File.GetLastWriteTimeUtc(s);
            }
            catch {
                return 0;
            }
            // The epoch has unspecified kind and is subtracted from a UTC value. DateTime
            // subtraction ignores Kind, so the difference is taken on the raw clock values, and
            // the uint cast drops the fraction.
            DateTime dt0 = new DateTime(2000, 1, 1);
            TimeSpan ts = (dt - dt0);
            v = (uint)ts.TotalSeconds;
            return 1;
        }

        /// <summary>
        /// Directory.CreateDirectory creates every missing parent and succeeds quietly when the
        /// directory already exists, so 1 covers both cases; 0 means it threw, for example because
        /// a file has the same name.
        /// </summary>
        public static byte CreateDirectory(BytePtr dstpath) {
            try {
                TextSpan p = default(TextSpan);
                InitText(ref p, dstpath, TextSpan.FileNameEncoding);
                String s = p.ToText(TextSpan.FileNameEncoding);
                System.IO.Directory.CreateDirectory(s);
                return 1;
            }
            catch {
                return 0;
            }
        }

        /// <summary>
        /// Same modal pattern as ShowConnectDialog: 1 for DialogResult.OK, 0 for anything else, and
        /// owner must implement IWin32Window.
        /// </summary>
        public static byte ShowOptionsDialog(Object owner, DiskOptions cmd) {
            using (OptionsDialog dlg = new OptionsDialog(cmd)) {
                if (dlg.ShowDialog((System.Windows.Forms.IWin32Window)owner) != System.Windows.Forms.DialogResult.OK) {
                    return 0;
                }
                return 1;
            }
        }

        /// <summary>
        /// Progress bridge that CloneDisk hands to Module.VixDiskLib_Clone. p0 must be a
        /// ProgressState whose Callback is a ProgressCallback, or the casts throw
        /// InvalidCastException. x is forwarded as the current value against a fixed total of 100,
        /// so it reads as a percentage, and the ProgressState's own State goes along with it.
        /// </summary>
        public static sbyte ReportProgress(Object p0, int x) {
            VMwareVmdkOfficial.ProgressState cp = (VMwareVmdkOfficial.ProgressState)p0;
            ProgressCallback d = (ProgressCallback)cp.Callback;
            byte b = d.Invoke((uint)x, 100, cp.State);
            // Any nonzero byte from the callback becomes 1 and zero stays 0; CloneDisk treats 0 as
            // a refusal and returns 1.
            sbyte ret = ((0 == b) ? (sbyte)0 : (sbyte)1);
            return ret;
        }

        /// <summary>
        /// Unpacks CallbackPairD and forwards (current, total, state) to the caller's delegate
        /// through DynamicInvoke. That delegate must return a byte, or the unboxing cast throws.
        /// </summary>
        public static byte InvokePercentCallback(uint _p0, uint _p1, Object _params) {
            object[] objs;
            CallbackPairD pair = (CallbackPairD)_params;
            objs = new object[3];
            objs[0] = _p0;
            objs[1] = _p1;
            objs[2] = pair.State;
            // The boxed arguments are uint, uint and the pair's State, so the target delegate must
            // take exactly those parameter types; on a mismatch DynamicInvoke throws instead of
            // converting.
            byte result = (byte)(pair.Callback.DynamicInvoke(objs));
            return result;
        }

        /// <summary>
        /// Clones the source disk described by o0, a CloneContext, to its destination through
        /// Module.VixDiskLib_Clone, reporting progress to o1, the caller's delegate, with o2 as its
        /// state. Returns 0 on success. Returns 1 when the callback answers 0 at the 0% or 100%
        /// report, or when the low 16 bits of the library result equal 10. Any other nonzero
        /// library result returns -215 with ErrorCode set.
        /// </summary>
        public static int CloneDisk(Object o0, Object o1, Object o2) {
            CloneContext p = (CloneContext)o0;
            int ret;
            VMwareVmdkOfficial.ProgressState dlgparams;
            ulong orErr;
            CallbackPairD percentp;
            CreateParams dstConnectParams;
            dstConnectParams = default(CreateParams);
            // The three settings are cast to int and used as indices into the CloneTables arrays,
            // so a value outside a table's range throws IndexOutOfRangeException before anything
            // is cloned.
            dstConnectParams.DiskType = CloneTables.DiskTypes[(int)p.Settings.DiskType];
            dstConnectParams.AdapterType = CloneTables.AdapterTypes[(int)p.Settings.AdapterType];
            dstConnectParams.HwVersion = CloneTables.HwVersions[(int)p.Settings.HwVersion];
            // The destination is created with the same capacity as the source.
            dstConnectParams.Capacity = p.SourceInfo.Capacity;
            // Two wrappers nest here: percentp pairs the caller's delegate with o2, and dlgparams
            // pairs InvokePercentCallback with percentp. ReportProgress(dlgparams, x) therefore
            // ends up calling the caller's delegate with (x, 100, o2).
            percentp = new CallbackPairD();
            percentp.Callback = (Delegate)o1;
            percentp.State = o2;
            dlgparams = new VMwareVmdkOfficial.ProgressState();
            dlgparams.Callback = new ProgressCallback(InvokePercentCallback);
            dlgparams.State = percentp;
            // An initial 0% report lets the caller decline before any work is done; a 0 reply
            // skips the clone entirely.
            if (0 == ReportProgress(dlgparams, 0)) {
                ret = 1;
            }
            else {
                // ReportProgress is supplied as the progress function with dlgparams as its data,
                // so every progress step from the library reaches the caller's delegate through
                // the same two wrappers.
                orErr = Module.VixDiskLib_Clone(p.DestConnection, p.DestPath, p.SourceConnection, p.SourcePath, ref dstConnectParams, new ProgressFunc(ReportProgress), dlgparams, 1);
                // Only the low 16 bits are tested here. A value of 10 returns 1, the same as a
                // declined progress report, and ErrorCode is not written.
                if (10 == (orErr & 0xFFFF)) {
                    ret = 1;
                }
                else if (0 != orErr) {
                    p.ErrorCode = orErr;
                    ret = -215;
                }
                else {
                    // After a successful clone a closing 100% report is made; a 0 reply still
                    // turns the result into 1 even though the destination is complete.
                    if (0 == ReportProgress(dlgparams, 100)) {
                        ret = 1;
                    }
                    else {
                        ret = 0;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Same modal pattern as the other dialog helpers, returning 1 only for DialogResult.OK.
        /// </summary>
        public static byte ShowCloneDialog(Object owner, CloneRequest cmd) {
            using (CloneDialog dlg = new CloneDialog(cmd)) {
                if (dlg.ShowDialog((System.Windows.Forms.IWin32Window)owner) != System.Windows.Forms.DialogResult.OK) {
                    return 0;
                }
                return 1;
            }
        }

        public static ConnectSettings CreateConnectSettings() {
            ConnectSettings settings = new ConnectSettings();
            return settings;
        }

        public static DiskSession CreateSession() {
            DiskSession session = new DiskSession();
            return session;
        }

        /// <summary>
        /// Runs the CallbackPairA delegate with two ulong values and the stored State. The delegate
        /// must take (ulong, ulong, object) and return a byte, or DynamicInvoke or the unboxing
        /// cast throws.
        /// </summary>
        public static byte InvokeCallbackA(ulong _p1, ulong _p2, Object _params) {
            CallbackPairA pair = (CallbackPairA)_params;
            object[] objs = new object[3];
            objs[0] = _p1;
            objs[1] = _p2;
            objs[2] = pair.State;
            byte b = (byte)(pair.Callback.DynamicInvoke(objs));
            return b;
        }

        /// <summary>
        /// Same unpacking for CallbackPairB, passing a CallbackEvent and an object ahead of State;
        /// the delegate's boxed result must be an int.
        /// </summary>
        public static int InvokeCallbackB(CallbackEvent _p1, Object _p2, Object _params) {
            CallbackPairB pair = (CallbackPairB)_params;
            object[] objs = new object[3];
            objs[0] = _p1;
            objs[1] = _p2;
            objs[2] = pair.State;
            int rv = (int)(pair.Callback.DynamicInvoke(objs));
            return rv;
        }

        /// <summary>
        /// Single-value form for CallbackPairC: the delegate receives the uint and State and must
        /// return a byte.
        /// </summary>
        public static byte InvokeCallbackC(uint _p, Object _params) {
            CallbackPairC pair = (CallbackPairC)_params;
            object[] objs = new object[2];
            objs[0] = _p;
            objs[1] = pair.State;
            byte b = (byte)(pair.Callback.DynamicInvoke(objs));
            return b;
        }

        /// <summary>
        /// Same shape as InvokePercentCallback: two uint values and State, with a byte result.
        /// </summary>
        public static byte InvokeCallbackD(uint _p1, uint _p2, Object _params) {
            CallbackPairD pair = (CallbackPairD)_params;
            object[] objs = new object[3];
            objs[0] = _p1;
            objs[1] = _p2;
            objs[2] = pair.State;
            byte b = (byte)(pair.Callback.DynamicInvoke(objs));
            return b;
        }

        /// <summary>
        /// Unlike the other bridges, the pair object arrives as the first parameter and State is
        /// passed first, followed by o1, o2 and conns; the boxed result must be an int.
        /// </summary>
        public static int InvokeCallbackE(Object obj, Object o1, Object o2, Object conns) {
            CallbackPairE cp = (CallbackPairE)obj;
            object[] objs = new object[4];
            objs[0] = cp.State;
            objs[1] = o1;
            objs[2] = o2;
            objs[3] = conns;
            int ret = (int)(cp.Callback.DynamicInvoke(objs));
            return ret;
        }

        /// <summary>
        /// Returns 1 when the options dialog is cancelled and 0 when it is confirmed. parent
        /// carries the DiskOptions, and sharedmem is the window owner.
        /// </summary>
        public static int ShowOptions(Object parent, string hostname, Object sharedmem) {
            DiskOptions dlgparams;
            int ret;

            dlgparams = (DiskOptions)parent;
            if (0 == ShowOptionsDialog(sharedmem, dlgparams)) {
                ret = 1;
            }
            else {
                ret = 0;
            }
            return ret;
        }

        /// <summary>
        /// Shows the connect dialog seeded from the shared SyncLock settings and, if the user
        /// confirms, opens a connection into connection. Returns -205 when no settings object is
        /// available, 1 when the dialog is cancelled, 0 after a successful connect, and -215 when
        /// the connect call fails, with the library's code stored in err. err is written only on
        /// that failure path.
        /// </summary>
        public static int Connect(ref nint connection, Object owner, byte readonly_mode, ref ulong err) {
            ConnectSettings cmd = null;
            cmd = CreateConnectSettings();
            int ret;
            if (null == cmd) {
                ret = -205;
            } else {
                cmd.CopyFrom(VMwareVmdkOfficial.SyncLock);
                // readonly_mode is forwarded as the dialog's get_filespec flag.
                if (0 == ShowConnectDialog(owner, cmd, readonly_mode)) {
                    ret = 1;
                }
                else {
                    // The confirmed settings are saved to the shared object before the connect
                    // attempt, so they persist even if connecting fails.
                    VMwareVmdkOfficial.SyncLock.CopyFrom(cmd);
                    UInt64 ok;
                    if (0 != cmd.IsLocal) {
                        // A local connection passes IntPtr.Zero instead of a parameter block.
                        ok = Module.VixDiskLib_Connect(System.IntPtr.Zero, ref connection);
                    } else {
                        // CredType 1 selects user name and password. Every other value, not only
                        // 2, takes the session branch, which writes CredType 2 into the
                        // parameters.
                        if (1 == cmd.CredType) {
                            UidPasswdConnectParams cp = default(UidPasswdConnectParams);
                            cp.VmxSpec = cmd.VmxSpec;
                            cp.ServerName = cmd.ServerName;
                            cp.Thumbprint = cmd.Thumbprint;
                            cp.CredType = 1;
                            cp.Creds.UidPasswd.UserName = cmd.UserName;
                            cp.Creds.UidPasswd.Password = cmd.Password;
                            cp.Port = cmd.Port;
                            ok = Module.VixDiskLib_Connect_UidPasswd(ref cp, ref connection);
                        } else {
                            SessionIdConnectParams cp = default(SessionIdConnectParams);
                            cp.VmxSpec = cmd.VmxSpec;
                            cp.ServerName = cmd.ServerName;
                            cp.Thumbprint = cmd.Thumbprint;
                            cp.CredType = 2;
                            cp.Creds.SessionId.Cookie = cmd.Cookie;
                            cp.Creds.SessionId.UserName = cmd.SessionUserName;
                            cp.Creds.SessionId.Key = cmd.SessionKey;
                            cp.Port = cmd.Port;
                            ok = Module.VixDiskLib_Connect_SessionId(ref cp, ref connection);
                        }
                    }
                    // Zero from the library means success; any other value is returned through err
                    // and mapped to -215.
                    if (0 == ok) {
                        ret = 0;
                    } else {
                        ret = -215;
                        err = ok;
                    }
                }
            }
            if (null != cmd) {
                Release(cmd);
            }
            return ret;
        }

        /// <summary>
        /// Copies nblks * 10 bytes from buf into cp.Buffer starting at byte nblk * 10, then zeroes
        /// cp.Offset; the result is always 1. Example: nblk 3 and nblks 2 copy 20 bytes to byte
        /// offset 30.
        /// </summary>
        public static byte StoreBlocks(Object ctx, ulong nblk, uint nblks, BytePtr buf) {
            WriteRequest cp = (WriteRequest)ctx;
            byte ret;
            // nblk * 10 is computed in ulong, then narrowed to uint and int, so the destination
            // offset must fit in int.
            MutableBytePtr memTemp = MutableBytePtr.Advance(ref cp.Buffer, (int)((uint)(nblk * 10)));
            BytePtr pData = buf;
            MutableBytePtr.Copy(ref pData, ref memTemp, (int)nblks * 10);
            cp.Offset = 0;
            ret = 1;
            return ret;
        }

        public static CreateOptions CreateCreateOptions() {
            CreateOptions cp = new CreateOptions();
            return cp;
        }

        /// <summary>
        /// BeginCreate and EndCreate do nothing with their argument.
        /// </summary>
        public static void BeginCreate(CreateOptions ctx) {
            // ignore.
        }

        public static void EndCreate(CreateOptions ctx) {
            // ignore.
        }

        /// <summary>
        /// Returns -216 for every input without reading ctx or info.
        /// </summary>
        public static int AttachOptions(CreateOptions ctx, OpenOptions info) {
            return -216;
        }

        /// <summary>
        /// Calls ctx.Callback with (State, startSector, numSectors, buffer), where
        /// PackMutablePointer flattens the buffer into an object[] of array and offset. The
        /// delegate must accept those boxed types and return an int, which is passed back
        /// unchanged. CheckSectorsEmpty uses this overload to fill its sector bitmap.
        /// </summary>
        public static int InvokeCreateCallback(CreateOptions ctx, uint startSector, uint numSectors, MutableBytePtr buf) {
            int ret;
            object[] objs = new object[4];
            objs[0] = ctx.State;
            objs[1] = startSector;
            objs[2] = numSectors;
            objs[3] = PackMutablePointer(buf);
            ret = (int)(ctx.Callback.DynamicInvoke(objs));
            return ret;
        }

        /// <summary>
        /// Variant for a read-only buffer that also carries one byte in and out: byRetbuf goes into
        /// a one-element array, and bytes[0] is copied back into byRetbuf after the call.
        /// </summary>
        public static int InvokeCreateCallback(CreateOptions ctx, uint startSector, uint numSectors, ref byte byRetbuf, BytePtr buf) {
            int ret;
            object[] objs = new object[5];
            objs[0] = ctx.State;
            objs[1] = startSector;
            objs[2] = numSectors;
            // The array serves as the mutable cell; the delegate may change its only element.
            byte[] bytes = new byte[1];
            bytes[0] = byRetbuf;
            objs[3] = bytes;
            objs[4] = PackPointer(buf);
            ret = (int)(ctx.Callback.DynamicInvoke(objs));
            byRetbuf = bytes[0];
            return ret;
        }

        /// <summary>
        /// Fills ctx from args and returns it, or returns null without touching ctx when args is
        /// null, empty or has a null first element. Otherwise args needs at least three elements:
        /// state, then the callback and completion delegates. A shorter array throws
        /// IndexOutOfRangeException, and a non-delegate element throws InvalidCastException.
        /// </summary>
        public static CreateOptions InitCreateOptions(object[] args, CreateOptions ctx) {
            CreateOptions ret;
            if ((null == args) || (0 == args.Length) || (null == args[0])) {
                ret = null;
            } else {
                ctx.State = args[0];
                ctx.Callback = (System.Delegate)(args[1]);
                ctx.Completion = (System.Delegate)(args[2]);
                ret = ctx;
            }
            return ret;
        }

        public static OpenOptions CreateOpenOptions() {
            OpenOptions v = new OpenOptions();
            return v;
        }

        /// <summary>
        /// The four geometry fields travel in a uint[] so the callback can overwrite them in place.
        /// They are copied back in the same order: total sectors, heads, sectors per track, sector
        /// size.
        /// </summary>
        public static void QueryGeometry(OpenOptions ctx, ref DiskGeometry v) {
            uint[] args = new uint[4];
            args[0] = v.TotalSectors;
            args[1] = v.Heads;
            args[2] = v.SectorsPerTrack;
            args[3] = v.SectorSize;
            object[] objs = new object[2];
            objs[0] = ctx.State;
            objs[1] = args;
            // The callback's return value is not read; only the values it leaves in args come back
            // into v.
            ctx.ProgressCallback.DynamicInvoke(objs);
            v.TotalSectors = args[0];
            v.Heads = args[1];
            v.SectorsPerTrack = args[2];
            v.SectorSize = args[3];
        }

        /// <summary>
        /// Forwards a read request to ctx.ReadCallback with the buffer flattened by
        /// PackMutablePointer. startSector is boxed as long, unlike the uint sectors in the other
        /// bridges, so the delegate's second parameter must be long; its boxed result must be an
        /// int.
        /// </summary>
        public static int ReadSectors(OpenOptions ctx, long startSector, uint numSectors, MutableBytePtr buf) {
            int ret;
            object[] objs = new object[4];
            objs[0] = ctx.State;
            objs[1] = startSector;
            objs[2] = numSectors;
            objs[3] = PackMutablePointer(buf);
            ret = (int)(ctx.ReadCallback.DynamicInvoke(objs));
            return ret;
        }

        /// <summary>
        /// Adds p to the running Reserved total, then calls cp.Callback with Offset and
        /// TotalSectors, which this method leaves unchanged, plus State. o0 must be a
        /// WriteProgressState.
        /// </summary>
        public static byte OnWriteProgress(uint p, Object o0) {
            WriteProgressState cp = (WriteProgressState)o0;
            cp.Reserved = cp.Reserved + p;
            byte ret = cp.Callback(cp.Offset, cp.TotalSectors, cp.State);
            return ret;
        }

        /// <summary>
        /// Returns a new delegate over OnWriteProgress on each call.
        /// </summary>
        public static ProgressNotify CreateWriteProgressCallback() {
            ProgressNotify delgCallback = new ProgressNotify(OnWriteProgress);
            return delgCallback;
        }

        /// <summary>
        /// Sends a write request to ctx.WriteCallback with seven boxed arguments: the open state,
        /// the create state or null, the sector range, a one-element array carrying byRetbuf, the
        /// progress delegate and the user data. The delegate may change the array's byte, which is
        /// copied back into byRetbuf after the call; its boxed result must be an int.
        /// </summary>
        public static int WriteSectors(OpenOptions ctx, CreateOptions options, uint startSector, uint numSectors, ref byte byRetbuf, ProgressNotify delgCallback, object objUserData) {
            int ret;
            object[] objs = new object[7];
            objs[0] = ctx.State;
            // A null options passes null in the create-state slot instead of throwing.
            if (null == options) {
                objs[1] = null;
            } else {
                objs[1] = options.State;
            }
            objs[2] = startSector;
            objs[3] = numSectors;
            byte[] bytes = new byte[1];
            bytes[0] = byRetbuf;
            objs[4] = bytes;
            objs[5] = delgCallback;
            objs[6] = objUserData;
            ret = (int)(ctx.WriteCallback.DynamicInvoke(objs));
            byRetbuf = bytes[0];
            return ret;
        }

        /// <summary>
        /// Same contract as InitCreateOptions, but args needs four elements: state, then the
        /// progress, read and write delegates in that order.
        /// </summary>
        public static OpenOptions InitOpenOptions(object[] args, OpenOptions ctx) {
            OpenOptions ret;
            if ((null == args) || (0 == args.Length) || (null == args[0])) {
                ret = null;
            } else {
                ctx.State = args[0];
                ctx.ProgressCallback = (System.Delegate)(args[1]);
                ctx.ReadCallback = (System.Delegate)(args[2]);
                ctx.WriteCallback = (System.Delegate)(args[3]);
                ret = ctx;
            }
            return ret;
        }

        /// <summary>
        /// Prepares a walk over the sector range that begins at startSector and holds remainSectors
        /// sectors, cut at multiples of numSectors. The first piece runs from its offset inside the
        /// block to the block end, capped at the total. Example: block size 8, start 13, total 20
        /// give index 1, offset 5 and count 3; NextBlock then yields counts 8, 8 and 1, summing to
        /// 20.
        /// </summary>
        public static void InitBlockIterator(ref BlockIterator64 ctx, uint numSectors, ulong startSector, ulong remainSectors) {
            ctx.BlockSize = numSectors;
            ctx.Start = startSector;
            ctx.Total = remainSectors;
            // A block size of 0 divides by zero and throws DivideByZeroException.
            ctx.BlockIndex = (uint)(ctx.Start / ctx.BlockSize);
            ctx.BlockOffset = (uint)(ctx.Start % ctx.BlockSize);
            ctx.Count = ctx.BlockSize - ctx.BlockOffset;
            if (ctx.Count > ctx.Total) {
                ctx.Count = (uint)ctx.Total;
            }
            ctx.Remaining = ctx.Total;
        }

        /// <summary>
        /// Remaining is unsigned, so the test amounts to Remaining != 0.
        /// </summary>
        public static byte HasMoreBlocks(ref BlockIterator64 ctx) {
            byte ret = (ctx.Remaining <= 0) ? (byte)0 : (byte)1;
            return ret;
        }

        /// <summary>
        /// Consumes the current piece. Only the first piece can begin inside a block, so later ones
        /// start at offset 0 and take a whole block or the shorter tail. In the example, Remaining
        /// goes 17, 9, 1 and then 0.
        /// </summary>
        public static void NextBlock(ref BlockIterator64 ctx) {
            ctx.Remaining = ctx.Remaining - ctx.Count;
            ctx.BlockIndex++;
            ctx.BlockOffset = 0;
            uint x;
            if (ctx.Remaining > ctx.BlockSize) {
                x = ctx.BlockSize;
            } else {
                x = (uint)ctx.Remaining;
            }
            ctx.Count = x;
        }

        /// <summary>
        /// Absolute sector of the current piece: block size times block index plus offset. In the
        /// example the pieces start at 8*1+5 = 13, then 16, 24 and 32.
        /// </summary>
        public static ulong GetBlockPosition(ref BlockIterator64 ctx) {
            ulong ret = ((ulong)(ctx.BlockSize) * (ulong)(ctx.BlockIndex)) + (ulong)(ctx.BlockOffset);
            return ret;
        }

        /// <summary>
        /// 32-bit form of the same walk with every field uint, and the same divide-by-zero rule for
        /// a zero block size.
        /// </summary>
        public static void InitBlockIterator(ref BlockIterator32 ctx, uint numSectors, uint startSector, uint remainSectors) {
            ctx.BlockSize = numSectors;
            ctx.Start = startSector;
            ctx.Total = remainSectors;
            ctx.BlockIndex = ctx.Start / ctx.BlockSize;
            ctx.BlockOffset = ctx.Start % ctx.BlockSize;
            ctx.Count = ctx.BlockSize - ctx.BlockOffset;
            if (ctx.Count > ctx.Total) {
                ctx.Count = ctx.Total;
            }
            ctx.Remaining = ctx.Total;
        }

        public static byte HasMoreBlocks(ref BlockIterator32 ctx) {
            byte ret = (ctx.Remaining <= 0) ? (byte)0 : (byte)1;
            return ret;
        }

        public static void NextBlock(ref BlockIterator32 ctx) {
            ctx.Remaining = ctx.Remaining - ctx.Count;
            ctx.BlockIndex++;
            ctx.BlockOffset = 0;
            uint x;
            if (ctx.Remaining > ctx.BlockSize) {
                x = ctx.BlockSize;
            } else {
                x = ctx.Remaining;
            }
            ctx.Count = x;
        }

        public static uint GetBlockPosition(ref BlockIterator32 ctx) {
            // The product is uint arithmetic, so positions past uint.MaxValue wrap.
            uint ret = ((ctx.BlockSize) * (ctx.BlockIndex)) + (ctx.BlockOffset);
            return ret;
        }

        /// <summary>
        /// Cuts a count into chunks of at most MaxCount while tracking Index and Completed.
        /// Example: MaxCount 4 and total 10 give counts 4, 4 and 2 with Completed 0, 4 and 8.
        /// MaxCount must be nonzero: with 0 every Count is 0 and Remaining never shrinks.
        /// </summary>
        public static void InitChunkIterator(ref ChunkIterator64 ctx, uint maxNumSectors, ulong remainByte) {
            ctx.Index = 0;
            ctx.Completed = 0;
            ctx.Total = remainByte;
            ctx.Remaining = remainByte;
            ctx.MaxCount = maxNumSectors;
            if (ctx.Remaining > ctx.MaxCount) {
                ctx.Count = ctx.MaxCount;
            } else {
                ctx.Count = (uint)ctx.Remaining;
            }
        }

        /// <summary>
        /// Remaining is unsigned, so this tests Remaining != 0.
        /// </summary>
        public static byte HasMoreChunks(ref ChunkIterator64 ctx) {
            byte ret = (ctx.Remaining <= 0) ? (byte)0 : (byte)1;
            return ret;
        }

        /// <summary>
        /// Adds the finished chunk to Completed before shrinking Remaining, so Completed always
        /// equals Total minus Remaining; the next count is MaxCount or the shorter tail.
        /// </summary>
        public static void NextChunk(ref ChunkIterator64 ctx) {
            ctx.Completed = ctx.Completed + ctx.Count;   //completed.
            ctx.Remaining = ctx.Remaining - ctx.Count;   //remain.
            ctx.Index++;
            if (ctx.Remaining > ctx.MaxCount) {
                ctx.Count = ctx.MaxCount;
            } else {
                ctx.Count = (uint)ctx.Remaining;
            }
        }

        /// <summary>
        /// 32-bit form of the chunk walk with identical rules; CheckSectorsEmpty uses it to step
        /// through sectors.
        /// </summary>
        public static void InitChunkIterator(ref ChunkIterator32 ctx, uint numSectors, uint remainSectors) {
            ctx.Index = 0;
            ctx.Completed = 0;
            ctx.Total = remainSectors;
            ctx.Remaining = remainSectors;
            ctx.MaxCount = numSectors;
            if (ctx.Remaining > ctx.MaxCount) {
                ctx.Count = ctx.MaxCount;
            } else {
                ctx.Count = ctx.Remaining;
            }
        }

        public static byte HasMoreChunks(ref ChunkIterator32 ctx) {
            byte ret = (ctx.Remaining <= 0) ? (byte)0 : (byte)1;
            return ret;
        }

        public static void NextChunk(ref ChunkIterator32 ctx) {
            ctx.Completed = ctx.Completed + ctx.Count;   //completed.
            ctx.Remaining = ctx.Remaining - ctx.Count;   //remain.
            ctx.Index++;
            if (ctx.Remaining > ctx.MaxCount) {
                ctx.Count = ctx.MaxCount;
            } else {
                ctx.Count = ctx.Remaining;
            }
        }

        /// <summary>
        /// GetLowByte returns bits 0-7 and GetHighByte bits 8-15, so 0x1234 gives 0x34 and 0x12.
        /// </summary>
        public static byte GetLowByte(ushort val) {
            byte ret = (byte)(val & 0xFF);
            return ret;
        }

        public static byte GetHighByte(ushort val) {
            byte ret = (byte)(val >> 8);
            return ret;
        }

        /// <summary>
        /// b0 becomes the low byte and b1 the high byte, the inverse of the two getters above:
        /// (0x34, 0x12) gives 0x1234.
        /// </summary>
        public static ushort MakeUInt16(byte b0, byte b1) {
            ushort ret = (ushort)((((uint)b1) << 8) + b0);
            return ret;
        }

        /// <summary>
        /// GetByte0 through GetByte3 number bytes from least significant, so 0x11223344 gives 0x44,
        /// 0x33, 0x22 and 0x11.
        /// </summary>
        public static byte GetByte0(uint val) {
            byte ret = (byte)(val & 0xFF);
            return ret;
        }

        public static byte GetByte1(uint val) {
            byte ret = (byte)((val >> 8) & 0xFF);
            return ret;
        }

        public static byte GetByte2(uint val) {
            byte ret = (byte)((val >> 16) & 0xFF);
            return ret;
        }

        public static byte GetByte3(uint val) {
            byte ret = (byte)((val >> 24) & 0xFF);
            return ret;
        }

        public static ushort GetLowWord(uint val) {
            ushort ret = (ushort)(val & 0xFFFF);
            return ret;
        }

        /// <summary>
        /// A 16-bit window over bits 8-23, not the high half: 0x11223344 gives 0x2233.
        /// </summary>
        public static ushort GetMiddleWord(uint val) {
            ushort ret = (ushort)((val >> 8) & 0xFFFF);
            return ret;
        }

        /// <summary>
        /// Bits 16-31: 0x11223344 gives 0x1122.
        /// </summary>
        public static ushort GetHighWord(uint val) {
            ushort ret = (ushort)((val >> 16) & 0xFFFF);
            return ret;
        }

        /// <summary>
        /// hi fills bits 16-31 and lo bits 0-15, so (0x3344, 0x1122) gives 0x11223344.
        /// </summary>
        public static uint MakeUInt32(ushort lo, ushort hi) {
            uint ret = ((uint)(hi) << 16) + lo;
            return ret;
        }

        /// <summary>
        /// Inverse of GetByte0, GetMiddleWord and GetByte3: lo fills bits 0-7, mi bits 8-23 and hi
        /// bits 24-31, so (0x44, 0x2233, 0x11) rebuilds 0x11223344. The fields do not overlap, so
        /// the sum never carries.
        /// </summary>
        public static uint MakeUInt32(byte lo, ushort mi, byte hi) {
            uint ret = (uint)(lo) + ((uint)(mi) << 8) + ((uint)(hi) << 24);
            return ret;
        }

        /// <summary>
        /// Each ulong byte extractor shifts right by 8 times its byte number, narrows to uint and
        /// masks, so GetByte7 yields the most significant byte.
        /// </summary>
        public static byte GetByte0(ulong val) {
            byte ret = (byte)((uint)(val) & 0xFF);
            return ret;
        }

        public static byte GetByte1(ulong val) {
            byte ret = (byte)((uint)(val >> 8) & 0xFF);
            return ret;
        }

        public static byte GetByte2(ulong val) {
            byte ret = (byte)((uint)(val >> 16) & 0xFF);
            return ret;
        }

        public static byte GetByte3(ulong val) {
            byte ret = (byte)((uint)(val >> 24) & 0xFF);
            return ret;
        }

        public static byte GetByte4(ulong val) {
            byte ret = (byte)((uint)(val >> 32) & 0xFF);
            return ret;
        }

        public static byte GetByte5(ulong val) {
            byte ret = (byte)((uint)(val >> 40) & 0xFF);
            return ret;
        }

        public static byte GetByte6(ulong val) {
            byte ret = (byte)((uint)(val >> 48) & 0xFF);
            return ret;
        }

        public static byte GetByte7(ulong val) {
            byte ret = (byte)((uint)(val >> 56) & 0xFF);
            return ret;
        }

        /// <summary>
        /// Each GetWordN returns the 16 bits that begin at bit N. The windows at 8, 24 and 40
        /// overlap their neighbours and pair with the five-part MakeUInt64 below.
        /// </summary>
        public static ushort GetWord0(ulong val) {
            ushort ret = (ushort)((uint)(val) & 0xFFFF);
            return ret;
        }

        public static ushort GetWord8(ulong val) {
            ushort ret = (ushort)((uint)(val >> 8) & 0xFFFF);
            return ret;
        }

        public static ushort GetWord16(ulong val) {
            ushort ret = (ushort)((uint)(val >> 16) & 0xFFFF);
            return ret;
        }

        public static ushort GetWord24(ulong val) {
            ushort ret = (ushort)((uint)(val >> 24) & 0xFFFF);
            return ret;
        }

        public static ushort GetWord32(ulong val) {
            ushort ret = (ushort)((uint)(val >> 32) & 0xFFFF);
            return ret;
        }

        public static ushort GetWord40(ulong val) {
            ushort ret = (ushort)((uint)(val >> 40) & 0xFFFF);
            return ret;
        }

        public static ushort GetWord48(ulong val) {
            ushort ret = (ushort)((uint)(val >> 48) & 0xFFFF);
            return ret;
        }

        /// <summary>
        /// Assembles four 16-bit parts from least to most significant: lllo is bits 0-15, llhi
        /// 16-31, hllo 32-47 and hlhi 48-63.
        /// </summary>
        public static ulong MakeUInt64(ushort lllo, ushort llhi, ushort hllo, ushort hlhi) {
            ulong v = (((ulong)(hlhi) << 48) +
             ((ulong)(hllo) << 32) +
             ((ulong)(llhi) << 16) +
             ((ulong)(lllo)));
            return v;
        }

        /// <summary>
        /// Inverse of GetByte0, GetWord8, GetWord24, GetWord40 and GetByte7: lllo fills bits 0-7,
        /// llhi 8-23, hllo 24-39, hlhi 40-55 and hhlo 56-63, so the five parts never overlap.
        /// </summary>
        public static ulong MakeUInt64(byte lllo, ushort llhi, ushort hllo, ushort hlhi, byte hhlo) {
            ulong v = (((ulong)(hhlo) << 56) +
             ((ulong)(hlhi) << 40) +
             ((ulong)(hllo) << 24) +
             ((ulong)(llhi) << 8) +
             ((ulong)(lllo)));
            return v;
        }

        /// <summary>
        /// Returns the same reference it receives.
        /// </summary>
        public static Object PassThrough(Object @object) {
            Object ret = @object;
            return ret;
        }

        /// <summary>
        /// Uses reflection to copy every public field of src's runtime type onto dest. dest must be
        /// of that type or derive from it, or SetValue throws ArgumentException. The copy is
        /// shallow, so reference-typed fields end up shared by both objects.
        /// </summary>
        public static void CopyFields(Object src, Object dest) {
            System.Reflection.FieldInfo[] infos = src.GetType().GetFields();
            for (int i = 0; i < infos.Length; ++i) {
                System.Reflection.FieldInfo info = infos[i];
                info.SetValue(dest, info.GetValue(src));
            }
        }

        /// <summary>
        /// These six read and write helpers pass straight through to their Raw counterparts.
        /// </summary>
        public static ushort ReadUInt16(BytePtr p) {
            ushort x = ReadUInt16Raw(p);
            return x;
        }

        public static uint ReadUInt32(BytePtr p) {
            uint x = ReadUInt32Raw(p);
            return x;
        }

        public static ulong ReadUInt64(BytePtr p) {
            ulong x = ReadUInt64Raw(p);
            return x;
        }

        public static void WriteUInt16(ushort val, MutableBytePtr p) {
            WriteUInt16Raw(val, p);
        }

        public static void WriteUInt32(uint val, MutableBytePtr p) {
            WriteUInt32Raw(val, p);
        }

        public static void WriteUInt64(ulong val, MutableBytePtr p) {
            WriteUInt64Raw(val, p);
        }

        /// <summary>
        /// Rebuilds a read-only pointer from the two-element form made by PackPointer: args[0] must
        /// be the byte array and args[1] the boxed int offset.
        /// </summary>
        public static BytePtr UnpackPointer(Object[] args) {
            BytePtr ret;
            ByteArrayBuffer buffer;
            int pos;
            byte[] b = (byte[])(args[0]);
            pos = (int)(args[1]);
            buffer = new ByteArrayBuffer(b);
            ret = new BytePtr((ByteSource)buffer, pos);
            return ret;
        }

        /// <summary>
        /// Flattens p to {array, offset} so it can pass through DynamicInvoke as plain objects.
        /// p.Source must be a ByteArrayBuffer; any other source makes buffer null, and the next
        /// line throws NullReferenceException.
        /// </summary>
        public static object[] PackPointer(BytePtr p) {
            object[] ret;
            byte[] b;
            ByteArrayBuffer buffer = p.Source as ByteArrayBuffer;
            b = buffer.GetBackingArray() as byte[];
            ret = new object[2];
            ret[0] = b;
            ret[1] = p.Offset;
            return ret;
        }

        /// <summary>
        /// Mutable counterpart of UnpackPointer, wrapping the array as a ByteSink positioned at the
        /// offset.
        /// </summary>
        public static MutableBytePtr UnpackMutablePointer(object[] args) {
            MutableBytePtr ret;
            ByteArrayBuffer buffer;
            int pos;
            byte[] b = (byte[])(args[0]);
            pos = (int)(args[1]);
            buffer = new ByteArrayBuffer(b);
            ret = new MutableBytePtr((ByteSink)buffer, pos);
            return ret;
        }

        /// <summary>
        /// Mutable counterpart of PackPointer; p.Sink must be a ByteArrayBuffer for the same
        /// reason.
        /// </summary>
        public static object[] PackMutablePointer(MutableBytePtr p) {
            object[] ret;
            byte[] b;
            ByteArrayBuffer buffer = p.Sink as ByteArrayBuffer;
            b = buffer.GetBackingArray() as byte[];
            ret = new object[2];
            ret[0] = b;
            ret[1] = p.Offset;
            return ret;
        }

        /// <summary>
        /// Ceiling division for a nonnegative dividend and a positive divisor: 10 and 4 give (10 +
        /// 3) / 4 = 3. A zero divisor throws DivideByZeroException.
        /// </summary>
        public static long DivideRoundUp(long dividend, long divisor) {
            long cand = divisor - 1;
            long mod = dividend + cand;
            long ret = mod / divisor;
            return ret;
        }

        /// <summary>
        /// The uint form wraps if dividend + divisor - 1 passes uint.MaxValue.
        /// </summary>
        public static uint DivideRoundUp(uint dividend, uint divisor) {
            uint cand = divisor - 1;
            uint mod = dividend + cand;
            // Example: 17 sectors at 8 bits per byte need (17 + 7) / 8 = 3 bytes, which is how
            // CheckSectorsEmpty sizes its bitmap.
            uint ret = mod / divisor;
            return ret;
        }

        /// <summary>
        /// n &amp; (n - 1) clears the lowest set bit, so the result is 0 only when at most one bit
        /// was set: 8 &amp; 7 = 0 gives 1, and 12 &amp; 11 = 8 gives 0. Zero also gives 1, because
        /// 0 &amp; 0xFFFFFFFF is 0.
        /// </summary>
        public static byte IsPowerOfTwo(uint n) {
            byte ret = (0 == (n & (n - 1))) ? (byte)1 : (byte)0;
            return ret;
        }

        /// <summary>
        /// For each element width the Begin and End hooks are empty and ProcessSpan forwards to
        /// ProcessSpanCore.
        /// </summary>
        public static void BeginSpan(ULongSpan cmap, MutableULongSpan en, uint size) {
            // ignore.
        }

        public static void EndSpan(ULongSpan cmap, MutableULongSpan n, uint size) {
            // ignore.
        }

        public static void ProcessSpan(ULongSpan cmap, MutableULongSpan n, uint size) {
            ProcessSpanCore(cmap, n, size);
        }

        public static void BeginSpan(UIntSpan cmap, MutableUIntSpan en, uint size) {
            // ignore.
        }

        public static void EndSpan(UIntSpan cmap, MutableUIntSpan n, uint size) {
            // ignore.
        }

        public static void ProcessSpan(UIntSpan cmap, MutableUIntSpan n, uint size) {
            ProcessSpanCore(cmap, n, size);
        }

        public static void BeginSpan(UShortSpan cmap, MutableUShortSpan en, uint size) {
            // ignore.
        }

        public static void EndSpan(UShortSpan cmap, MutableUShortSpan n, uint size) {
            // ignore.
        }

        public static void ProcessSpan(UShortSpan cmap, MutableUShortSpan n, uint size) {
            ProcessSpanCore(cmap, n, size);
        }

        /// <summary>
        /// Uses TextSpan.DefaultEncoding as the encoding of both inputs.
        /// </summary>
        public static byte ProcessPaths(BytePtr str0, BytePtr str1, MutableBytePtr ct, uint lctct) {
            byte ret = ProcessPaths(str0, str1, ct, lctct, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// Measures both terminated inputs in encoding code, makes the caller's ct buffer the
        /// output builder and a fresh lctct-byte buffer the scratch builder, both with capacity
        /// lctct, and returns ProcessPathPair's result.
        /// </summary>
        public static byte ProcessPaths(BytePtr str0, BytePtr str1, MutableBytePtr ct, uint lctct, uint code) {
            MutableBytePtr pBuffer;
            byte cmp;
            TextSpan p0 = default(TextSpan);
            TextSpan p1 = default(TextSpan);
            TextBuilder pstr0 = default(TextBuilder);
            TextBuilder pstr1 = default(TextBuilder);
            pBuffer = CreateBuffer(lctct);
            if (MutableBytePtr.IsEqual(pBuffer, null)) {
                cmp = 0;
            } else {
                InitText(ref p0, str0, code);
                InitText(ref p1, str1, code);
                InitBuilder(ref pstr0, ct, 0, lctct);
                InitBuilder(ref pstr1, pBuffer, 0, lctct);
                // ProcessPathPair takes the scratch builder before the output builder, so pstr1
                // over the temporary buffer goes first and pstr0 over the caller's ct second.
                cmp = ProcessPathPair(ref p0, ref p1, ref pstr1, ref pstr0, code);
                Release(pBuffer);
            }
            return cmp;
        }

        /// <summary>
        /// A Cursor is a growable object array: Segment holds the slots, RangeStart counts the
        /// items in use and RangeEnd is the allocated capacity. Resetting drops the segment
        /// reference without releasing it.
        /// </summary>
        public static void ResetCursor(Cursor sa) {
            ObjectSegment p;
            p = ObjectSegment.FromValue(null);
            sa.Segment = p;
            sa.RangeStart = 0;
            sa.RangeEnd = 0;
        }

        /// <summary>
        /// Makes room for at least size items. The first allocation gets max(size, 16) slots; later
        /// growth doubles the capacity until it reaches size and copies the items in use. Example:
        /// capacity 16 and size 17 give 32, and capacity 16 and size 40 give 64. Returns 1 when the
        /// capacity already suffices.
        /// </summary>
        public static byte EnsureCapacity(Cursor sa, uint size) {
            byte ret;
            uint nsize;
            if (ObjectSegment.IsEqual(sa.Segment, null)) {
                nsize = size;
                // The floor of 16 keeps RangeEnd nonzero once a segment exists, which the doubling
                // loop below needs to terminate.
                if (nsize < 16) {
                    nsize = 16;
                }
                ObjectSegment data = new ObjectSegment(new Object[nsize], 0);
                if (ObjectSegment.IsEqual(data, null)) {
                    ret = 0;
                } else {
                    sa.Segment = data;
                    sa.RangeEnd = nsize;
                    ret = 1;
                }
            } else if (size <= sa.RangeEnd) {
                ret = 1;
            } else {
                nsize = sa.RangeEnd;
                while (nsize < size) {
                    nsize *= 2;
                }
                ObjectSegment ndata = new ObjectSegment(new Object[nsize], 0);
                if (ObjectSegment.IsEqual(ndata, null)) {
                    ret = 0;
                } else {
                    // Only the RangeStart slots in use are copied; the new array's other slots
                    // stay null.
                    for (uint i = 0; i < sa.RangeStart; i++) {
                        ndata.Items[ndata.Position + (int)i] = sa.Segment.Items[sa.Segment.Position + (int)i];
                    }
                    Release(sa.Segment);
                    sa.Segment = ndata;
                    sa.RangeEnd = nsize;
                    ret = 1;
                }
            }
            return ret;
        }

        /// <summary>
        /// Releases the segment, which does nothing here, and returns the cursor to the empty
        /// state; the items themselves are not visited.
        /// </summary>
        public static void ClearCursor(Cursor sa) {
            if (ObjectSegment.IsNotEqual(sa.Segment, null)) {
                Release(sa.Segment);
            }
            ResetCursor(sa);
        }

        /// <summary>
        /// RangeStart is the item count, not a start index.
        /// </summary>
        public static uint GetCount(Cursor sa) {
            uint ret = sa.RangeStart;
            return ret;
        }

        /// <summary>
        /// pos is not compared with the count: slots between count and capacity return whatever was
        /// last stored there, usually null, and positions past the capacity or any read on a cursor
        /// with no segment throw.
        /// </summary>
        public static Object GetItem(Cursor sa, uint pos) {
            Object o = sa.Segment.Items[sa.Segment.Position + (int)pos];
            return o;
        }

        /// <summary>
        /// Same unchecked indexing as GetItem; writing past the count does not change the count.
        /// </summary>
        public static void SetItem(Cursor sa, uint pos, Object o) {
            sa.Segment.Items[sa.Segment.Position + (int)pos] = o;
        }

        /// <summary>
        /// Grows to count + 1 if needed, stores o at index count and then increments the count.
        /// </summary>
        public static byte AddItem(Cursor sa, Object o) {
            byte ret;
            if (0 == EnsureCapacity(sa, sa.RangeStart + 1)) {
                ret = 0;
            } else {
                sa.Segment.Items[sa.Segment.Position + (int)sa.RangeStart] = o;
                sa.RangeStart++;
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// Inserts o at pos, moving the items from pos onward one slot up. pos must not exceed the
        /// count, since a larger pos leaves a gap while still counting one more item.
        /// </summary>
        public static byte InsertItem(Cursor sa, uint pos, Object o) {
            uint size;
            byte ret;
            if (0 == EnsureCapacity(sa, sa.RangeStart + 1)) {
                ret = 0;
            } else {
                size = sa.RangeStart;
                // Copies from the end backwards so no item is overwritten before it moves.
                // Example: count 3 and pos 1 move slot 2 to 3 and slot 1 to 2, then write slot 1.
                while (size > pos) {
                    sa.Segment.Items[sa.Segment.Position + (int)size] = sa.Segment.Items[sa.Segment.Position + ((int)size - 1)];
                    size--;
                }
                sa.Segment.Items[sa.Segment.Position + (int)pos] = o;
                sa.RangeStart++;
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// Needs at least one item; on an empty cursor the index becomes Position - 1.
        /// </summary>
        public static Object GetLastItem(Cursor sa) {
            Object ret = sa.Segment.Items[sa.Segment.Position + ((int)GetCount(sa) - 1)];
            return ret;
        }

        /// <summary>
        /// Each table getter indexes a per-encoding array in EncodingTables with code, so code must
        /// be a valid index. These lookups are how every code-taking text routine adapts to its
        /// encoding.
        /// </summary>
        public static CharCheckFunc GetCharChecker(uint code) {
            CharCheckFunc n = EncodingTables.CharCheckers[code];
            return n;
        }

        public static CharLengthFunc GetCharLengthFunc(uint code) {
            CharLengthFunc n = EncodingTables.CharLengths[code];
            return n;
        }

        public static CharCompareFunc GetCharComparer(uint code) {
            CharCompareFunc n = EncodingTables.CharComparers[code];
            return n;
        }

        public static DigitParseFunc GetDigitParser(uint code) {
            DigitParseFunc n = EncodingTables.DigitParsers[code];
            return n;
        }

        public static CharTestFunc GetAlphaTest(uint code) {
            CharTestFunc n = EncodingTables.AlphaTests[code];
            return n;
        }

        public static BytePtr GetTerminator(uint code) {
            BytePtr n = EncodingTables.Terminators[code];
            return n;
        }

        public static BytePtr GetBackslashChar(uint code) {
            BytePtr n = EncodingTables.Backslashes[code];
            return n;
        }

        public static BytePtr GetSlashChar(uint code) {
            BytePtr n = EncodingTables.Slashes[code];
            return n;
        }

        public static BytePtr GetAuxChar(uint code) {
            BytePtr n = EncodingTables.AuxChars[code];
            return n;
        }

        /// <summary>
        /// These return a reference to the table slot itself, so callers read the TextSpan without
        /// a copy, and a write through the reference changes the shared table entry.
        /// </summary>
        public static ref TextSpan GetDelimiterSet(uint code) {
            return ref EncodingTables.DelimiterSets[code];
        }

        public static ref TextSpan GetDelimiter(uint code) {
            return ref EncodingTables.Delimiters[code];
        }

        public static ref TextSpan GetSecondaryDelimiter(uint code) {
            return ref EncodingTables.SecondaryDelimiters[code];
        }

        public static ref TextSpan GetWhitespaceSet(uint code) {
            return ref EncodingTables.WhitespaceSets[code];
        }

        public static ref TextSpan GetReservedText1(uint code) {
            return ref EncodingTables.ReservedTexts1[code];
        }

        public static ref TextSpan GetParentDirText(uint code) {
            return ref EncodingTables.ParentDirTexts[code];
        }

        public static ref TextSpan GetReservedText2(uint code) {
            return ref EncodingTables.ReservedTexts2[code];
        }

        public static ref TextSpan GetDriveColon(uint code) {
            return ref EncodingTables.DriveColons[code];
        }

        public static ref TextSpan GetBackslashText(uint code) {
            return ref EncodingTables.BackslashTexts[code];
        }

        public static ref TextSpan GetSlashText(uint code) {
            return ref EncodingTables.SlashTexts[code];
        }

        public static ref TextSpan GetInvalidWindowsChars(uint code) {
            return ref EncodingTables.InvalidWindowsChars[code];
        }

        public static ref TextSpan GetInvalidUnixChars(uint code) {
            return ref EncodingTables.InvalidUnixChars[code];
        }

        public static ref TextSpan GetInvalidWindowsSequence(uint code) {
            return ref EncodingTables.InvalidWindowsSequences[code];
        }

        public static ref TextSpan GetInvalidUnixSequence(uint code) {
            return ref EncodingTables.InvalidUnixSequences[code];
        }

        public static ref TextSpan GetPlusSign(uint code) {
            return ref EncodingTables.PlusSigns[code];
        }

        public static ref TextSpan GetMinusSign(uint code) {
            return ref EncodingTables.MinusSigns[code];
        }

        /// <summary>
        /// Codes 3 to 6 have their own lead entries; every other code returns DefaultLead.
        /// </summary>
        public static ref TextSpan GetLeadText(uint code) {
            if (3 == code) {
                return ref EncodingTables.Lead3;
            }
            if (4 == code) {
                return ref EncodingTables.Lead4;
            }
            if (5 == code) {
                return ref EncodingTables.Lead5;
            }
            if (6 == code) {
                return ref EncodingTables.Lead6;
            }
            return ref EncodingTables.DefaultLead;
        }

        /// <summary>
        /// Same selection as GetLeadText: codes 3 to 6 get their own trail entries and every other
        /// code gets DefaultTrail.
        /// </summary>
        public static ref TextSpan GetTrailText(uint code) {
            if (3 == code) {
                return ref EncodingTables.Trail3;
            }
            if (4 == code) {
                return ref EncodingTables.Trail4;
            }
            if (5 == code) {
                return ref EncodingTables.Trail5;
            }
            if (6 == code) {
                return ref EncodingTables.Trail6;
            }
            return ref EncodingTables.DefaultTrail;
        }

        /// <summary>
        /// Picks backslash text when TextSpan.PathStyle is 0 and slash text otherwise, always in
        /// the default encoding.
        /// </summary>
        public static ref TextSpan GetDefaultSeparatorText() {
            if (0 == TextSpan.PathStyle) {
                return ref EncodingTables.BackslashTexts[TextSpan.DefaultEncoding];
            }
            return ref EncodingTables.SlashTexts[TextSpan.DefaultEncoding];
        }

        /// <summary>
        /// Same path-style choice for a given encoding code.
        /// </summary>
        public static ref TextSpan GetSeparatorText(uint code) {
            if (0 == TextSpan.PathStyle) {
                return ref EncodingTables.BackslashTexts[code];
            }
            return ref EncodingTables.SlashTexts[code];
        }

        /// <summary>
        /// Here idx is the encoding index and code is the path style: 0 picks backslash text and
        /// any other value slash text.
        /// </summary>
        public static ref TextSpan GetSeparatorText(uint idx, uint code) {
            if (0 == code) {
                return ref EncodingTables.BackslashTexts[idx];
            }
            return ref EncodingTables.SlashTexts[idx];
        }

        /// <summary>
        /// Leaves an empty span with no data.
        /// </summary>
        public static void ClearText(ref TextSpan str) {
            BytePtr p;
            p = BytePtr.FromValue(null);
            str.Data = p;
            str.Length = 0;
        }

        /// <summary>
        /// Points the span at ap with sz bytes; no terminator is needed or checked.
        /// </summary>
        public static void SetText(ref TextSpan str, BytePtr ap, uint sz) {
            str.Data = ap;
            str.Length = sz;
        }

        /// <summary>
        /// Drops sz bytes from the front. Lengths are byte counts, not characters, and sz must not
        /// exceed Length because the uint subtraction would wrap.
        /// </summary>
        public static void SkipText(ref TextSpan str, uint sz) {
            BytePtr p;
            p = BytePtr.Advance(ref str.Data, (int)sz);
            str.Data = p;
            str.Length = str.Length - sz;
        }

        /// <summary>
        /// Drops sz bytes from the end by shortening Length; the data pointer stays put.
        /// </summary>
        public static void TruncateText(ref TextSpan str, uint sz) {
            str.Length = str.Length - sz;
        }

        /// <summary>
        /// Default-encoding form of the checker below.
        /// </summary>
        public static byte CheckChar(BytePtr ap, uint size, ref uint pc) {
            byte ret = CheckChar(ap, size, ref pc, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// Passes ap, size and pc to the encoding's checker from EncodingTables; after a nonzero
        /// result, callers read pc as the byte length of the character at ap.
        /// </summary>
        public static byte CheckChar(BytePtr ap, uint size, ref uint pc, uint code) {
            byte ret = GetCharChecker(code)(ap, size, ref pc);
            return ret;
        }

        /// <summary>
        /// Across these UTF-16 and UTF-32 wrappers, the last argument is 1 for big-endian and 0 for
        /// little-endian.
        /// </summary>
        public static byte CheckUtf16BeChar(BytePtr ap, uint size, ref uint pc) {
            byte ret = CheckUtf16Char(ap, size, ref pc, 1);
            return ret;
        }

        public static byte CheckUtf16LeChar(BytePtr ap, uint size, ref uint pc) {
            byte ret = CheckUtf16Char(ap, size, ref pc, 0);
            return ret;
        }

        public static byte CheckUtf32BeChar(BytePtr ap, uint size, ref uint pc) {
            byte ret = CheckUtf32Char(ap, size, ref pc, 1);
            return ret;
        }

        public static byte CheckUtf32LeChar(BytePtr ap, uint size, ref uint pc) {
            byte ret = CheckUtf32Char(ap, size, ref pc, 0);
            return ret;
        }

        /// <summary>
        /// Needs at least four bytes and a value no higher than 0x10FFFF, the top of the Unicode
        /// range; on success pc is always 4, and on failure pc is left unchanged.
        /// </summary>
        public static byte CheckUtf32Char(BytePtr ap, uint size, ref uint pc, byte isBe) {
            byte ret;
            uint c;
            if (size < 4) {
                ret = 0;
            } else {
                c = ReadUtf32Char(ap, isBe);
                if (c > 0x10FFFF) {
                    ret = 0;
                } else {
                    pc = 4;
                    ret = 1;
                }
            }
            return ret;
        }

        public static byte ValidateText(BytePtr ap, uint size) {
            byte ret = ValidateText(ap, size, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// Walks the text one character at a time and returns 0 at the first sequence the
        /// encoding's checker rejects, so in UTF-32 a trailing fragment under four bytes fails. An
        /// empty buffer returns 1.
        /// </summary>
        public static byte ValidateText(BytePtr ap, uint size, uint code) {
            byte ret = 1;
            uint s = 0;
            while (0 != size) {
                if (0 == CheckChar(ap, size, ref s, code)) {
                    ret = 0;
                    break;
                }
                ap = BytePtr.Advance(ref ap, (int)s);
                size = size - s;
            }
            return ret;
        }

        public static byte MeasureUntil(BytePtr ap, uint size, BytePtr ct0, ref uint lt0) {
            byte ret = MeasureUntil(ap, size, ct0, ref lt0, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// Returns 1 with lt0 set to the byte offset of the first character equal to ct0. An
        /// invalid character returns 0 with lt0 holding the bytes checked so far, and reaching the
        /// end without a match returns 1 with lt0 = 0xFFFFFFFF. Example: in a single-byte encoding,
        /// "ab,c" with ct0 "," sets lt0 to 2.
        /// </summary>
        public static byte MeasureUntil(BytePtr ap, uint size, BytePtr ct0, ref uint lt0, uint code) {
            uint n = 0;
            uint s = 0;
            uint lctct0;
            lctct0 = GetCharSize(ct0, code);
            while (0 != size) {
                if (0 == CheckChar(ap, size, ref s, code)) {
                    lt0 = n;
                    return 0;
                }
                if (0 == CompareChar(ap, s, ct0, lctct0, 0, code)) {
                    lt0 = n;
                    return 1;
                }
                ap = BytePtr.Advance(ref ap, (int)s);
                size = size - s;
                n += s;
            }
            lt0 = 0xFFFFFFFF;
            return 1;
        }

        public static uint GetCharSize(BytePtr ap) {
            uint ret = GetCharSize(ap, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// Byte length of the character at ap, worked out by the encoding's length function from
        /// the bytes at ap; no buffer length limits it.
        /// </summary>
        public static uint GetCharSize(BytePtr ap, uint code) {
            uint ret = GetCharLengthFunc(code)(ap);
            return ret;
        }

        public static uint GetUtf16BeCharSize(BytePtr ap) {
            uint ret = GetUtf16CharSize(ap, 1);
            return ret;
        }

        public static uint GetUtf16LeCharSize(BytePtr ap) {
            uint ret = GetUtf16CharSize(ap, 0);
            return ret;
        }

        public static uint GetUtf32BeCharSize(BytePtr ap) {
            uint ret = GetUtf32CharSize(ap, 1);
            return ret;
        }

        public static uint GetUtf32LeCharSize(BytePtr ap) {
            uint ret = GetUtf32CharSize(ap, 0);
            return ret;
        }

        /// <summary>
        /// A UTF-32 character is always four bytes, so neither the content nor the byte order is
        /// consulted.
        /// </summary>
        public static uint GetUtf32CharSize(BytePtr ap, byte isBigEndian) {
            return 4;
        }

        /// <summary>
        /// Default-encoding form of FindChar; IndexOfCharIn below takes the encoding explicitly.
        /// </summary>
        public static uint IndexOfChar(BytePtr ap, uint n, BytePtr ct, byte ignoreCase, BytePtr ct0) {
            uint ret = FindChar(ap, n, ct, ignoreCase, ct0, TextSpan.DefaultEncoding);
            return ret;
        }

        public static uint IndexOfCharIn(BytePtr ap, uint n, BytePtr ct, byte ignoreCase, BytePtr ct0, uint code) {
            uint ret = FindChar(ap, n, ct, ignoreCase, ct0, code);
            return ret;
        }

        /// <summary>
        /// Scans n bytes of ap one character at a time. With the flag nonzero it returns the byte
        /// offset of the first character in the set ct; with zero, the first character not in it. A
        /// non-null ct0 is a stop character: reaching it returns 0xFFFFFFFF, as does running out of
        /// bytes. Example: set " \t", flag 0 and text "  ab" give 2.
        /// </summary>
        public static uint FindCharInSet(BytePtr ap, uint n, ref TextSpan ct, byte ignoreCase, BytePtr ct0, uint code) {
            uint pos;
            uint idx;
            uint lctct0 = 0;
            if (BytePtr.IsNotEqual(ct0, null)) {
                lctct0 = GetCharSize(ct0, code);
            }
            idx = 0;
            for (;;) {
                if (idx >= n) {
                    pos = 0xFFFFFFFF;
                    break;
                }
                BytePtr ap0 = BytePtr.Advance(ref ap, (int)idx);
                uint lap0 = GetCharSize(ap0, code);
                // In match mode set membership is tested before the stop character, so a stop
                // character that is also in the set counts as a match; in non-match mode the stop
                // test comes first.
                if (0 != ignoreCase) {
                    if (0 != IsCharInSet(ap0, lap0, ref ct, code)) {
                        pos = idx;
                        break;
                    }
                }
                if (BytePtr.IsNotEqual(ct0, null) && 0 == CompareChar(ap0, lap0, ct0, lctct0, 0, code)) {
                    pos = 0xFFFFFFFF;
                    break;
                }
                if (0 == ignoreCase) {
                    if (0 == IsCharInSet(ap0, lap0, ref ct, code)) {
                        pos = idx;
                        break;
                    }
                }
                // Stepping by the character's byte length keeps the returned offset on a character
                // boundary.
                idx += lap0;
            }
            return pos;
        }

        /// <summary>
        /// Same scan as FindCharInSet against the single character ct: a nonzero flag finds the
        /// first equal character, zero the first different one, and a non-null ct0 ends the scan
        /// with 0xFFFFFFFF. Comparisons are case-sensitive. InitText calls this with n =
        /// uint.MaxValue and the terminator as ct, so that call scans until it meets the
        /// terminator.
        /// </summary>
        public static uint FindChar(BytePtr ap, uint n, BytePtr ct, byte ignoreCase, BytePtr ct0, uint code) {
            uint ret;
            uint lctct;
            uint lctct0 = 0;
            lctct = GetCharSize(ct, code);
            if (BytePtr.IsNotEqual(ct0, null)) {
                lctct0 = GetCharSize(ct0, code);
            }
            uint idx = 0;
            for (;;) {
                if (idx >= n) {
                    ret = 0xFFFFFFFF;
                    break;
                }
                BytePtr p = BytePtr.Advance(ref ap, (int)idx);
                uint lp = GetCharSize(p, code);
                if (0 != ignoreCase) {
                    if (0 == CompareChar(p, lp, ct, lctct, 0, code)) {
                        ret = idx;
                        break;
                    }
                }
                if (BytePtr.IsNotEqual(ct0, null) && 0 == CompareChar(p, lp, ct0, lctct0, 0, code)) {
                    ret = 0xFFFFFFFF;
                    break;
                }
                if (0 == ignoreCase) {
                    if (0 != CompareChar(p, lp, ct, lctct, 0, code)) {
                        ret = idx;
                        break;
                    }
                }
                idx += lp;
            }
            return ret;
        }

        /// <summary>
        /// Returns 1 when ap equals any character of ct, comparing case-sensitively one set
        /// character at a time.
        /// </summary>
        public static byte IsCharInSet(BytePtr ap, uint lap, ref TextSpan ct, uint code) {
            uint p = 0;
            while (p < ct.Length) {
                BytePtr it = BytePtr.Advance(ref ct.Data, (int)p);
                uint lp = GetCharSize(it, code);
                if (0 == CompareChar(it, lp, ap, lap, 0, code)) {
                    return 1;
                }
                p += lp;
            }
            return 0;
        }

        public static int CompareAsciiChar(BytePtr ap, uint ilap, BytePtr ct, uint lct, byte ignoreCase) {
            int ret = CompareAsciiCharCore(ap, ilap, ct, lct, ignoreCase);
            return ret;
        }

        /// <summary>
        /// With the flag nonzero, only ASCII capitals 65 to 90 are folded to lowercase by adding
        /// 32, so 'A' (65) and 'a' (97) compare equal while letters outside ASCII keep their case.
        /// The result is -1, 0 or 1 by unsigned value.
        /// </summary>
        public static int CompareCodePoints(uint val0, uint val1, byte ignoreCase) {
            if (0 != ignoreCase) {
                if ((65 <= val0) && (val0 <= 90)) {
                    val0 = val0 + 32;
                }
                if ((65 <= val1) && (val1 <= 90)) {
                    val1 = val1 + 32;
                }
            }
            int ret;
            if (val0 < val1) {
                ret = -1;
            } else if (val0 > val1) {
                ret = 1;
            } else {
                ret = 0;
            }
            return ret;
        }

        /// <summary>
        /// Decodes one value from each pointer and compares them with the shared code-point rule.
        /// </summary>
        public static int CompareSingleByteChar(BytePtr ap, uint lap, BytePtr ct, uint lct, byte ignoreCase) {
            int ret;
            uint val1;
            uint val0;
            val0 = ReadSingleByteChar(ap);
            val1 = ReadSingleByteChar(ct);
            ret = CompareCodePoints(val0, val1, ignoreCase);
            return ret;
        }

        public static int CompareUtf16BeChar(BytePtr ap, uint lap, BytePtr ct, uint lct, byte ignoreCase) {
            int ret = CompareUtf16Char(ap, lap, ct, lct, ignoreCase, 1);
            return ret;
        }

        public static int CompareUtf16LeChar(BytePtr ap, uint lap, BytePtr ct, uint lct, byte ignoreCase) {
            int ret = CompareUtf16Char(ap, lap, ct, lct, ignoreCase, 0);
            return ret;
        }

        /// <summary>
        /// Decodes one UTF-16 value from each side in the given byte order and compares them with
        /// the shared rule.
        /// </summary>
        public static int CompareUtf16Char(BytePtr ap, uint lap, BytePtr ct, uint lct, byte ignoreCase, byte isBigEndian) {
            int ret;
            uint val1;
            uint val0;
            val0 = ReadUtf16Char(ap, isBigEndian);
            val1 = ReadUtf16Char(ct, isBigEndian);
            ret = CompareCodePoints(val0, val1, ignoreCase);
            return ret;
        }

        public static int CompareUtf32BeChar(BytePtr ap, uint lap, BytePtr ct, uint lct, byte ignoreCase) {
            int ret = CompareUtf32Char(ap, lap, ct, lct, ignoreCase, 1);
            return ret;
        }

        public static int CompareUtf32LeChar(BytePtr ap, uint lap, BytePtr ct, uint lct, byte ignoreCase) {
            int ret = CompareUtf32Char(ap, lap, ct, lct, ignoreCase, 0);
            return ret;
        }

        /// <summary>
        /// Same for UTF-32 values.
        /// </summary>
        public static int CompareUtf32Char(BytePtr ap, uint lap, BytePtr ct, uint lct, byte ignoreCase, byte isBigEndian) {
            int ret;
            uint val1;
            uint val0;
            val0 = ReadUtf32Char(ap, isBigEndian);
            val1 = ReadUtf32Char(ct, isBigEndian);
            ret = CompareCodePoints(val0, val1, ignoreCase);
            return ret;
        }

        /// <summary>
        /// A result of 0 means the two characters match under the encoding's comparer from
        /// EncodingTables.
        /// </summary>
        public static int CompareChar(BytePtr ap, uint lap, BytePtr ct, uint lct, byte ignoreCase, uint code) {
            int ret = GetCharComparer(code)(ap, lap, ct, lct, ignoreCase);
            return ret;
        }

        public static int CompareText(ref TextSpan ap, ref TextSpan ct, uint lct, byte ignoreCase) {
            int ret = CompareText(ref ap, ref ct, lct, ignoreCase, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// ct is a terminated string in the default encoding and is measured before the comparison.
        /// </summary>
        public static int CompareText(ref TextSpan ap, BytePtr ct, uint lct, byte ignoreCase) {
            int ret;
            TextSpan it;
            it = default(TextSpan);
            InitText(ref it, ct);
            ret = CompareText(ref ap, ref it, lct, ignoreCase);
            return ret;
        }

        public static int CompareText(ref TextSpan ap, BytePtr ct, uint lct, byte ignoreCase, uint code) {
            int ret;
            TextSpan it;
            it = default(TextSpan);
            InitText(ref it, ct, code);
            ret = CompareText(ref ap, ref it, lct, ignoreCase, code);
            return ret;
        }

        /// <summary>
        /// Compares the two spans over at most limit bytes. Reaching limit counts as equal, so
        /// callers test a prefix by passing its length. Otherwise the span that runs out first is
        /// smaller, and two spans that end together are equal. Example: "abc" against "abd" gives 0
        /// with limit 2 and -1 with limit 3.
        /// </summary>
        public static int CompareText(ref TextSpan ap, ref TextSpan ct, uint limit, byte ignoreCase, uint code) {
            uint tmp1 = 0;
            uint tmp0 = 0;
            uint idx0 = 0;
            for (;;) {
                if (idx0 >= limit) {
                    return 0;
                }
                if (ap.Length <= idx0) {
                    if (ct.Length <= idx0) {
                        return 0;
                    }
                    return -1;
                }
                if (ct.Length <= idx0) {
                    return 1;
                }
                BytePtr ap0 = BytePtr.Advance(ref ap.Data, (int)idx0);
                BytePtr pc = BytePtr.Advance(ref ct.Data, (int)idx0);
                uint lpc = limit - idx0;
                // Both characters are decoded against the bytes left before limit, not against
                // each span's own length.
                if (0 != CheckChar(ap0, lpc, ref tmp1, code) && 0 != CheckChar(pc, lpc, ref tmp0, code)) {
                    int cmp = CompareChar(ap0, tmp1, pc, tmp0, ignoreCase, code);
                    if (0 != cmp) {
                        return cmp;
                    }
                    // Equal characters are taken to have ap's byte length, so both sides advance
                    // by tmp1.
                    idx0 += tmp1;
                }
                else {
                    // Once either side fails to decode, the rest is compared byte by byte as
                    // unsigned values, and the comparison never returns to character mode.
                    for (;;) {
                        if (idx0 >= limit) {
                            return 0;
                        }
                        if (ap.Length <= idx0) {
                            if (ct.Length <= idx0) {
                                return 0;
                            }
                            return -1;
                        }
                        if (ct.Length <= idx0) {
                            return 1;
                        }
                        BytePtr ap1 = BytePtr.Advance(ref ap.Data, (int)idx0);
                        BytePtr pc0 = BytePtr.Advance(ref ct.Data, (int)idx0);
                        byte b0 = BytePtr.Deref(ref ap1).ReadByte();
                        byte b1 = BytePtr.Deref(ref pc0).ReadByte();
                        if (b0 < b1) {
                            return -1;
                        }
                        if (b0 > b1) {
                            return 1;
                        }
                        idx0++;
                    }
                }
            }
        }

        /// <summary>
        /// Compares one character from each side in encoding code, first converting a side into a
        /// 16-byte scratch buffer when its own encoding differs. If either conversion fails,
        /// CompareBytes compares the raw bytes instead.
        /// </summary>
        public static int CompareConvertedChar(BytePtr ap, uint lap, uint apCode, BytePtr ct, uint lct, uint ctCode, byte ignoreCase, uint code) {
            MutableBytePtr ct0, ap0;
            int ret;
            BytePtr apInput = ap;
            uint lapInput = lap;
            ap0 = new MutableBytePtr(16);
            ct0 = new MutableBytePtr(16);
            if (code != apCode) {
                TextBuilder pp = default(TextBuilder);
                TextSpan p1 = default(TextSpan);
                InitBuilder(ref pp, ap0, 0, 16);
                p1.Data = ap;
                p1.Length = lap;
                // ConvertText signals failure with 0xFFFFFFFF; ap is still unconverted here, so
                // the raw comparison uses the original inputs.
                if (ConvertText(ref p1, apCode, ref pp, code) == 0xFFFFFFFF) {
                    return CompareBytes(ap, lap, ct, lct);
                }
                ap = MutableBytePtr.AsReadOnly(ref ap0);
                lap = pp.Length;
            }
            if (code != ctCode) {
                TextBuilder pp = default(TextBuilder);
                TextSpan p1 = default(TextSpan);
                InitBuilder(ref pp, ct0, 0, 16);
                p1.Data = ct;
                p1.Length = lct;
                if (ConvertText(ref p1, ctCode, ref pp, code) == 0xFFFFFFFF) {
                    // ap may already point into the converted scratch buffer, so apInput and
                    // lapInput restore the original first character for the raw comparison.
                    return CompareBytes(apInput, lapInput, ct, lct);
                }
                ct = MutableBytePtr.AsReadOnly(ref ct0);
                lct = pp.Length;
            }
            ret = CompareChar(ap, lap, ct, lct, ignoreCase, code);
            return ret;
        }

        /// <summary>
        /// apCode and ctCode are the encodings of ap and ct. Characters are compared pairwise after
        /// conversion to code. At the first invalid character, the remaining bytes are compared
        /// raw.
        /// </summary>
        public static int CompareConvertedText(ref TextSpan ap, uint apCode, ref TextSpan ct, uint ctCode, byte ignoreCase, uint code) {
            uint idx = 0;
            uint idx0 = 0;
            uint lp = 0;
            uint lpc = 0;
            int ret;
            for (;;) {
                if (idx >= ap.Length) {
                    if (idx0 >= ct.Length) {
                        ret = 0;
                    }
                    else {
                        ret = -1;
                    }
                    break;
                }
                if (idx0 >= ct.Length) {
                    ret = 1;
                    break;
                }
                BytePtr p = BytePtr.Advance(ref ap.Data, (int)idx);
                BytePtr pc = BytePtr.Advance(ref ct.Data, (int)idx0);
                // Each side is checked in its own encoding against the bytes it still has.
                if (0 != CheckChar(p, ap.Length - idx, ref lp, apCode) && 0 != CheckChar(pc, ct.Length - idx0, ref lpc, ctCode)) {
                    int cmp = CompareConvertedChar(p, lp, apCode, pc, lpc, ctCode, ignoreCase, code);
                    if (0 != cmp) {
                        ret = cmp;
                        break;
                    }
                    idx += lp;
                    idx0 += lpc;
                }
                else {
                    // The first undecodable character ends the pairwise comparison, and
                    // CompareBytes decides from the remaining bytes of both sides.
                    ret = CompareBytes(p, ap.Length - idx, pc, ct.Length - idx0);
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Byte offset of the first occurrence of the character ac in the default encoding, or
        /// 0xFFFFFFFF.
        /// </summary>
        public static uint IndexOf(ref TextSpan ap, BytePtr ac) {
            uint ret;
            BytePtr buf = BytePtr.FromValue(null);
            ret = IndexOfChar(ap.Data, ap.Length, ac, 1, buf);
            return ret;
        }

        /// <summary>
        /// occ is passed through as the encoding code.
        /// </summary>
        public static uint IndexOf(ref TextSpan ap, BytePtr ac, uint occ) {
            uint ret;
            BytePtr buf = BytePtr.FromValue(null);
            ret = IndexOfCharIn(ap.Data, ap.Length, ac, 1, buf, occ);
            return ret;
        }

        /// <summary>
        /// First character that differs from ac, or 0xFFFFFFFF when every character equals it.
        /// </summary>
        public static uint IndexOfNot(ref TextSpan ap, BytePtr ac) {
            uint ret;
            BytePtr buf = BytePtr.FromValue(null);
            ret = IndexOfChar(ap.Data, ap.Length, ac, 0, buf);
            return ret;
        }

        public static uint IndexOfNot(ref TextSpan ap, BytePtr ac, uint occ) {
            uint ret;
            BytePtr buf = BytePtr.FromValue(null);
            ret = IndexOfCharIn(ap.Data, ap.Length, ac, 0, buf, occ);
            return ret;
        }

        public static uint LastIndexOf(ref TextSpan ap, BytePtr ac) {
            uint ret = LastIndexOf(ref ap, ac, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// Finds each occurrence in turn, restarting just past the previous match, and keeps the
        /// last offset found; 0xFFFFFFFF when ac never appears. Example: "a/b/c" with "/" finds 1,
        /// then 3, then nothing, and returns 3.
        /// </summary>
        public static uint LastIndexOf(ref TextSpan ap, BytePtr ac, uint code) {
            uint res;
            uint ret;
            uint offset = 0;
            ret = 0xFFFFFFFF;
            for (;;) {
                BytePtr pm = BytePtr.FromValue(null);
                res = FindChar(BytePtr.Advance(ref ap.Data, (int)offset), ap.Length - offset, ac, 1, pm, code);
                if (0xFFFFFFFF == res) {
                    break;
                }
                ret = offset + res;
                BytePtr p = BytePtr.Advance(ref ap.Data, (int)ret);
                // Resuming after the whole matched character keeps the next search on a character
                // boundary.
                offset = ret + GetCharSize(p, code);
            }
            return ret;
        }

        public static uint IndexOfText(ref TextSpan ap, ref TextSpan ac) {
            uint ret = IndexOfText(ref ap, ref ac, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// Byte offset of the first place where ac occurs in ap, compared case-sensitively; an
        /// empty ac matches at 0. Each round finds the next occurrence of ac's first character,
        /// compares ac.Length bytes there, and on a mismatch steps one character past that
        /// candidate. Example: for "aab" and "ab", the candidate at 0 fails and the one at 1
        /// matches, giving 1.
        /// </summary>
        public static uint IndexOfText(ref TextSpan ap, ref TextSpan ac, uint code) {
            uint ret;
            uint res;
            TextSpan ia0;
            TextSpan ia;
            if (0 == ac.Length) {
                ret = 0;
            } else {
                ia0 = ap;
                ia = ac;
                for (;;) {
                    // A remainder shorter than ac cannot contain it, which also ends the loop when
                    // the text runs out.
                    if (ia0.Length < ia.Length) {
                        ret = 0xFFFFFFFF;
                        break;
                    }
                    BytePtr pc = BytePtr.FromValue(null);
                    // The candidate is the next place where ac's first character occurs.
                    res = FindChar(ia0.Data, ia0.Length, ia.Data, 1, pc, code);
                    if (0xFFFFFFFF == res) {
                        ret = 0xFFFFFFFF;
                        break;
                    }
                    ia0.Data = BytePtr.Advance(ref ia0.Data, (int)res);
                    ia0.Length = ia0.Length - res;
                    // A case-sensitive prefix test over ac.Length bytes at the candidate.
                    if (0 == CompareText(ref ia0, ref ia, ia.Length, 0, code)) {
                        ret = (uint)BytePtr.Distance(ref ia0.Data, ref ap.Data);
                        break;
                    }
                    // A failed candidate is skipped by one whole character, so the search stays on
                    // character boundaries.
                    res = GetCharSize(ia0.Data, code);
                    ia0.Data = BytePtr.Advance(ref ia0.Data, (int)res);
                    ia0.Length = ia0.Length - res;
                }
            }
            return ret;
        }

        /// <summary>
        /// Offset of the first character of ap that appears in the set ct, in the default encoding.
        /// </summary>
        public static uint IndexOfAny(ref TextSpan ap, ref TextSpan ct) {
            BytePtr buf = BytePtr.FromValue(null);
            uint ret = FindCharInSet(ap.Data, ap.Length, ref ct, 1, buf, TextSpan.DefaultEncoding);
            return ret;
        }

        public static uint IndexOfAny(ref TextSpan ap, ref TextSpan ct, uint code) {
            BytePtr buf = BytePtr.FromValue(null);
            uint ret = FindCharInSet(ap.Data, ap.Length, ref ct, 1, buf, code);
            return ret;
        }

        /// <summary>
        /// The BytePtr forms first measure ac as a terminated set, then search.
        /// </summary>
        public static uint IndexOfAny(ref TextSpan ap, BytePtr ac) {
            uint ret;
            TextSpan it;
            it = default(TextSpan);
            InitText(ref it, ac);
            ret = IndexOfAny(ref ap, ref it);
            return ret;
        }

        public static uint IndexOfAny(ref TextSpan ap, BytePtr ac, uint code) {
            uint ret;
            TextSpan it;
            it = default(TextSpan);
            InitText(ref it, ac, code);
            ret = IndexOfAny(ref ap, ref it, code);
            return ret;
        }

        /// <summary>
        /// Offset of the first character of ap that is not in the set ct, so a span made only of
        /// set characters gives 0xFFFFFFFF.
        /// </summary>
        public static uint IndexOfNotAny(ref TextSpan ap, ref TextSpan ct) {
            BytePtr buf = BytePtr.FromValue(null);
            uint ret = FindCharInSet(ap.Data, ap.Length, ref ct, 0, buf, TextSpan.DefaultEncoding);
            return ret;
        }

        public static uint IndexOfNotAny(ref TextSpan ap, ref TextSpan ct, uint code) {
            BytePtr buf = BytePtr.FromValue(null);
            uint ret = FindCharInSet(ap.Data, ap.Length, ref ct, 0, buf, code);
            return ret;
        }

        public static uint IndexOfNotAny(ref TextSpan ap, BytePtr ac) {
            uint ret;
            TextSpan it;
            it = default(TextSpan);
            InitText(ref it, ac);
            ret = IndexOfNotAny(ref ap, ref it);
            return ret;
        }

        public static uint IndexOfNotAny(ref TextSpan ap, BytePtr ac, uint code) {
            uint ret;
            TextSpan it;
            it = default(TextSpan);
            InitText(ref it, ac, code);
            ret = IndexOfNotAny(ref ap, ref it, code);
            return ret;
        }

        /// <summary>
        /// The FindOutsideQuotes family forwards to FindUnquoted with rp as the quote text.
        /// FindOutsideQuotes passes flags 1 and 1, the NoEscape forms pass 1 and 0, and
        /// FindNotOutsideQuotes passes 0 and 1.
        /// </summary>
        public static uint FindOutsideQuotes(ref TextSpan ap, ref TextSpan ac, ref TextSpan rp) {
            uint ret = FindUnquoted(ap.Data, ap.Length, ref ac, 1, ref rp, 1, TextSpan.DefaultEncoding);
            return ret;
        }

        public static uint FindOutsideQuotes(ref TextSpan ap, ref TextSpan ac, ref TextSpan rp, uint code) {
            uint ret = FindUnquoted(ap.Data, ap.Length, ref ac, 1, ref rp, 1, code);
            return ret;
        }

        /// <summary>
        /// This form also hands len to FindUnquoted; ParseToken reads len after a search that found
        /// nothing to choose between success and failure.
        /// </summary>
        public static uint FindOutsideQuotes(ref TextSpan ap, ref TextSpan ac, ref TextSpan rp, ref uint len, uint code) {
            uint ret = FindUnquoted(ap.Data, ap.Length, ref ac, 1, ref rp, 1, ref len, code);
            return ret;
        }

        public static uint FindOutsideQuotesNoEscape(ref TextSpan ap, ref TextSpan ac, ref TextSpan rp) {
            uint ret = FindUnquoted(ap.Data, ap.Length, ref ac, 1, ref rp, 0, TextSpan.DefaultEncoding);
            return ret;
        }

        public static uint FindOutsideQuotesNoEscape(ref TextSpan ap, ref TextSpan ac, ref TextSpan rp, uint code) {
            uint ret = FindUnquoted(ap.Data, ap.Length, ref ac, 1, ref rp, 0, code);
            return ret;
        }

        public static uint FindNotOutsideQuotes(ref TextSpan ap, ref TextSpan ac, ref TextSpan rp) {
            uint ret = FindUnquoted(ap.Data, ap.Length, ref ac, 0, ref rp, 1, TextSpan.DefaultEncoding);
            return ret;
        }

        public static uint FindNotOutsideQuotes(ref TextSpan ap, ref TextSpan ac, ref TextSpan rp, uint code) {
            uint ret = FindUnquoted(ap.Data, ap.Length, ref ac, 0, ref rp, 1, code);
            return ret;
        }

        /// <summary>
        /// The BytePtr overloads measure both ac and rp as terminated strings before forwarding.
        /// </summary>
        public static uint FindOutsideQuotes(ref TextSpan ap, BytePtr ac, BytePtr rp) {
            uint pos;
            TextSpan it = default(TextSpan);
            TextSpan quote = default(TextSpan);
            InitText(ref it, ac);
            InitText(ref quote, rp);
            pos = FindOutsideQuotes(ref ap, ref it, ref quote);
            return pos;
        }

        public static uint FindOutsideQuotes(ref TextSpan ap, BytePtr ac, BytePtr rp, uint code) {
            uint pos;
            TextSpan it = default(TextSpan);
            TextSpan quote = default(TextSpan);
            InitText(ref it, ac, code);
            InitText(ref quote, rp, code);
            pos = FindOutsideQuotes(ref ap, ref it, ref quote, code);
            return pos;
        }

        public static uint FindOutsideQuotesNoEscape(ref TextSpan ap, BytePtr ac, BytePtr rp) {
            uint pos;
            TextSpan it = default(TextSpan);
            TextSpan quote = default(TextSpan);
            InitText(ref it, ac);
            InitText(ref quote, rp);
            pos = FindOutsideQuotesNoEscape(ref ap, ref it, ref quote);
            return pos;
        }

        public static uint FindOutsideQuotesNoEscape(ref TextSpan ap, BytePtr ac, BytePtr rp, uint code) {
            uint pos;
            TextSpan it = default(TextSpan);
            TextSpan quote = default(TextSpan);
            InitText(ref it, ac, code);
            InitText(ref quote, rp, code);
            pos = FindOutsideQuotesNoEscape(ref ap, ref it, ref quote, code);
            return pos;
        }

        public static uint FindNotOutsideQuotes(ref TextSpan ap, BytePtr ac, BytePtr rp) {
            uint pos;
            TextSpan it = default(TextSpan);
            TextSpan quote = default(TextSpan);
            InitText(ref it, ac);
            InitText(ref quote, rp);
            pos = FindNotOutsideQuotes(ref ap, ref it, ref quote);
            return pos;
        }

        public static uint FindNotOutsideQuotes(ref TextSpan ap, BytePtr ac, BytePtr rp, uint code) {
            uint pos;
            TextSpan it = default(TextSpan);
            TextSpan quote = default(TextSpan);
            InitText(ref it, ac, code);
            InitText(ref quote, rp, code);
            pos = FindNotOutsideQuotes(ref ap, ref it, ref quote, code);
            return pos;
        }

        /// <summary>
        /// Forwards to FindLast in match mode (1); LastIndexOfNotAny below passes 0.
        /// </summary>
        public static uint LastIndexOfAny(ref TextSpan ap, ref TextSpan ac) {
            uint pos = FindLast(ref ap, ref ac, 1, TextSpan.DefaultEncoding);
            return pos;
        }

        public static uint LastIndexOfAny(ref TextSpan ap, BytePtr ac) {
            uint pos;
            TextSpan it = default(TextSpan);
            InitText(ref it, ac);
            pos = LastIndexOfAny(ref ap, ref it);
            return pos;
        }

        public static uint LastIndexOfNotAny(ref TextSpan ap, ref TextSpan ac) {
            uint pos = FindLast(ref ap, ref ac, 0, TextSpan.DefaultEncoding);
            return pos;
        }

        public static uint LastIndexOfNotAny(ref TextSpan ap, BytePtr ac) {
            uint pos;
            TextSpan it = default(TextSpan);
            InitText(ref it, ac);
            pos = LastIndexOfNotAny(ref ap, ref it);
            return pos;
        }

        /// <summary>
        /// Returns 1 when ap equals any character in ac, the same test as IsCharInSet with the
        /// comparison operands swapped.
        /// </summary>
        public static byte ContainsChar(BytePtr ap, uint ilap, ref TextSpan ac, uint code) {
            uint idx = 0;
            while (idx < ac.Length) {
                BytePtr pc = BytePtr.Advance(ref ac.Data, (int)idx);
                uint lpc = GetCharSize(pc, code);
                if (0 == CompareChar(pc, lpc, ap, ilap, 0, code)) {
                    return 1;
                }
                idx += lpc;
            }
            return 0;
        }

        public static byte SplitPrefix(ref TextSpan ap, ref TextSpan ac, ref TextSpan rp) {
            byte ret = SplitPrefix(ref ap, ref ac, ref rp, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// Splits ap at the first character from the encoding's delimiter set, putting the text
        /// before it in ac and the text after it in rp. With no delimiter, ac is all of ap, rp is
        /// an empty span at its end, and the result is 0. Otherwise the result is 1 only when rp is
        /// not empty.
        /// </summary>
        public static byte SplitPrefix(ref TextSpan ap, ref TextSpan ac, ref TextSpan rp, uint code) {
            uint pos;
            byte ret;
            BytePtr pm = BytePtr.FromValue(null);
            pos = FindCharInSet(ap.Data, ap.Length, ref GetDelimiterSet(code), 1, pm, code);
            if (0xFFFFFFFF == pos) {
                ac.Data = ap.Data;
                ac.Length = ap.Length;
                rp.Data = BytePtr.Advance(ref ap.Data, (int)ap.Length);
                rp.Length = 0;
                ret = 0;
            } else {
                TextSpan rest = default(TextSpan);
                ref TextSpan it = ref GetDelimiter(code);
                ac.Data = ap.Data;
                ac.Length = pos;
                rest.Data = BytePtr.Advance(ref ap.Data, (int)pos);
                rest.Length = ap.Length - pos;
                uint inc = GetCharSize(rest.Data, code);
                // When the delimiter found is the primary one and the secondary delimiter follows
                // right after it, pos moves past the secondary one too, so rp skips the pair while
                // ac keeps its length.
                if (0 == CompareChar(rest.Data, inc, it.Data, it.Length, 0, code)) {
                    ref TextSpan it0 = ref GetSecondaryDelimiter(code);
                    rest.Data = BytePtr.Advance(ref rest.Data, (int)inc);
                    rest.Length = rest.Length - inc;
                    if (rest.Length > 0) {
                        inc = GetCharSize(rest.Data, code);
                        if (0 == CompareChar(rest.Data, inc, it0.Data, it0.Length, 0, code)) {
                            pos += it0.Length;
                        }
                    }
                }
                // rp starts pos bytes plus the primary delimiter's length into ap, whichever set
                // member was found.
                BytePtr p = BytePtr.Advance(ref ap.Data, (int)pos);
                rp.Data = BytePtr.Advance(ref p, (int)it.Length);
                rp.Length = ap.Length - pos - it.Length;
                if (0 == rp.Length) {
                    ret = 0;
                } else {
                    ret = 1;
                }
            }
            return ret;
        }

        public static byte ParseToken(ref TextSpan ap, ref TextSpan ac, ref TextSpan rp, ref byte enc) {
            byte ret = ParseToken(ref ap, ref ac, ref rp, ref enc, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// Takes one token from ap after leading whitespace. A token that opens with a double quote
        /// runs to the next double quote, and rp starts after the closing quote; any other token
        /// ends at the first whitespace that FindOutsideQuotes finds. Example: input ab cd gives ac
        /// "ab" and rp " cd". enc is 0 when a token was taken and 1 when only whitespace remained.
        /// </summary>
        public static byte ParseToken(ref TextSpan ap, ref TextSpan ac, ref TextSpan rp, ref byte enc, uint code) {
            byte ret;
            uint pos0 = IndexOfNotAny(ref ap, ref GetWhitespaceSet(code), code);
            // Nothing but whitespace: both outputs become empty spans at the end of ap, and the
            // result is still 1.
            if (0xFFFFFFFF == pos0) {
                ac.Data = BytePtr.Advance(ref ap.Data, (int)ap.Length);
                ac.Length = 0;
                rp.Data = BytePtr.Advance(ref ap.Data, (int)ap.Length);
                rp.Length = 0;
                enc = 1;
                ret = 1;
            } else {
                // The double quote is written into a 32-byte buffer in encoding code so it
                // compares correctly against text in that encoding.
                MutableBytePtr p = new MutableBytePtr(32);
                TextSpan quote = default(TextSpan);
                quote.Data = MutableBytePtr.AsReadOnly(ref p);
                SetTextFromString(ref quote, "\"", code);
                ac = ap;
                SkipText(ref ac, pos0);
                uint inc = GetCharSize(ac.Data, code);
                if (0 == CompareChar(ac.Data, inc, quote.Data, quote.Length, 0, code)) {
                    SkipText(ref ac, inc);
                    pos0 = IndexOfAny(ref ac, ref quote, code);
                    // An opening quote without a closing one returns 0.
                    if (0xFFFFFFFF == pos0) {
                        ret = 0;
                    } else {
                        rp.Data = BytePtr.Advance(ref ac.Data, (int)(pos0 + quote.Length));
                        rp.Length = ac.Length - (pos0 + quote.Length);
                        ac.Length = pos0;
                        enc = 0;
                        ret = 1;
                    }
                }
                else {
                    uint xno = 0;
                    pos0 = FindOutsideQuotes(ref ac, ref GetWhitespaceSet(code), ref quote, ref xno, code);
                    if (0xFFFFFFFF == pos0) {
                        // No whitespace found: FindOutsideQuotes' len output decides. If it is
                        // 0xFFFFFFFF the rest of ap becomes the token, and any other value returns
                        // 0.
                        if (xno != 0xFFFFFFFF) {
                            ret = 0;
                        } else {
                            rp.Data = BytePtr.Advance(ref ac.Data, (int)ac.Length);
                            rp.Length = 0;
                            enc = 0;
                            ret = 1;
                        }
                    } else {
                        rp.Data = BytePtr.Advance(ref ac.Data, (int)pos0);
                        rp.Length = ac.Length - pos0;
                        ac.Length = pos0;
                        enc = 0;
                        ret = 1;
                    }
                }
            }
            return ret;
        }

        public static void InitText(ref TextSpan str, BytePtr ss) {
            InitText(ref str, ss, TextSpan.DefaultEncoding);
        }

        /// <summary>
        /// Sets Length to the byte offset of the first terminator of encoding code, so ss must
        /// contain one; the terminator itself is not counted. Example: "ab" followed by a one-byte
        /// terminator gives 2.
        /// </summary>
        public static void InitText(ref TextSpan str, BytePtr ss, uint code) {
            str.Data = ss;
            BytePtr buf = BytePtr.FromValue(null);
            str.Length = FindChar(ss, uint.MaxValue, GetTerminator(code), 1, buf, code);
        }

        public static void TrimText(ref TextSpan ct, ref TextSpan ss) {
            TrimText(ref ct, ref ss, TextSpan.DefaultEncoding);
        }

        /// <summary>
        /// Sets ss to ct without leading and trailing whitespace. The start is the first
        /// non-whitespace offset from FindCharInSet in non-match mode; the end is FindLast's offset
        /// in non-match mode plus that character's size. All-whitespace or empty text gives an
        /// empty span at ct's start.
        /// </summary>
        public static void TrimText(ref TextSpan ct, ref TextSpan ss, uint code) {
            uint pos0;
            uint len;
            ref TextSpan ws = ref GetWhitespaceSet(code);
            BytePtr buf = BytePtr.FromValue(null);
            len = FindCharInSet(ct.Data, ct.Length, ref ws, 0, buf, code);
            if (len == 0xFFFFFFFF) {
                ss.Data = ct.Data;
                ss.Length = 0;
            } else {
                pos0 = FindLast(ref ct, ref ws, 0, code);
                BytePtr p = BytePtr.Advance(ref ct.Data, (int)pos0);
                pos0 = pos0 + GetCharSize(p, code);
                ss.Data = BytePtr.Advance(ref ct.Data, (int)len);
                ss.Length = pos0 - len;
            }
        }

        /// <summary>
        /// The Shift_JIS and EUC-JP forms both use the single-byte digit parser.
        /// </summary>
        public static byte ParseDigitSjis(BytePtr ap, uint ilap, ref uint len) {
            byte ret = ParseDigitByte(ap, ilap, ref len);
            return ret;
        }

        public static byte ParseDigitEuc(BytePtr ap, uint ilap, ref uint len) {
            byte ret = ParseDigitByte(ap, ilap, ref len);
            return ret;
        }

        public static byte ParseDigitUtf16Be(BytePtr ap, uint ilap, ref uint len) {
            byte ret = ParseDigitUtf16(ap, ilap, ref len, 1);
            return ret;
        }

        public static byte ParseDigitUtf16Le(BytePtr ap, uint ilap, ref uint len) {
            byte ret = ParseDigitUtf16(ap, ilap, ref len, 0);
            return ret;
        }

        public static byte ParseDigitUtf32Be(BytePtr ap, uint ilap, ref uint len) {
            byte ret = ParseDigitUtf32(ap, ilap, ref len, 1);
            return ret;
        }

        public static byte ParseDigitUtf32Le(BytePtr ap, uint ilap, ref uint len) {
            byte ret = ParseDigitUtf32(ap, ilap, ref len, 0);
            return ret;
        }

        /// <summary>
        /// Dispatches to the encoding's digit parser; on success the digit's value is stored in the
        /// third argument.
        /// </summary>
        public static byte ParseDigit(BytePtr ap, uint ilap, ref uint str, uint code) {
            byte ret = GetDigitParser(code)(ap, ilap, ref str);
            return ret;
        }

        /// <summary>
        /// The Shift_JIS and EUC-JP forms both use the byte-based letter test.
        /// </summary>
        public static byte IsAlphaSjis(BytePtr ap, uint ilap) {
            byte ret = IsAlphaByte(ap, ilap);
            return ret;
        }

        public static byte IsAlphaEuc(BytePtr ap, uint ilap) {
            byte ret = IsAlphaByte(ap, ilap);
            return ret;
        }

        public static byte IsAlphaUtf16Be(BytePtr ap, uint len) {
            byte ret = IsAlphaUtf16(ap, len, 1);
            return ret;
        }

        public static byte IsAlphaUtf16Le(BytePtr ap, uint len) {
            byte ret = IsAlphaUtf16(ap, len, 0);
            return ret;
        }

        public static byte IsAlphaUtf32Be(BytePtr ap, uint len) {
            byte ret = IsAlphaUtf32(ap, len, 1);
            return ret;
        }

        public static byte IsAlphaUtf32Le(BytePtr ap, uint len) {
            byte ret = IsAlphaUtf32(ap, len, 0);
            return ret;
        }

        /// <summary>
        /// Only a four-byte character can qualify, and only ASCII A-Z and a-z count as letters.
        /// </summary>
        public static byte IsAlphaUtf32(BytePtr ap, uint lcl, byte isBE) {
            byte ret;
            if (4 != lcl) {
                ret = 0;
            } else {
                uint @this;
                @this = ReadUtf32Char(ap, isBE);
                if ((('A' <= @this) && (@this <= 'Z'))
                 || (('a' <= @this) && (@this <= 'z'))) {
                    ret = 1;
                } else {
                    ret = 0;
                }
            }
            return ret;
        }

        public static byte IsAlpha(BytePtr ap, uint ilap, uint code) {
            byte ret = GetAlphaTest(code)(ap, ilap);
            return ret;
        }

        public static byte ParseUInt32(ref TextSpan ap, ref uint str) {
            byte ret = ParseUInt32(ref ap, ref str, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// Trims whitespace, then requires every remaining character to be a decimal digit and
        /// accumulates value * 10 + digit. Empty or blank text, a sign or an inner space returns 0
        /// with str unchanged. Example: "  42 " gives 42.
        /// </summary>
        public static byte ParseUInt32(ref TextSpan ap, ref uint str, uint code) {
            uint charSize;
            uint num = 0;
            uint i;
            BytePtr p0;
            uint sl;
            TextSpan rp;
            rp = default(TextSpan);
            TrimText(ref ap, ref rp, code);
            if (0 == rp.Length) {
                return 0;
            }
            sl = 0;
            i = 0;
            while (i < rp.Length) {
                p0 = BytePtr.Advance(ref rp.Data, (int)i);
                charSize = GetCharSize(p0, code);
                if (0 == ParseDigit(p0, charSize, ref num, code)) {
                    return 0;
                }
                i += charSize;
                // Plain uint arithmetic, so in the default unchecked context a value past
                // uint.MaxValue wraps instead of failing.
                sl = sl * 10;
                sl = sl + num;
            }
            str = sl;
            return 1;
        }

        public static byte ParseInt32(ref TextSpan ap, ref int str) {
            byte ret = ParseInt32(ref ap, ref str, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// Like ParseUInt32 but accepts one plus or minus sign as the first character only. The
        /// magnitude is accumulated and negated at the end, so "-17" gives -17, and a lone sign
        /// gives 0 with a result of 1.
        /// </summary>
        public static byte ParseInt32(ref TextSpan ap, ref int str, uint code) {
            uint num = 0;
            uint charSize;
            uint i;
            BytePtr p0;
            int sl;
            bool plus;
            byte sw;
            TextSpan rp;
            rp = default(TextSpan);
            ref TextSpan plusSign = ref GetPlusSign(code);
            ref TextSpan minusSign = ref GetMinusSign(code);
            TrimText(ref ap, ref rp, code);
            if (0 == rp.Length) {
                return 0;
            }
            sl = 0;
            i = 0;
            sw = 1;
            plus = true;
            while (i < rp.Length) {
                p0 = BytePtr.Advance(ref rp.Data, (int)i);
                charSize = GetCharSize(p0, code);
                // sw is set only for the first character, so a sign later in the text is rejected
                // as a non-digit.
                if (0 != sw) {
                    if (0 == CompareChar(p0, charSize, plusSign.Data, plusSign.Length, 0, code)) {
                        plus = true;
                    } else if (0 == CompareChar(p0, charSize, minusSign.Data, minusSign.Length, 0, code)) {
                        plus = false;
                    } else if (0 != ParseDigit(p0, charSize, ref num, code)) {
                        sl *= 10;
                        sl += (int)num;
                    } else {
                        return 0;
                    }
                    sw = 0;
                } else if (0 != ParseDigit(p0, charSize, ref num, code)) {
                    sl *= 10;
                    sl += (int)num;
                } else {
                    return 0;
                }
                i += charSize;
            }
            if (!plus) {
                sl = -sl;
            }
            str = sl;
            return 1;
        }

        public static byte ParseUInt64(ref TextSpan ap, ref ulong str) {
            byte ret = ParseUInt64(ref ap, ref str, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// 64-bit form of ParseUInt32 with the same trimming and digit rules.
        /// </summary>
        public static byte ParseUInt64(ref TextSpan ap, ref ulong str, uint code) {
            uint num = 0;
            uint lcp;
            uint i;
            BytePtr ip;
            ulong va;
            TextSpan rp;
            rp = default(TextSpan);
            TrimText(ref ap, ref rp, code);
            if (0 == rp.Length) {
                return 0;
            }
            va = 0;
            i = 0;
            while (i < rp.Length) {
                ip = BytePtr.Advance(ref rp.Data, (int)i);
                lcp = GetCharSize(ip, code);
                if (0 == ParseDigit(ip, lcp, ref num, code)) {
                    return 0;
                }
                i += lcp;
                va *= 10ul;
                va += num;
            }
            str = va;
            return 1;
        }

        /// <summary>
        /// Like ParseUInt64 but in base 8, so any digit of 8 or 9 returns 0. Example: "17" gives
        /// 15.
        /// </summary>
        public static byte ParseOctal64(ref TextSpan ap, ref ulong str, uint code) {
            uint num = 0;
            uint lcp;
            uint i;
            BytePtr scip0;
            ulong tmp;
            TextSpan rp;
            rp = default(TextSpan);
            TrimText(ref ap, ref rp, code);
            if (0 == rp.Length) {
                return 0;
            }
            tmp = 0;
            i = 0;
            while (i < rp.Length) {
                scip0 = BytePtr.Advance(ref rp.Data, (int)i);
                lcp = GetCharSize(scip0, code);
                if (0 == ParseDigit(scip0, lcp, ref num, code)) {
                    return 0;
                }
                if (num >= 8) {
                    return 0;
                }
                i += lcp;
                tmp *= 8;
                tmp += num;
            }
            str = tmp;
            return 1;
        }

        public static byte ParseInt64(ref TextSpan ap, ref Int64 str) {
            byte ret = ParseInt64(ref ap, ref str, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// 64-bit form of ParseInt32 with the same single leading sign rule.
        /// </summary>
        public static byte ParseInt64(ref TextSpan ap, ref Int64 str, uint code) {
            uint num = 0;
            long sl;
            uint charSize;
            uint i;
            BytePtr ip;
            bool plus;
            byte sw;
            TextSpan rp;
            rp = default(TextSpan);
            ref TextSpan plusSign = ref GetPlusSign(code);
            ref TextSpan minusSign = ref GetMinusSign(code);
            TrimText(ref ap, ref rp, code);
            if (0 == rp.Length) {
                return 0;
            }
            sl = 0;
            i = 0;
            sw = 1;
            plus = true;
            while (i < rp.Length) {
                ip = BytePtr.Advance(ref rp.Data, (int)i);
                charSize = GetCharSize(ip, code);
                if (0 != sw) {
                    if (CompareChar(ip, charSize, plusSign.Data, plusSign.Length, 0, code) == 0) {
                        plus = true;
                    } else if (CompareChar(ip, charSize, minusSign.Data, minusSign.Length, 0, code) == 0) {
                        plus = false;
                    } else if (ParseDigit(ip, charSize, ref num, code) != 0) {
                        sl *= 10;
                        sl += num;
                    } else {
                        return 0;
                    }
                    sw = 0;
                } else if (ParseDigit(ip, charSize, ref num, code) != 0) {
                    sl *= 10;
                    sl += num;
                } else {
                    return 0;
                }
                i += charSize;
            }
            if (!plus) {
                sl = -sl;
            }
            str = sl;
            return 1;
        }

        public static byte CopyToBuffer(ref TextSpan cs, MutableBytePtr s, uint lcs) {
            byte ret = CopyToBuffer(ref cs, s, lcs, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// Copies the span and then the encoding's terminator into s, succeeding only if Length
        /// plus the terminator size fits in lcs. Example: five bytes of text with a one-byte
        /// terminator need an lcs of at least 6.
        /// </summary>
        public static byte CopyToBuffer(ref TextSpan cs, MutableBytePtr s, uint lcs, uint code) {
            byte ret;
            uint lp;
            BytePtr p;
            p = GetTerminator(code);
            lp = GetCharSize(p, code);
            if (cs.Length + lp > lcs) {
                ret = 0;
            } else {
                MutableBytePtr.Copy(ref cs.Data, ref s, (int)cs.Length);
                MutableBytePtr zw = MutableBytePtr.Advance(ref s, (int)cs.Length);
                MutableBytePtr.Copy(ref p, ref zw, (int)lp);
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// PathStyle 0 joins with the default encoding's backslash and any other style with its
        /// slash; JoinPathCore does the joining with the chosen separator character.
        /// </summary>
        public static void JoinPath(ref TextSpan first, ref TextSpan second, ref TextSpan result) {
            if (0 == TextSpan.PathStyle) {
                JoinWindowsPath(ref first, ref second, ref result);
            } else {
                JoinUnixPath(ref first, ref second, ref result);
            }
        }

        /// <summary>
        /// Encoding-aware form that still takes the style from TextSpan.PathStyle.
        /// </summary>
        public static void JoinPath(ref TextSpan first, ref TextSpan second, ref TextSpan result, uint code) {
            JoinPath(ref first, ref second, ref result, code, TextSpan.PathStyle);
        }

        public static void JoinWindowsPath(ref TextSpan first, ref TextSpan second, ref TextSpan result) {
            BytePtr separator = GetBackslashChar(TextSpan.DefaultEncoding);
            JoinPathCore(ref first, ref second, ref result, separator, TextSpan.DefaultEncoding);
        }

        public static void JoinUnixPath(ref TextSpan first, ref TextSpan second, ref TextSpan result) {
            BytePtr separator = GetSlashChar(TextSpan.DefaultEncoding);
            JoinPathCore(ref first, ref second, ref result, separator, TextSpan.DefaultEncoding);
        }

        public static void JoinWindowsPath(ref TextSpan first, ref TextSpan second, ref TextSpan result, uint code) {
            BytePtr separator = GetBackslashChar(code);
            JoinPathCore(ref first, ref second, ref result, separator, code);
        }

        public static void JoinUnixPath(ref TextSpan first, ref TextSpan second, ref TextSpan result, uint code) {
            BytePtr separator = GetSlashChar(code);
            JoinPathCore(ref first, ref second, ref result, separator, code);
        }

        /// <summary>
        /// pathStyle 0 means Windows, and nonzero means Unix.
        /// </summary>
        public static void JoinPath(ref TextSpan first, ref TextSpan second, ref TextSpan result, uint code, uint pathStyle) {
            if (0 == pathStyle) {
                JoinWindowsPath(ref first, ref second, ref result, code);
            } else {
                JoinUnixPath(ref first, ref second, ref result, code);
            }
        }

        /// <summary>
        /// Three-part joins use the same style and encoding selection and end in JoinPath3Core.
        /// </summary>
        public static void JoinPath3(ref TextSpan first, ref TextSpan second, ref TextSpan third, ref TextSpan result) {
            JoinPath3(ref first, ref second, ref third, ref result, TextSpan.DefaultEncoding);
        }

        public static void JoinPath3(ref TextSpan first, ref TextSpan second, ref TextSpan third, ref TextSpan result, uint code) {
            JoinPath3(ref first, ref second, ref third, ref result, code, TextSpan.PathStyle);
        }

        public static void JoinPath3(ref TextSpan first, ref TextSpan second, ref TextSpan third, ref TextSpan result, uint code, uint pathStyle) {
            if (0 == pathStyle) {
                JoinWindowsPath3(ref first, ref second, ref third, ref result, code);
            } else {
                JoinUnixPath3(ref first, ref second, ref third, ref result, code);
            }
        }

        public static void JoinWindowsPath3(ref TextSpan first, ref TextSpan second, ref TextSpan third, ref TextSpan result) {
            BytePtr separator = GetBackslashChar(TextSpan.DefaultEncoding);
            JoinPath3Core(ref first, ref second, ref third, ref result, separator, TextSpan.DefaultEncoding);
        }

        public static void JoinUnixPath3(ref TextSpan first, ref TextSpan second, ref TextSpan third, ref TextSpan result) {
            BytePtr separator = GetSlashChar(TextSpan.DefaultEncoding);
            JoinPath3Core(ref first, ref second, ref third, ref result, separator, TextSpan.DefaultEncoding);
        }

        public static void JoinWindowsPath3(ref TextSpan first, ref TextSpan second, ref TextSpan third, ref TextSpan result, uint code) {
            BytePtr separator = GetBackslashChar(code);
            JoinPath3Core(ref first, ref second, ref third, ref result, separator, code);
        }

        public static void JoinUnixPath3(ref TextSpan first, ref TextSpan second, ref TextSpan third, ref TextSpan result, uint code) {
            BytePtr separator = GetSlashChar(code);
            JoinPath3Core(ref first, ref second, ref third, ref result, separator, code);
        }

        /// <summary>
        /// Detaches the builder from any buffer, leaving Length and Capacity at 0.
        /// </summary>
        public static void ClearBuilder(ref TextBuilder output) {
            MutableBytePtr p;
            p = MutableBytePtr.FromValue(null);
            output.Buffer = p;
            output.Length = 0;
            output.Capacity = 0;
        }

        /// <summary>
        /// Makes slice a fresh builder over the unused tail of builder. Text written there can then
        /// be committed without copying.
        /// </summary>
        public static void SliceBuilder(ref TextBuilder slice, ref TextBuilder builder) {
            MutableBytePtr p;
            p = MutableBytePtr.Advance(ref builder.Buffer, (int)builder.Length);
            InitBuilder(ref slice, p, 0, builder.Capacity - builder.Length);
        }

        /// <summary>
        /// Adds slice's length to builder, then makes slice cover the new free tail. Commit only
        /// after writing into a slice from SliceBuilder.
        /// </summary>
        public static void CommitBuilder(ref TextBuilder slice, ref TextBuilder builder) {
            builder.Length = builder.Length + slice.Length;
            SliceBuilder(ref slice, ref builder);
        }

        /// <summary>
        /// Wraps an existing buffer without allocating or clearing it; length says how many bytes
        /// already count as text.
        /// </summary>
        public static void InitBuilder(ref TextBuilder st, MutableBytePtr buffer, uint length, uint capacity) {
            st.Buffer = buffer;
            st.Length = length;
            st.Capacity = capacity;
        }

        /// <summary>
        /// Exchanges buffer, length and capacity, so two builders trade contents without copying
        /// bytes.
        /// </summary>
        public static void SwapBuilders(ref TextBuilder st, ref TextBuilder other) {
            uint tmp;
            MutableBytePtr p;
            p = st.Buffer;
            st.Buffer = other.Buffer;
            other.Buffer = p;
            tmp = st.Length;
            st.Length = other.Length;
            other.Length = tmp;
            tmp = st.Capacity;
            st.Capacity = other.Capacity;
            other.Capacity = tmp;
        }

        /// <summary>
        /// Exposes the builder's first Length bytes as a read-only span; no terminator is added.
        /// </summary>
        public static void BuilderToText(ref TextBuilder st, ref TextSpan rv) {
            BytePtr p0;
            p0 = MutableBytePtr.AsReadOnly(ref st.Buffer);
            rv.Data = p0;
            rv.Length = st.Length;
        }

        /// <summary>
        /// Copies the builder's text and a default-encoding terminator into ap, succeeding only if
        /// both fit within size bytes.
        /// </summary>
        public static byte CopyTerminated(ref TextBuilder str, MutableBytePtr ap, uint size) {
            byte ret;
            uint charLength;
            BytePtr p;
            p = GetTerminator(TextSpan.DefaultEncoding);
            charLength = GetCharLengthFunc(TextSpan.DefaultEncoding)(p);
            if (str.Length + charLength > size) {
                ret = 0;
            } else {
                BytePtr p0;
                MutableBytePtr p1;
                p0 = MutableBytePtr.AsReadOnly(ref str.Buffer);
                MutableBytePtr.Copy(ref p0, ref ap, (int)str.Length);
                p1 = MutableBytePtr.Advance(ref ap, (int)str.Length);
                MutableBytePtr.Copy(ref p, ref p1, (int)charLength);
                ret = 1;
            }
            return ret;
        }

        public static byte AppendTerminator(ref TextBuilder str) {
            byte ret = AppendTerminator(ref str, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// Writes the terminator just after the text but leaves Length unchanged, so the next
        /// append overwrites it; the terminator must fit within Capacity.
        /// </summary>
        public static byte AppendTerminator(ref TextBuilder str, uint code) {
            byte ret;
            uint charLength;
            BytePtr p;
            p = GetTerminator(code);
            charLength = GetCharLengthFunc(code)(p);
            if (str.Length + charLength > str.Capacity) {
                ret = 0;
            } else {
                MutableBytePtr p0;
                p0 = MutableBytePtr.Advance(ref str.Buffer, (int)str.Length);
                MutableBytePtr.Copy(ref p, ref p0, (int)charLength);
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// Length is set to 0 before the capacity check, so a text that does not fit leaves the
        /// builder empty and returns 0.
        /// </summary>
        public static byte AssignText(ref TextBuilder str, ref TextSpan ap) {
            byte ret;
            str.Length = 0;
            if (ap.Length > str.Capacity) {
                ret = 0;
            } else {
                BytePtr p1;
                p1 = ap.Data;
                MutableBytePtr.Copy(ref p1, ref str.Buffer, (int)ap.Length);
                str.Length = ap.Length;
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// All or nothing: if qt's text does not fit in the free capacity, output is left
        /// unchanged.
        /// </summary>
        public static byte AppendBuilder(ref TextBuilder output, ref TextBuilder qt) {
            byte ret;
            if (output.Length + qt.Length > output.Capacity) {
                ret = 0;
            } else {
                BytePtr p;
                MutableBytePtr p0;
                p0 = MutableBytePtr.Advance(ref output.Buffer, (int)output.Length);
                p = MutableBytePtr.AsReadOnly(ref qt.Buffer);
                MutableBytePtr.Copy(ref p, ref p0, (int)qt.Length);
                output.Length = output.Length + qt.Length;
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// Appends the whole span or nothing, by the same capacity rule.
        /// </summary>
        public static byte AppendText(ref TextBuilder output, ref TextSpan qt) {
            byte ret;
            if (output.Length + qt.Length > output.Capacity) {
                ret = 0;
            } else {
                MutableBytePtr p0;
                BytePtr p;
                p0 = MutableBytePtr.Advance(ref output.Buffer, (int)output.Length);
                p = qt.Data;
                MutableBytePtr.Copy(ref p, ref p0, (int)qt.Length);
                output.Length = output.Length + qt.Length;
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// If the assignment succeeds and the append then fails, the builder keeps only ap's text.
        /// </summary>
        public static byte AssignAndAppend(ref TextBuilder str, ref TextSpan ap, ref TextSpan ws) {
            byte ret;
            if (0 == AssignText(ref str, ref ap)) {
                ret = 0;
            } else if (0 == AppendText(ref str, ref ws)) {
                ret = 0;
            } else {
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// If the first append succeeds and the second fails, output keeps the first part.
        /// </summary>
        public static byte AppendTwo(ref TextBuilder output, ref TextSpan qt, ref TextSpan ws) {
            byte ret;
            if (0 == AppendText(ref output, ref qt)) {
                ret = 0;
            } else if (0 == AppendText(ref output, ref ws)) {
                ret = 0;
            } else {
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// Copies exactly size bytes from qt without checking them against qt.Length, so size must
        /// not exceed it. NormalizePathCore uses this to copy just a path's root.
        /// </summary>
        public static byte AppendText(ref TextBuilder output, ref TextSpan qt, uint size) {
            byte ret;
            if (output.Length + size > output.Capacity) {
                ret = 0;
            } else {
                BytePtr p;
                MutableBytePtr p0;
                p0 = MutableBytePtr.Advance(ref output.Buffer, (int)output.Length);
                p = qt.Data;
                MutableBytePtr.Copy(ref p, ref p0, (int)size);
                output.Length = output.Length + size;
                ret = 1;
            }
            return ret;
        }

        public static byte AppendChar(ref TextBuilder output, BytePtr qt) {
            byte ret = AppendChar(ref output, qt, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// The character's byte length comes from the encoding's length function, so exactly one
        /// whole character is appended.
        /// </summary>
        public static byte AppendChar(ref TextBuilder output, BytePtr qt, uint code) {
            byte result;
            uint charLength = GetCharLengthFunc(code)(qt);
            if (output.Length + charLength > output.Capacity) {
                result = 0;
            } else {
                MutableBytePtr p0;
                p0 = MutableBytePtr.Advance(ref output.Buffer, (int)output.Length);
                MutableBytePtr.Copy(ref qt, ref p0, (int)charLength);
                output.Length = output.Length + charLength;
                result = 1;
            }
            return result;
        }

        /// <summary>
        /// Appends num in the given radix, padded on the left to at least len characters, with '0'
        /// when zeroPad is nonzero or spaces otherwise. Digits past 9 use 'A' or 'a' upward, chosen
        /// by isCapital. len 0 appends nothing, a negative len means no padding, and a longer
        /// number is never truncated. radix must be at least 2. Example: 255 in radix 16 with len 4
        /// and zero padding gives "00ff".
        /// </summary>
        public static byte FormatUInt32(ref TextBuilder pc, uint num, byte zeroPad, int len, uint radix, byte isCapital, uint code) {
            byte ret;
            if (0 == len) {
                ret = 1;
            } else if (0 == num) {
                if (len > 0) {
                    for (int idx_4 = 0; idx_4 < (len - 1); idx_4++) {
                        byte cr;
                        if (0 != zeroPad) {
                            cr = 48;
                        } else {
                            cr = 32;
                        }
                        if (0 == AppendAscii(ref pc, cr, code)) {
                            return 0;
                        }
                    }
                }
                ret = AppendAscii(ref pc, 48, code);
            } else {
                TextBuilder OrgPC;
                OrgPC = default(TextBuilder);
                // Digits are produced least significant first into a slice over the free tail,
                // reversed there, and only then committed, so a failure partway leaves pc's Length
                // unchanged. For 255 the slice holds "ff", then "ff00" after padding, and "00ff"
                // after reversal.
                SliceBuilder(ref OrgPC, ref pc);
                while (num > 0) {
                    byte cr;
                    uint digit = num % radix;
                    if (digit < 10) {
                        cr = (byte)(digit + 48);
                    } else {
                        digit -= 10;
                        if (0 != isCapital) {
                            cr = (byte)(digit + 65);
                        } else {
                            cr = (byte)(digit + 97);
                        }
                    }
                    if (0 == AppendAscii(ref OrgPC, cr, code)) {
                        return 0;
                    }
                    num = num / radix;
                    // len counts down once per digit, so the padding below fills only the
                    // remaining width.
                    if (len > 0) {
                        len = len - 1;
                    }
                }
                if (len > 0) {
                    for (int idx_3 = 0; idx_3 < len; idx_3++) {
                        byte cr;
                        if (0 != zeroPad) {
                            cr = 48;
                        } else {
                            cr = 32;
                        }
                        if (0 == AppendAscii(ref OrgPC, cr, code)) {
                            return 0;
                        }
                    }
                }
                ReverseBuilder(ref OrgPC, code);
                CommitBuilder(ref OrgPC, ref pc);
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// Non-negative values go straight to FormatUInt32 in decimal with no padding.
        /// </summary>
        public static byte FormatInt32(ref TextBuilder output, int val0, uint code) {
            byte ret;
            if (val0 >= 0) {
                ret = FormatUInt32(ref output, (uint)val0, 0, -1, 10, 0, code);
            } else {
                TextBuilder a;
                a = default(TextBuilder);
                // The sign and digits go into one slice, so a failure partway commits nothing to
                // output.
                SliceBuilder(ref a, ref output);
                if (0 == AppendAscii(ref a, 45, code)) {
                    ret = 0;
                } else if (0 == FormatUInt32(ref a, (uint)(-val0), 0, -1, 10, 0, code)) {
                    ret = 0;
                } else {
                    CommitBuilder(ref a, ref output);
                    ret = 1;
                }
            }
            return ret;
        }

        /// <summary>
        /// Decimal only, with no width or padding; zero is written as a single "0". Example: 1200
        /// is built as "0021" in the slice and reversed to "1200".
        /// </summary>
        public static byte FormatUInt64(ref TextBuilder output, ulong vals, uint code) {
            byte ret;
            if (0ul == vals) {
                ret = AppendAscii(ref output, 48, code);
            } else {
                TextBuilder OrgPC;
                OrgPC = default(TextBuilder);
                SliceBuilder(ref OrgPC, ref output);
                while (vals > 0ul) {
                    ulong tmp = vals % 10;
                    if (0 == AppendAscii(ref OrgPC, (byte)(tmp + 48), code)) {
                        return 0;
                    }
                    vals = vals / 10;
                }
                ReverseBuilder(ref OrgPC, code);
                CommitBuilder(ref OrgPC, ref output);
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// A negative value builds the minus sign and digits in one slice and commits only when
        /// both succeed; any other value goes straight to FormatUInt64.
        /// </summary>
        public static byte FormatInt64(ref TextBuilder pc, long val0, uint code) {
            byte ret;
            if (0L > val0) {
                TextBuilder OrgPC;
                OrgPC = default(TextBuilder);
                SliceBuilder(ref OrgPC, ref pc);
                if (0 == AppendAscii(ref OrgPC, 45, code)) {
                    ret = 0;
                } else if (0 == FormatUInt64(ref OrgPC, (ulong)(-val0), code)) {
                    ret = 0;
                } else {
                    CommitBuilder(ref OrgPC, ref pc);
                    ret = 1;
                }
            } else {
                ret = FormatUInt64(ref pc, (ulong)val0, code);
            }
            return ret;
        }

        public static void ReplaceAll(ref TextBuilder output, ref TextSpan qt, ref TextSpan da) {
            ReplaceAll(ref output, ref qt, ref da, TextSpan.DefaultEncoding);
        }

        /// <summary>
        /// Searches the builder's text for each occurrence of qt and overwrites it in place with
        /// da's bytes; the builder's Length never changes. After a match the scan resumes da.Length
        /// bytes past the match start. Example: "a.b.c" with qt "." and da "/" becomes "a/b/c".
        /// </summary>
        public static void ReplaceAll(ref TextBuilder output, ref TextSpan qt, ref TextSpan da, uint code) {
            uint pos0;
            TextSpan sa;
            MutableBytePtr cir;
            BytePtr th;
            sa = default(TextSpan);
            BuilderToText(ref output, ref sa);
            for (;;) {
                if (sa.Length <= 0) {
                    break;
                }
                pos0 = IndexOfText(ref sa, ref qt, code);
                if (0xFFFFFFFFu == pos0) {
                    break;
                }
                th = BytePtr.Advance(ref sa.Data, (int)pos0);
                cir = MutableBytePtr.FromReadOnly(ref th);
                MutableBytePtr.Copy(ref da.Data, ref cir, (int)da.Length);
                sa.Data = BytePtr.Advance(ref sa.Data, (int)(pos0 + da.Length));
                sa.Length = sa.Length - (pos0 + da.Length);
            }
        }

        public static byte NormalizePath(ref TextSpan path, ref TextBuilder output) {
            byte ret = NormalizePath(ref path, ref output, TextSpan.DefaultEncoding, TextSpan.PathStyle);
            return ret;
        }

        public static byte NormalizeWindowsPath(ref TextSpan path, ref TextBuilder output) {
            byte ret = NormalizeWindowsPath(ref path, ref output, TextSpan.DefaultEncoding);
            return ret;
        }

        public static byte NormalizeUnixPath(ref TextSpan path, ref TextBuilder output) {
            byte ret = NormalizeUnixPath(ref path, ref output, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// NormalizePathCore takes style 0 for Windows rules and 1 for Unix rules.
        /// </summary>
        public static byte NormalizeWindowsPath(ref TextSpan path, ref TextBuilder output, uint code) {
            byte ret = NormalizePathCore(ref path, ref output, code, 0);
            return ret;
        }

        public static byte NormalizeUnixPath(ref TextSpan path, ref TextBuilder output, uint code) {
            byte ret = NormalizePathCore(ref path, ref output, code, 1);
            return ret;
        }

        public static byte NormalizePath(ref TextSpan path, ref TextBuilder output, uint code, uint pathStyle) {
            byte ret = NormalizePathCore(ref path, ref output, code, pathStyle);
            return ret;
        }

        /// <summary>
        /// Byte length of a Windows path's root prefix, found with case-insensitive prefix tests.
        /// "C:\x" gives 3. "C:", "C:x" and a letter not followed by the colon give 0. "\x" gives 1,
        /// "\\server" gives 2, and "\\server\share" gives 9, covering "\\server\". An empty path or
        /// any other first character gives 0. The counts here are for one-byte characters.
        /// </summary>
        public static uint GetWindowsRootLength(ref TextSpan path, uint code) {
            ref TextSpan sep = ref GetBackslashText(code);
            uint charSize;
            uint ret;
            uint len;
            TextSpan orgsrc;
            if (0 == path.Length) {
                ret = 0;
            } else {
                orgsrc = path;
                charSize = GetCharSize(orgsrc.Data, code);
                if (0 != IsAlpha(orgsrc.Data, charSize, code)) {
                    ref TextSpan colon = ref GetDriveColon(code);
                    SkipText(ref orgsrc, charSize);
                    len = charSize;
                    if (0 == orgsrc.Length) {
                        ret = 0;
                    } else if (0 != CompareText(ref colon, ref orgsrc, colon.Length, 1, code)) {
                        ret = 0;
                    } else {
                        SkipText(ref orgsrc, colon.Length);
                        len += colon.Length;
                        if (0 == orgsrc.Length) {
                            ret = 0;
                        } else if (0 != CompareText(ref sep, ref orgsrc, sep.Length, 1, code)) {
                            ret = 0;
                        } else {
                            len += sep.Length;
                            ret = len;
                        }
                    }
                } else if (0 == CompareText(ref sep, ref orgsrc, sep.Length, 1, code)) {
                    SkipText(ref orgsrc, sep.Length);
                    len = sep.Length;
                    if (0 == orgsrc.Length) {
                        ret = len;
                    } else if (0 != CompareText(ref sep, ref orgsrc, sep.Length, 1, code)) {
                        ret = len;
                    } else {
                        SkipText(ref orgsrc, sep.Length);
                        len += sep.Length;
                        if (0 == orgsrc.Length) {
                            ret = len;
                        } else {
                            // The server name runs to the next separator, which belongs to the
                            // root; without one, only the two leading separators count.
                            uint pos1 = IndexOfText(ref orgsrc, ref sep, code);
                            if (0xFFFFFFFF == pos1) {
                                ret = len;
                            } else {
                                len += pos1 + sep.Length;
                                ret = len;
                            }
                        }
                    }
                } else {
                    ret = 0;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the slash's length when the path starts with a slash and 0 otherwise.
        /// </summary>
        public static uint GetUnixRootLength(ref TextSpan path, uint code) {
            uint ret;
            ref TextSpan sep = ref GetSlashText(code);
            if (0 == path.Length) {
                ret = 0;
            } else if (0 == CompareText(ref sep, ref path, sep.Length, 1, code)) {
                ret = sep.Length;
            } else {
                ret = 0;
            }
            return ret;
        }

        public static uint GetRootLength(ref TextSpan path, uint code, uint pathStyle) {
            uint ret;
            if (pathStyle == 0) {
                ret = GetWindowsRootLength(ref path, code);
            } else {
                ret = GetUnixRootLength(ref path, code);
            }
            return ret;
        }

        /// <summary>
        /// Appends the root verbatim to output, which may already hold text, then normalizes the
        /// rest with NormalizeSegments. The flag passed on is 1 for a path with no root and 0 for
        /// one with a root.
        /// </summary>
        public static byte NormalizePathCore(ref TextSpan path, ref TextBuilder output, uint code, uint pathStyle) {
            byte ret;
            uint rootLength;
            TextSpan rem;
            rootLength = GetRootLength(ref path, code, pathStyle);
            if (0 == AppendText(ref output, ref path, rootLength)) {
                ret = 0;
            } else {
                rem = path;
                SkipText(ref rem, rootLength);
                byte cond;
                if (0 == rootLength) {
                    cond = 1;
                } else {
                    cond = 0;
                }
                ret = NormalizeSegments(ref rem, ref output, cond, code, pathStyle);
            }
            return ret;
        }

        public static byte MakeRelativePath(ref TextSpan basePath, ref TextSpan targetPath, ref TextBuilder output) {
            byte ret = MakeRelativePath(ref basePath, ref targetPath, ref output, TextSpan.DefaultEncoding);
            return ret;
        }

        public static byte MakeRelativePath(ref TextSpan basePath, ref TextSpan targetPath, ref TextBuilder output, uint code) {
            byte ret = MakeRelativePath(ref basePath, ref targetPath, ref output, code, TextSpan.PathStyle);
            return ret;
        }

        /// <summary>
        /// Style 0 picks the Windows rules and any other value the Unix rules.
        /// </summary>
        public static byte MakeRelativePath(ref TextSpan basePath, ref TextSpan targetPath, ref TextBuilder output, uint code, uint pathStyle) {
            byte ret;
            if (0 == pathStyle) {
                ret = MakeRelativeWindowsPath(ref basePath, ref targetPath, ref output, code);
            } else {
                ret = MakeRelativeUnixPath(ref basePath, ref targetPath, ref output, code);
            }
            return ret;
        }

        public static byte MakeRelativeWindowsPath(ref TextSpan basePath, ref TextSpan targetPath, ref TextBuilder output) {
            byte ret = MakeRelativeWindowsPath(ref basePath, ref targetPath, ref output, TextSpan.DefaultEncoding);
            return ret;
        }

        public static byte MakeRelativeUnixPath(ref TextSpan basePath, ref TextSpan targetPath, ref TextBuilder output) {
            byte ret = MakeRelativeUnixPath(ref basePath, ref targetPath, ref output, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// Windows paths skip a three-character root and compare segments ignoring case.
        /// </summary>
        public static byte MakeRelativeWindowsPath(ref TextSpan basePath, ref TextSpan targetPath, ref TextBuilder output, uint code) {
            byte ret;
            BytePtr separator = GetBackslashChar(code);
            ret = MakeRelativePathCore(ref basePath, ref targetPath, ref output, ref GetBackslashText(code), separator, 3, 1, code);
            return ret;
        }

        /// <summary>
        /// Unix paths skip a one-character root and compare segments case-sensitively.
        /// </summary>
        public static byte MakeRelativeUnixPath(ref TextSpan basePath, ref TextSpan targetPath, ref TextBuilder output, uint code) {
            byte ret;
            BytePtr separator = GetSlashChar(code);
            ret = MakeRelativePathCore(ref basePath, ref targetPath, ref output, ref GetSlashText(code), separator, 1, 0, code);
            return ret;
        }

        /// <summary>
        /// Skips the first rootLength characters of both paths, which is 3 for "C:\" and 1 for "/".
        /// Leading segments they share are dropped. Each separator left in basePath then adds one
        /// parent step before the rest of targetPath. Example: basePath "C:\a\b\c" and targetPath
        /// "C:\a\d\e" give "..\d\e".
        /// </summary>
        public static byte MakeRelativePathCore(ref TextSpan basePath, ref TextSpan targetPath, ref TextBuilder output, ref TextSpan prefix0, BytePtr separator, uint rootLength, byte ignoreCase, uint code) {
            byte ret;
            TextSpan targetRest;
            TextSpan baseRest;
            uint iter;
            uint baseCharSize;
            uint targetCharSize;
            uint pos0;
            uint pm0;
            ref TextSpan parent = ref GetParentDirText(code);
            // The roots of the two paths are skipped without being compared, so both paths are
            // taken to share the same root.
            baseRest = basePath;
            targetRest = targetPath;
            for (iter = 0; iter < rootLength; iter++) {
                baseCharSize = GetCharSize(basePath.Data, code);
                targetCharSize = GetCharSize(targetPath.Data, code);
                baseRest.Data = BytePtr.Advance(ref baseRest.Data, (int)baseCharSize);
                baseRest.Length = baseRest.Length - baseCharSize;
                targetRest.Data = BytePtr.Advance(ref targetRest.Data, (int)targetCharSize);
                targetRest.Length = targetRest.Length - targetCharSize;
            }
            // output is reset, discarding anything it held.
            output.Length = 0;
            for (;;) {
                pos0 = FindChar(baseRest.Data, baseRest.Length, separator, 1, BytePtr.FromValue(null), code);
                pm0 = FindChar(targetRest.Data, targetRest.Length, separator, 1, BytePtr.FromValue(null), code);
                // When the base has no separator left, only its last segment remains, and that
                // segment adds no parent step; the rest of the target is appended as it is.
                // Example: "C:\a\f" against "C:\a\g" gives "g".
                if (pos0 == 0xFFFFFFFF) {
                    ret = AppendText(ref output, ref targetRest);
                    break;
                }
                // The paths diverge when the target has no separator left, when the next segments
                // differ in byte length, or when their text differs.
                if (pm0 == 0xFFFFFFFF || pos0 != pm0 || 0 != CompareText(ref baseRest, ref targetRest, pos0, ignoreCase, code)) {
                    ret = 1;
                    // One parent step plus a separator is written for each separator still in the
                    // base.
                    for (;;) {
                        pos0 = FindChar(baseRest.Data, baseRest.Length, separator, 1, BytePtr.FromValue(null), code);
                        if (0xFFFFFFFF == pos0) {
                            break;
                        }
                        if (0 == AppendText(ref output, ref parent)) {
                            ret = 0;
                            break;
                        }
                        if (0 == AppendChar(ref output, separator, code)) {
                            ret = 0;
                            break;
                        }
                        // Advances past the segment and the separator text prefix0.
                        baseRest.Data = BytePtr.Advance(ref baseRest.Data, (int)(pos0 + prefix0.Length));
                        baseRest.Length = baseRest.Length - (pos0 + prefix0.Length);
                    }
                    if (0 != ret && 0 == AppendText(ref output, ref targetRest)) {
                        ret = 0;
                    }
                    break;
                }
                // Both segments matched, so both remainders move past them and their separators.
                baseRest.Data = BytePtr.Advance(ref baseRest.Data, (int)(pos0 + prefix0.Length));
                baseRest.Length = baseRest.Length - (pos0 + prefix0.Length);
                targetRest.Data = BytePtr.Advance(ref targetRest.Data, (int)(pm0 + prefix0.Length));
                targetRest.Length = targetRest.Length - (pm0 + prefix0.Length);
            }
            return ret;
        }

        /// <summary>
        /// Unix paths always count as the same drive. For Windows only the first characters are
        /// compared, ignoring ASCII case and without checking that they are drive letters, so
        /// "c:\x" and "C:\y" give 1.
        /// </summary>
        public static byte HaveSameDrive(ref TextSpan path, ref TextSpan other) {
            byte ret;
            if (TextSpan.PathStyle == 0) {
                ret = HaveSameWindowsDrive(ref path, ref other);
            } else {
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// Same rule with an explicit encoding.
        /// </summary>
        public static byte HaveSameDrive(ref TextSpan path, ref TextSpan other, uint code) {
            byte ret;
            if (TextSpan.PathStyle == 0) {
                ret = HaveSameWindowsDrive(ref path, ref other, code);
            } else {
                ret = HaveSameUnixDrive(ref path, ref other, code);
            }
            return ret;
        }

        public static byte HaveSameWindowsDrive(ref TextSpan path, ref TextSpan other) {
            byte ret = HaveSameWindowsDrive(ref path, ref other, TextSpan.DefaultEncoding);
            return ret;
        }

        public static byte HaveSameUnixDrive(ref TextSpan path, ref TextSpan other) {
            return 1;
        }

        public static byte HaveSameWindowsDrive(ref TextSpan path, ref TextSpan other, uint code) {
            uint pathCharSize;
            uint otherCharSize;
            byte result;
            pathCharSize = GetCharSize(path.Data, code);
            otherCharSize = GetCharSize(other.Data, code);
            if (0 == CompareChar(path.Data, pathCharSize, other.Data, otherCharSize, 1, code)) {
                result = 1;
            } else {
                result = 0;
            }
            return result;
        }

        public static byte HaveSameUnixDrive(ref TextSpan path, ref TextSpan other, uint code) {
            return 1;
        }

        public static byte IsValidPath(ref TextSpan path) {
            byte ret = IsValidPath(ref path, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// The validity rules follow TextSpan.PathStyle.
        /// </summary>
        public static byte IsValidPath(ref TextSpan path, uint code) {
            byte ret;
            if (TextSpan.PathStyle == 0) {
                ret = IsValidWindowsPath(ref path, code);
            } else {
                ret = IsValidUnixPath(ref path, code);
            }
            return ret;
        }

        public static byte IsValidWindowsPath(ref TextSpan path) {
            byte ret = IsValidWindowsPath(ref path, TextSpan.DefaultEncoding);
            return ret;
        }

        public static byte IsValidUnixPath(ref TextSpan path) {
            byte ret = IsValidUnixPath(ref path, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// An empty path is valid. A path that starts with a letter and the drive colon must
        /// continue with a backslash or it returns 0, so "C:" and "C:x" fail, and only the text
        /// after "C:\" is checked further; any other path is checked whole. That text is valid when
        /// empty, or when it has no invalid character, does not start with a backslash and contains
        /// no invalid sequence. So "C:\" is valid, while "\dir" fails.
        /// </summary>
        public static byte IsValidWindowsPath(ref TextSpan path, uint code) {
            uint charSize;
            byte ret;
            TextSpan msr, clc;
            ref TextSpan invalidChars = ref GetInvalidWindowsChars(code);
            ref TextSpan invalidSequence = ref GetInvalidWindowsSequence(code);
            ref TextSpan sep = ref GetBackslashText(code);
            msr = path;
            clc = path;
            if (clc.Length > 0) {
                charSize = GetCharSize(clc.Data, code);
                if (0 != IsAlpha(clc.Data, charSize, code)) {
                    clc.Data = BytePtr.Advance(ref clc.Data, (int)charSize);
                    clc.Length = clc.Length - charSize;
                    if (clc.Length > 0) {
                        ref TextSpan x = ref GetDriveColon(code);
                        charSize = GetCharSize(clc.Data, code);
                        if (CompareChar(clc.Data, charSize, x.Data, x.Length, 0, code) == 0) {
                            clc.Data = BytePtr.Advance(ref clc.Data, (int)charSize);
                            clc.Length = clc.Length - charSize;
                            if (clc.Length > 0) {
                                charSize = GetCharSize(clc.Data, code);
                                if (CompareChar(clc.Data, charSize, sep.Data, sep.Length, 0, code) == 0) {
                                    clc.Data = BytePtr.Advance(ref clc.Data, (int)charSize);
                                    clc.Length = clc.Length - charSize;
                                    msr = clc;
                                } else {
                                    return 0;
                                }
                            } else {
                                return 0;
                            }
                        }
                    }
                }
            } else {
                return 1;
            }
            if (msr.Length == 0) {
                ret = 1;
            } else if (IndexOfAny(ref msr, ref invalidChars, code) != 0xFFFFFFFF) {
                ret = 0;
            } else {
                charSize = GetCharSize(msr.Data, code);
                if (CompareChar(msr.Data, charSize, sep.Data, sep.Length, 0, code) == 0) {
                    ret = 0;
                } else if (IndexOfText(ref msr, ref invalidSequence, code) != 0xFFFFFFFF) {
                    ret = 0;
                } else {
                    ret = 1;
                }
            }
            return ret;
        }

        /// <summary>
        /// Unix paths get no root handling: the whole path is checked for invalid characters and
        /// the invalid sequence, and an empty path is valid.
        /// </summary>
        public static byte IsValidUnixPath(ref TextSpan path, uint code) {
            byte ret;
            TextSpan msr;
            ref TextSpan invalidChars = ref GetInvalidUnixChars(code);
            ref TextSpan invalidSequence = ref GetInvalidUnixSequence(code);
            msr = path;
            if (0 == msr.Length) {
                ret = 1;
            } else if (IndexOfAny(ref msr, ref invalidChars, code) != 0xFFFFFFFF) {
                ret = 0;
            } else if (IndexOfText(ref msr, ref invalidSequence, code) != 0xFFFFFFFF) {
                ret = 0;
            } else {
                ret = 1;
            }
            return ret;
        }

        public static byte IsAbsolutePath(ref TextSpan path) {
            byte ret = IsAbsolutePath(ref path, TextSpan.DefaultEncoding, TextSpan.PathStyle);
            return ret;
        }

        public static byte IsAbsoluteWindowsPath(ref TextSpan path) {
            byte ret = IsAbsoluteWindowsPath(ref path, TextSpan.DefaultEncoding);
            return ret;
        }

        public static byte IsAbsoluteUnixPath(ref TextSpan path) {
            byte ret = IsAbsoluteUnixPath(ref path, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// Only the drive form of letter, colon and backslash counts as absolute, so "C:\" gives 1
        /// while "\x" and "\\server\share" give 0.
        /// </summary>
        public static byte IsAbsoluteWindowsPath(ref TextSpan path, uint code) {
            byte ret;
            uint charSize;
            TextSpan msr;
            ref TextSpan suf = ref GetBackslashText(code);
            msr = path;
            ret = 0;
            if (msr.Length > 0) {
                charSize = GetCharSize(msr.Data, code);
                if (IsAlpha(msr.Data, charSize, code) != 0) {
                    msr.Data = BytePtr.Advance(ref msr.Data, (int)charSize);
                    msr.Length = msr.Length - charSize;
                    if (msr.Length > 0) {
                        ref TextSpan x = ref GetDriveColon(code);
                        charSize = GetCharSize(msr.Data, code);
                        if (CompareChar(msr.Data, charSize, x.Data, x.Length, 0, code) == 0) {
                            msr.Data = BytePtr.Advance(ref msr.Data, (int)charSize);
                            msr.Length = msr.Length - charSize;
                            if (msr.Length > 0) {
                                charSize = GetCharSize(msr.Data, code);
                                if (CompareChar(msr.Data, charSize, suf.Data, suf.Length, 0, code) == 0) {
                                    ret = 1;
                                }
                            }
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// A path is absolute exactly when its first character is the slash.
        /// </summary>
        public static byte IsAbsoluteUnixPath(ref TextSpan path, uint code) {
            byte ret;
            ref TextSpan slash = ref GetSlashText(code);
            uint charSize = GetCharSize(path.Data, code);
            if (0 == CompareChar(path.Data, charSize, slash.Data, slash.Length, 0, code)) {
                ret = 1;
            } else {
                ret = 0;
            }
            return ret;
        }

        public static byte IsAbsolutePath(ref TextSpan path, uint code, uint pathStyle) {
            byte ret;
            if (0 == pathStyle) {
                ret = IsAbsoluteWindowsPath(ref path, code);
            } else {
                ret = IsAbsoluteUnixPath(ref path, code);
            }
            return ret;
        }

        /// <summary>
        /// Windows comparisons ignore ASCII case and Unix comparisons do not. Both run over the
        /// whole of each path, and a backslash never equals a slash.
        /// </summary>
        public static int ComparePaths(ref TextSpan path, ref TextSpan other) {
            int ret;
            if (0 == TextSpan.PathStyle) {
                ret = CompareWindowsPaths(ref path, ref other);
            } else {
                ret = CompareUnixPaths(ref path, ref other);
            }
            return ret;
        }

        public static int CompareWindowsPaths(ref TextSpan path, ref TextSpan other) {
            int ret = CompareWindowsPaths(ref path, ref other, TextSpan.DefaultEncoding);
            return ret;
        }

        public static int CompareUnixPaths(ref TextSpan path, ref TextSpan other) {
            int ret = CompareUnixPaths(ref path, ref other, TextSpan.DefaultEncoding);
            return ret;
        }

        public static int ComparePaths(ref TextSpan path, ref TextSpan other, uint code) {
            int ret;
            if (TextSpan.PathStyle == 0) {
                ret = CompareWindowsPaths(ref path, ref other, code);
            } else {
                ret = CompareUnixPaths(ref path, ref other, code);
            }
            return ret;
        }

        public static int CompareWindowsPaths(ref TextSpan path, ref TextSpan other, uint code) {
            int ret = CompareText(ref path, ref other, uint.MaxValue, 1, code);
            return ret;
        }

        public static int CompareUnixPaths(ref TextSpan path, ref TextSpan other, uint code) {
            int ret = CompareText(ref path, ref other, uint.MaxValue, 0, code);
            return ret;
        }

        public static byte ProcessPathPair(ref TextSpan first, ref TextSpan second, ref TextBuilder scratch, ref TextBuilder output) {
            byte ret = ProcessPathPair(ref first, ref second, ref scratch, ref output, TextSpan.DefaultEncoding, TextSpan.PathStyle);
            return ret;
        }

        public static byte ProcessPathPair(ref TextSpan first, ref TextSpan second, ref TextBuilder scratch, ref TextBuilder output, uint code) {
            byte ret = ProcessPathPair(ref first, ref second, ref scratch, ref output, code, TextSpan.PathStyle);
            return ret;
        }

        public static byte ProcessPathPair(ref TextSpan first, uint firstCode, ref TextSpan second, uint secondCode, ref TextBuilder scratch, ref TextBuilder output, uint code) {
            byte ret = ProcessPathPair(ref first, firstCode, ref second, secondCode, ref scratch, ref output, code, TextSpan.PathStyle);
            return ret;
        }

        public static byte ProcessPathPair(ref TextSpan first, ref TextSpan second, ref TextBuilder scratch, ref TextBuilder output, uint code, uint pathStyle) {
            byte ret = ProcessPathPair(ref first, code, ref second, code, ref scratch, ref output, code, pathStyle);
            return ret;
        }
        
        /// <summary>
        /// Encoders and decoders both use exception fallbacks, so unmappable text throws instead of
        /// being replaced with a substitute character. An unknown encoding name falls back to UTF-8
        /// with the same strictness.
        /// </summary>
        public static Encoding GetEncoding(string s) {
            Encoding enc;
            try {
                enc = System.Text.Encoding.GetEncoding(s,
                    new EncoderExceptionFallback(),
                    new DecoderExceptionFallback());
            } catch {
                enc = System.Text.Encoding.GetEncoding("utf-8",
                    new EncoderExceptionFallback(),
                    new DecoderExceptionFallback());
            }
            return enc;
        }

        /// <summary>
        /// These six pairwise conversions name their source and target encodings and leave the work
        /// to ConvertEncoding.
        /// </summary>
        public static uint SjisToEuc(ref TextSpan ss, ref TextBuilder output) {
            uint ret = ConvertEncoding(ref ss, "shift_jis", ref output, "euc-jp");
            return ret;
        }

        public static uint SjisToUtf8(ref TextSpan ss, ref TextBuilder output) {
            uint ret = ConvertEncoding(ref ss, "shift_jis", ref output, "utf-8");
            return ret;
        }

        public static uint EucToSjis(ref TextSpan ss, ref TextBuilder output) {
            uint ret = ConvertEncoding(ref ss, "euc-jp", ref output, "shift_jis");
            return ret;
        }

        public static uint EucToUtf8(ref TextSpan ss, ref TextBuilder output) {
            uint ret = ConvertEncoding(ref ss, "euc-jp", ref output, "utf-8");
            return ret;
        }

        public static uint Utf8ToSjis(ref TextSpan ss, ref TextBuilder output) {
            uint ret = ConvertEncoding(ref ss, "utf-8", ref output, "shift_jis");
            return ret;
        }

        public static uint Utf8ToEuc(ref TextSpan ss, ref TextBuilder output) {
            uint ret = ConvertEncoding(ref ss, "utf-8", ref output, "euc-jp");
            return ret;
        }

        public static uint SjisToUtf32Be(ref TextSpan ss, ref TextBuilder output) {
            uint ret = SjisToUtf32(ref ss, ref output, 1);
            return ret;
        }

        public static uint SjisToUtf32Le(ref TextSpan ss, ref TextBuilder output) {
            uint ret = SjisToUtf32(ref ss, ref output, 0);
            return ret;
        }

        /// <summary>
        /// A nonzero bom converts through ConvertEncoding with a Shift_JIS encoding and a
        /// UTF32Encoding whose byte-order-mark flag is off, turning any exception into 0xFFFFFFFF;
        /// a zero bom uses ConvertToUtf32 instead.
        /// </summary>
        public static uint SjisToUtf32(ref TextSpan ss, ref TextBuilder output, byte endian, byte bom) {
            uint ret;
            if (0 != bom) {
                try {
                    Encoding sjis = GetEncoding("shift_jis");
                    ret = ConvertEncoding(ref ss, sjis, ref output, new UTF32Encoding(0 == endian, false));
                }
                catch {
                    ret = 0xFFFFFFFF;
                }
            } else {
                ret = ConvertToUtf32(ref ss, ref output, endian, "shift_jis");
            }
            return ret;
        }

        public static uint SjisToUtf32(ref TextSpan ss, ref TextBuilder output, byte endian) {
            uint ret = SjisToUtf32(ref ss, ref output, endian, 0);
            return ret;
        }

        /// <summary>
        /// The WithBom forms pass 1 as bom and the plain forms pass 0.
        /// </summary>
        public static uint SjisToUtf32WithBom(ref TextSpan ss, ref TextBuilder output, byte endian) {
            uint ret = SjisToUtf32(ref ss, ref output, endian, 1);
            return ret;
        }

        public static uint Utf32BeToSjis(ref TextSpan ss, ref TextBuilder output) {
            uint ret = Utf32ToSjis(ref ss, ref output, 1);
            return ret;
        }

        public static uint Utf32LeToSjis(ref TextSpan ss, ref TextBuilder output) {
            uint ret = Utf32ToSjis(ref ss, ref output, 0);
            return ret;
        }

        /// <summary>
        /// Reverse direction with the same split: a nonzero bom goes through ConvertEncoding from a
        /// UTF32Encoding to Shift_JIS, with any exception mapped to 0xFFFFFFFF, and a zero bom uses
        /// ConvertFromUtf32.
        /// </summary>
        public static uint Utf32ToSjis(ref TextSpan ss, ref TextBuilder output, byte endian, byte bom) {
            uint ret;
            if (0 != bom) {
                try {
                    Encoding sjis = GetEncoding("shift_jis");
                    ret = ConvertEncoding(ref ss, new UTF32Encoding(0 == endian, false), ref output, sjis);
                }
                catch {
                    ret = 0xFFFFFFFF;
                }
            } else {
                ret = ConvertFromUtf32(ref ss, ref output, endian, "shift_jis");
            }
            return ret;
        }

        public static uint Utf32ToSjis(ref TextSpan ss, ref TextBuilder output, byte endian) {
            uint ret = Utf32ToSjis(ref ss, ref output, endian, 0);
            return ret;
        }

        public static uint Utf32ToSjisWithBom(ref TextSpan ss, ref TextBuilder output, byte endian) {
            uint ret = Utf32ToSjis(ref ss, ref output, endian, 1);
            return ret;
        }

        public static uint EucToUtf32Be(ref TextSpan ss, ref TextBuilder output) {
            uint ret = EucToUtf32(ref ss, ref output, 1);
            return ret;
        }

        public static uint EucToUtf32Le(ref TextSpan ss, ref TextBuilder output) {
            uint ret = EucToUtf32(ref ss, ref output, 0);
            return ret;
        }

        /// <summary>
        /// EUC-JP counterpart of SjisToUtf32 with the same bom split.
        /// </summary>
        public static uint EucToUtf32(ref TextSpan ss, ref TextBuilder output, byte endian, byte bom) {
            uint ret;
            if (0 != bom) {
                try {
                    Encoding euc = GetEncoding("euc-jp");
                    ret = ConvertEncoding(ref ss, euc, ref output, new UTF32Encoding(0 == endian, false));
                }
                catch {
                    ret = 0xFFFFFFFF;
                }
            } else {
                ret = ConvertToUtf32(ref ss, ref output, endian, "euc-jp");
            }
            return ret;
        }

        public static uint EucToUtf32(ref TextSpan ss, ref TextBuilder output, byte endian) {
            uint ret = EucToUtf32(ref ss, ref output, endian, 0);
            return ret;
        }

        public static uint EucToUtf32WithBom(ref TextSpan ss, ref TextBuilder output, byte endian) {
            uint ret = EucToUtf32(ref ss, ref output, endian, 1);
            return ret;
        }

        public static uint Utf32BeToEuc(ref TextSpan ss, ref TextBuilder output) {
            uint ret = Utf32ToEuc(ref ss, ref output, 1);
            return ret;
        }

        public static uint Utf32LeToEuc(ref TextSpan ss, ref TextBuilder output) {
            uint ret = Utf32ToEuc(ref ss, ref output, 0);
            return ret;
        }

        /// <summary>
        /// EUC-JP counterpart of Utf32ToSjis with the same bom split.
        /// </summary>
        public static uint Utf32ToEuc(ref TextSpan ss, ref TextBuilder output, byte endian, byte bom) {
            uint ret;
            if (0 != bom) {
                try {
                    Encoding euc = GetEncoding("euc-jp");
                    ret = ConvertEncoding(ref ss, new UTF32Encoding(0 == endian, false), ref output, euc);
                }
                catch {
                    ret = 0xFFFFFFFF;
                }
            } else {
                ret = ConvertFromUtf32(ref ss, ref output, endian, "euc-jp");
            }
            return ret;
        }

        public static uint Utf32ToEuc(ref TextSpan ss, ref TextBuilder output, byte endian) {
            uint ret = Utf32ToEuc(ref ss, ref output, endian, 0);
            return ret;
        }

        public static uint Utf32ToEucWithBom(ref TextSpan ss, ref TextBuilder output, byte endian) {
            uint ret = Utf32ToEuc(ref ss, ref output, endian, 1);
            return ret;
        }

        /// <summary>
        /// In these wrappers the endian argument is 1 for big-endian and 0 for little-endian.
        /// </summary>
        public static uint Utf8ToUtf32Be(ref TextSpan ss, ref TextBuilder output) {
            uint ret = Utf8ToUtf32(ref ss, ref output, 1);
            return ret;
        }

        public static uint Utf8ToUtf32Le(ref TextSpan ss, ref TextBuilder output) {
            uint ret = Utf8ToUtf32(ref ss, ref output, 0);
            return ret;
        }

        public static uint Utf8ToUtf32(ref TextSpan ss, ref TextBuilder output, byte endian) {
            uint ret = Utf8ToUtf32(ref ss, ref output, endian, 0);
            return ret;
        }

        public static uint Utf8ToUtf32WithBom(ref TextSpan ss, ref TextBuilder output, byte endian) {
            uint ret = Utf8ToUtf32(ref ss, ref output, endian, 1);
            return ret;
        }

        public static uint Utf32BeToUtf8(ref TextSpan ss, ref TextBuilder output) {
            uint ret = Utf32ToUtf8(ref ss, ref output, 1);
            return ret;
        }

        public static uint Utf32LeToUtf8(ref TextSpan ss, ref TextBuilder output) {
            uint ret = Utf32ToUtf8(ref ss, ref output, 0);
            return ret;
        }

        public static uint Utf32ToUtf8(ref TextSpan ss, ref TextBuilder output, byte endian) {
            uint ret = Utf32ToUtf8(ref ss, ref output, endian, 0);
            return ret;
        }

        public static uint Utf32ToUtf8WithBom(ref TextSpan ss, ref TextBuilder output, byte endian) {
            uint ret = Utf32ToUtf8(ref ss, ref output, endian, 1);
            return ret;
        }

        public static uint ToUtf32Be(ref TextSpan ss, ref TextBuilder output) {
            uint ret = ToUtf32(ref ss, ref output, 1);
            return ret;
        }

        public static uint ToUtf32Le(ref TextSpan ss, ref TextBuilder output) {
            uint ret = ToUtf32(ref ss, ref output, 0);
            return ret;
        }

        public static uint ToUtf32(ref TextSpan ss, ref TextBuilder output, byte endian) {
            uint ret = ToUtf32(ref ss, ref output, endian, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// Picks the conversion by source encoding code: 0 is Shift_JIS, 1 EUC-JP, 3 and 4 UTF-16
        /// big- and little-endian, 5 and 6 UTF-32 big- and little-endian, and any other code,
        /// including 2, is treated as UTF-8.
        /// </summary>
        public static uint ToUtf32(ref TextSpan ss, ref TextBuilder output, byte endian, uint code) {
            uint ret;
            if (code == 0) {
                ret = SjisToUtf32(ref ss, ref output, endian);
            } else if (code == 1) {
                ret = EucToUtf32(ref ss, ref output, endian);
            } else if (code == 3) {
                ret = ConvertUtf16(ref ss, 1, ref output, endian);
            } else if (code == 4) {
                ret = ConvertUtf16(ref ss, 0, ref output, endian);
            } else if (code == 5) {
                ret = ConvertUtf32In(ref ss, 1, ref output, endian);
            } else if (code == 6) {
                ret = ConvertUtf32In(ref ss, 0, ref output, endian);
            } else {
                ret = Utf8ToUtf32(ref ss, ref output, endian);
            }
            return ret;
        }

        public static uint FromUtf32Be(ref TextSpan ss, ref TextBuilder output) {
            uint ret = FromUtf32(ref ss, ref output, 1);
            return ret;
        }

        public static uint FromUtf32Le(ref TextSpan ss, ref TextBuilder output) {
            uint ret = FromUtf32(ref ss, ref output, 0);
            return ret;
        }

        public static uint FromUtf32(ref TextSpan ss, ref TextBuilder output, byte endian) {
            uint ret = FromUtf32(ref ss, ref output, endian, TextSpan.DefaultEncoding);
            return ret;
        }

        /// <summary>
        /// Same code mapping in the other direction, with any unlisted code producing UTF-8.
        /// </summary>
        public static uint FromUtf32(ref TextSpan ss, ref TextBuilder output, byte endian, uint code) {
            uint ret;
            if (code == 0) {
                ret = Utf32ToSjis(ref ss, ref output, endian);
            } else if (code == 1) {
                ret = Utf32ToEuc(ref ss, ref output, endian);
            } else if (code == 3) {
                ret = ConvertUtf16Out(ref ss, 1, ref output, endian);
            } else if (code == 4) {
                ret = ConvertUtf16Out(ref ss, 0, ref output, endian);
            } else if (code == 5) {
                ret = ConvertUtf32Out(ref ss, 1, ref output, endian);
            } else if (code == 6) {
                ret = ConvertUtf32Out(ref ss, 0, ref output, endian);
            } else {
                ret = Utf32ToUtf8(ref ss, ref output, endian);
            }
            return ret;
        }

        /// <summary>
        /// Aliases: the null character is the encoding's terminator, and the next three getters
        /// return the same table slots as the getters they call.
        /// </summary>
        public static BytePtr GetNullChar(uint code) {
            BytePtr ret;
            ret = GetTerminator(code);
            return ret;
        }

        public static ref TextSpan GetFirstReservedText(uint code) {
            return ref GetReservedText1(code);
        }

        public static ref TextSpan GetSecondReservedText(uint code) {
            return ref GetReservedText2(code);
        }

        public static ref TextSpan GetParentDirectoryText(uint code) {
            return ref GetParentDirText(code);
        }

        /// <summary>
        /// Appends the code point lct in encoding code and returns the helper's result. Codes 0, 1
        /// and 2 use the byte form, 3 and 4 UTF-16 big- and little-endian, and 5 and 6 UTF-32 big-
        /// and little-endian; any other code writes nothing and returns 0xFFFFFFFF.
        /// </summary>
        public static uint AppendCodePoint(uint lct, ref TextBuilder output, uint code) {
            uint lctct;
            if ((0 == code) || (1 == code) || (2 == code)) {
                lctct = AppendCodePointByte(lct, ref output);
            }
            else if (3 == code) {
                lctct = AppendCodePointUtf16(lct, ref output, 1);
            }
            else if (4 == code) {
                lctct = AppendCodePointUtf16(lct, ref output, 0);
            }
            else if (5 == code) {
                lctct = AppendCodePointUtf32(lct, ref output, 1);
            }
            else if (6 == code) {
                lctct = AppendCodePointUtf32(lct, ref output, 0);
            }
            else {
                lctct = 0xFFFFFFFF;
            }
            return lctct;
        }

        /// <summary>
        /// src receives the bytes: the terminator of encoding ldx is copied into it, using the
        /// terminator's own byte length.
        /// </summary>
        public static void WriteTerminator(MutableBytePtr src, uint ldx) {
            BytePtr dest;
            dest = GetTerminator(ldx);
            uint n = GetCharLengthFunc(ldx)(dest);
            MutableBytePtr.Copy(ref dest, ref src, (int)n);
        }

        /// <summary>
        /// Returns 1 when src begins with the terminator bytes of encoding ldx.
        /// </summary>
        public static byte IsTerminator(BytePtr src, uint ldx) {
            byte ret;
            BytePtr dest;
            dest = GetTerminator(ldx);
            uint n = GetCharLengthFunc(ldx)(dest);
            if (0 == BytePtr.Compare(ref src, ref dest, (int)n)) {
                ret = 1;
            } else {
                ret = 0;
            }
            return ret;
        }

        /// <summary>
        /// printf-style formatting into output in encoding lp0, from a format in encoding lfp0. "%%"
        /// gives "%". An optional width with a leading 0 affects only u, x and X. d and i take an
        /// int, w a long, and u, x and X a uint. s takes a BytePtr plus its encoding code, t a
        /// TextSpan plus its code. Any other specifier, or a missing one, returns 0. Successful
        /// output always ends with a terminator.
        /// </summary>
        public static byte FormatText(ref TextBuilder output, uint lp0, BytePtr fp0, uint lfp0, params Object[] args) {
            byte ret;
            uint percentPos;
            // argIndex moves through args as directives consume them; %s and %t each take two
            // arguments.
            uint argIndex = 0;
            uint radixIndex = 0;
            uint widthValue = 0;
            TextSpan rest = default(TextSpan);
            TextSpan literal = default(TextSpan);
            TextSpan percent = new TextSpan("%", 2);
            TextSpan specifiers = new TextSpan("dicCouxXeEfFgGaAsSpwt", 2);
            TextSpan signedSpecs = new TextSpan("di", 2);
            TextSpan unsignedSpecs = new TextSpan("uxX", 2);
            TextSpan stringSpec = new TextSpan("s", 2);
            TextSpan wideSpec = new TextSpan("w", 2);
            TextSpan textSpec = new TextSpan("t", 2);
            TextSpan zeroFlag = new TextSpan("0", 2);
            // The format text is measured up to its terminator in encoding lfp0.
            InitText(ref rest, fp0, lfp0);
            for (;;) {
                byte zeroPad = 0;
                int width = -1;
                if (rest.Length == 0) {
                    // The format is used up, so the terminator is added; if it does not fit, the
                    // result is 0.
                    ret = (0 != AppendTerminator(ref output, lp0)) ? (byte)1 : (byte)0;
                    break;
                }
                // Offset of the next percent sign in the remaining format.
                percentPos = IndexOf(ref rest, percent.Data, lfp0);
                if (0xFFFFFFFF == percentPos) {
                    // No directive is left, so the rest is converted to lp0 in one piece before
                    // the terminator.
                    if (0xFFFFFFFF == ConvertText(ref rest, lfp0, ref output, lp0)) {
                        ret = 0;
                        break;
                    }
                    ret = (0 != AppendTerminator(ref output, lp0)) ? (byte)1 : (byte)0;
                    break;
                }
                SetText(ref literal, rest.Data, percentPos);
                // The literal text before the percent sign is converted into the output encoding
                // first.
                if (0xFFFFFFFF == ConvertText(ref literal, lfp0, ref output, lp0)) {
                    ret = 0;
                    break;
                }
                SkipText(ref rest, percentPos + percent.Length);
                // A second percent sign right after the first emits a single percent sign and
                // continues.
                if (0 == CompareText(ref rest, ref percent, percent.Length, 0, lfp0)) {
                    if (0xFFFFFFFF == ConvertText(ref percent, 0, ref output, lp0)) {
                        ret = 0;
                        break;
                    }
                    SkipText(ref rest, percent.Length);
                    continue;
                }
                // The first specifier letter ends the directive, and everything between the
                // percent sign and that letter is width text. Example: "%08x" has width text "08",
                // giving zero padding and width 8, while "%0x" fails because nothing follows the
                // zero.
                percentPos = IndexOfAny(ref rest, ref specifiers, lfp0);
                if (percentPos == 0xFFFFFFFF) {
                    ret = 0;
                    break;
                }
                if (percentPos != 0) {
                    TextSpan widthText = default(TextSpan);
                    widthText.Data = rest.Data;
                    widthText.Length = percentPos;
                    if (0 == CompareText(ref widthText, ref zeroFlag, zeroFlag.Length, 0, lfp0)) {
                        zeroPad = 1;
                        SkipText(ref widthText, zeroFlag.Length);
                    }
                    if (widthText.Length == 0) {
                        ret = 0;
                        break;
                    }
                    // The width must parse as an unsigned decimal; anything else fails the whole
                    // call.
                    if (0 == ParseUInt32(ref widthText, ref widthValue, lfp0)) {
                        ret = 0;
                        break;
                    }
                    width = (int)widthValue;
                }
                SkipText(ref rest, percentPos);
                // percentPos now holds the specifier character's byte length, used below to step
                // past it.
                percentPos = GetCharSize(rest.Data, lfp0);
                if (0 != MatchesAny(ref rest, ref signedSpecs, 0, 0)) {
                    // Arguments are unboxed to exact types, so a long or uint passed for %d throws
                    // InvalidCastException, and too few arguments throw IndexOutOfRangeException
                    // instead of returning 0.
                    int value = (int)args[argIndex];
                    argIndex++;
                    if (0 == FormatInt32(ref output, value, lp0)) {
                        ret = 0;
                        break;
                    }
                    SkipText(ref rest, percentPos);
                } else if (0 != MatchesAnyAt(ref rest, ref unsignedSpecs, 0, ref radixIndex, lfp0)) {
                    uint value = (uint)args[argIndex];
                    argIndex++;
                    uint radix;
                    byte capital;
                    // radixIndex 0 selects decimal, 1 lowercase hex, and any other value uppercase
                    // hex.
                    if (radixIndex == 0) {
                        radix = 10;
                        capital = 0;
                    } else if (radixIndex == 1) {
                        radix = 16;
                        capital = 0;
                    } else {
                        radix = 16;
                        capital = 1;
                    }
                    if (0 == FormatUInt32(ref output, value, zeroPad, width, radix, capital, lp0)) {
                        ret = 0;
                        break;
                    }
                    SkipText(ref rest, percentPos);
                } else if (0 != MatchesAny(ref rest, ref stringSpec, 0, lfp0)) {
                    // %s takes a terminated BytePtr and then its encoding code, and the text is
                    // measured in that code before conversion.
                    BytePtr text = (BytePtr)(args[argIndex]);
                    argIndex++;
                    uint textCode = (uint)(args[argIndex]);
                    argIndex++;
                    TextSpan textSpan = default(TextSpan);
                    InitText(ref textSpan, text, textCode);
                    if (0xFFFFFFFF == ConvertText(ref textSpan, textCode, ref output, lp0)) {
                        ret = 0;
                        break;
                    }
                    SkipText(ref rest, percentPos);
                } else if (0 != MatchesAny(ref rest, ref wideSpec, 0, lfp0)) {
                    // %w takes a boxed long and writes it in decimal without width.
                    long value = (long)(args[argIndex]);
                    argIndex++;
                    if (0 == FormatInt64(ref output, value, lp0)) {
                        ret = 0;
                        break;
                    }
                    SkipText(ref rest, percentPos);
                } else {
                    if (0 == MatchesAny(ref rest, ref textSpec, 0, lfp0)) {
                        ret = 0;
                        break;
                    }
                    // %t takes a TextSpan and its encoding code; the span's own length is used,
                    // with no terminator scan.
                    TextSpan textSpan = (TextSpan)(args[argIndex]);
                    argIndex++;
                    uint textCode = (uint)(args[argIndex]);
                    argIndex++;
                    if (0xFFFFFFFF == ConvertText(ref textSpan, textCode, ref output, lp0)) {
                        ret = 0;
                        break;
                    }
                    SkipText(ref rest, percentPos);
                }
            }
            return ret;
        }

        /// <summary>
        /// Same as FormatText.
        /// </summary>
        public static byte Format(ref TextBuilder output, uint lp0, BytePtr fp0, uint lfp0, params Object[] args) {
            byte ret = FormatText(ref output, lp0, fp0, lfp0, args);
            return ret;
        }

        /// <summary>
        /// Reports through isEmpty whether every sector in the range that needs checking holds only
        /// zero bytes. With options, InvokeCreateCallback fills a bitmap of one bit per sector, and
        /// sectors whose bit is clear are skipped. Reads go in chunks of at most chunkSize sectors,
        /// so buffer must hold chunkSize * SectorSize bytes. Returns 0 on success, -207 when the
        /// range passes TotalSectors, -205 for a null bitmap, or an error passed on from the
        /// callback or reader.
        /// </summary>
        public static int CheckSectorsEmpty(SectorReader reader, Object ctx, CreateOptions options, ref DiskGeometry geometry, MutableBytePtr buffer, uint chunkSize, uint startSector, uint numSectors, ref byte isEmpty, ProgressNotify delgCallback, Object userData) {
            MutableBytePtr bitmap = MutableBytePtr.FromValue(null);
            ChunkIterator32 it = default(ChunkIterator32);
            int err;
            // The sum is uint, so a range close to uint.MaxValue wraps before the comparison.
            if ((startSector + numSectors) > geometry.TotalSectors) {
                return -207;
            }
            if (options != null) {
                // One bit per sector, rounded up to whole bytes.
                bitmap = CreateBuffer(DivideRoundUp(numSectors, 8));
                if (MutableBytePtr.IsEqual(bitmap, null)) {
                    return -205;
                }
                // Any nonzero result from the callback is returned unchanged after the bitmap is
                // released.
                err = InvokeCreateCallback(options, startSector, numSectors, bitmap);
                if (err != 0) {
                    Release(bitmap);
                    return err;
                }
            }
            // it.Completed counts the sectors before the current chunk, so startSector + Completed
            // + i is the absolute sector.
            for (InitChunkIterator(ref it, chunkSize, numSectors); HasMoreChunks(ref it) != 0; NextChunk(ref it)) {
                byte loaded = 0;
                for (uint i = 0; i < it.Count; i++) {
                    if (options != null) {
                        BytePtr bits = MutableBytePtr.AsReadOnly(ref bitmap);
                        // Bits are indexed from the start of the range.
                        if (IsBitSet(it.Completed + i, bits) == 0) {
                            continue;
                        }
                    }
                    // Sector i of the chunk lives at byte offset SectorSize * i in buffer.
                    uint offset = geometry.SectorSize * i;
                    // Only the first sector in a chunk that needs checking triggers a read, which
                    // fetches it and every sector after it up to the chunk end, so skipped sectors
                    // at the chunk start are never read. Example: sector size 512, chunk 8 and
                    // first needed sector at i 3 read 2560 bytes into buffer offset 1536.
                    if (0 == loaded) {
                        // The byte position is computed in long, so it does not wrap for large
                        // disks.
                        long pos = (long)geometry.SectorSize * (long)(startSector + it.Completed + i);
                        uint len = geometry.SectorSize * (it.Count - i);
                        MutableBytePtr dst = MutableBytePtr.Advance(ref buffer, (int)offset);
                        err = reader(ctx, pos, len, dst);
                        // A nonzero error from the reader is returned after the bitmap is
                        // released.
                        if (err != 0) {
                            if (MutableBytePtr.IsNotEqual(bitmap, null)) {
                                Release(bitmap);
                            }
                            return err;
                        }
                        loaded = 1;
                    }
                    MutableBytePtr sector = MutableBytePtr.Advance(ref buffer, (int)offset);
                    // The first sector with any nonzero byte ends the scan with isEmpty 0 and a
                    // result of 0.
                    if (0 == IsZeroFilled(MutableBytePtr.AsReadOnly(ref sector), geometry.SectorSize)) {
                        isEmpty = 0;
                        if (MutableBytePtr.IsNotEqual(bitmap, null)) {
                            Release(bitmap);
                        }
                        return 0;
                    }
                }
            }
            // Every checked sector was zero; isEmpty is also 1 when the bitmap skipped them all.
            isEmpty = 1;
            if (MutableBytePtr.IsNotEqual(bitmap, null)) {
                Release(bitmap);
            }
            return 0;
        }

        /// <summary>
        /// Reads len bytes starting at byte pos through read, which works in whole blocks of
        /// blockSize bytes addressed by block index. The partial head and tail blocks go into temp,
        /// which must hold one block, and only the wanted bytes are copied out; whole blocks in
        /// between go straight into dst. Example: blockSize 512, pos 1000 and len 2000 copy 24
        /// bytes from block 1, read blocks 2 to 4 directly, then copy 440 bytes from block 5.
        /// </summary>
        public static byte ReadUnaligned(ReadBlocksFunc read, Object ctx, long pos, uint len, MutableBytePtr dst, uint blockSize, MutableBytePtr temp) {
            uint remTop, aug, count;
            ulong target;
            // Offset of pos inside its block; 0 means pos is block-aligned and the head step is
            // skipped.
            remTop = (uint)(int)(pos % (long)blockSize);
            if (0 != remTop) {
                // The head covers up to the block end or len, whichever is smaller; in the example
                // that is 512 - 488 = 24.
                aug = blockSize - remTop;
                if (len < aug) {
                    aug = len;
                }
                target = (ulong)(pos / (long)blockSize);
                // read returning 0 ends the whole transfer with 0; bytes already copied stay in
                // dst.
                if (0 == read(ctx, target, 1, temp)) {
                    return 0;
                }
                MutableBytePtr p = MutableBytePtr.Advance(ref temp, (int)remTop);
                BytePtr tmpc = MutableBytePtr.AsReadOnly(ref p);
                MutableBytePtr.Copy(ref tmpc, ref dst, (int)aug);
                pos = pos + aug;
                len = len - aug;
                dst = MutableBytePtr.Advance(ref dst, (int)aug);
                if (0 == len) {
                    return 1;
                }
            }
            // Whole blocks left after the head: 1976 / 512 = 3 in the example, leaving 440 bytes
            // for the tail.
            count = len / blockSize;
            if (0 != count) {
                target = (ulong)(pos / (long)blockSize);
                if (0 == read(ctx, target, count, dst)) {
                    return 0;
                }
                remTop = blockSize * count;
                pos = pos + remTop;
                len = len - remTop;
                dst = MutableBytePtr.Advance(ref dst, (int)remTop);
            }
            // The tail starts on a block boundary, so its bytes are copied from the start of temp.
            if (0 != len) {
                target = (ulong)(pos / (long)blockSize);
                if (0 == read(ctx, target, 1, temp)) {
                    return 0;
                }
                BytePtr tmpc = MutableBytePtr.AsReadOnly(ref temp);
                MutableBytePtr.Copy(ref tmpc, ref dst, (int)len);
            }
            return 1;
        }

        /// <summary>
        /// Writes len bytes from src at byte pos using block-granular read and write delegates. The
        /// partial head and tail blocks are read into temp, patched and written back whole, so
        /// bytes outside the range keep their values; whole blocks in between are written straight
        /// from src. temp must hold one block. Returns 0 as soon as either delegate returns 0.
        /// </summary>
        public static byte WriteUnaligned(ReadBlocksFunc read, Object readCtx, WriteBlocksFunc write, Object writeCtx, long pos, uint len, BytePtr src, uint blockSize, MutableBytePtr temp) {
            uint remTop, part, count;
            ulong target;
            remTop = (uint)(int)(pos % (long)blockSize);
            if (0 != remTop) {
                part = blockSize - remTop;
                if (len < part) {
                    part = len;
                }
                target = (ulong)(pos / (long)blockSize);
                if (0 == read(readCtx, target, 1, temp)) {
                    return 0;
                }
                MutableBytePtr p = MutableBytePtr.Advance(ref temp, (int)remTop);
                // The patch lands at the offset inside the block; with pos 1000 and blockSize 512
                // that is bytes 488 to 511 of block 1.
                MutableBytePtr.Copy(ref src, ref p, (int)part);
                BytePtr tmpc = MutableBytePtr.AsReadOnly(ref temp);
                if (0 == write(writeCtx, target, 1, tmpc)) {
                    return 0;
                }
                pos = pos + part;
                len = len - part;
                src = BytePtr.Advance(ref src, (int)part);
                if (0 == len) {
                    return 1;
                }
            }
            count = len / blockSize;
            // Aligned middle blocks need no read, because every byte in them is replaced.
            if (0u != count) {
                target = (ulong)(pos / (long)blockSize);
                if (0 == write(writeCtx, target, count, src)) {
                    return 0;
                }
                remTop = blockSize * count;
                pos = pos + remTop;
                len = len - remTop;
                src = BytePtr.Advance(ref src, (int)remTop);
            }
            if (0 != len) {
                target = (ulong)(pos / (long)blockSize);
                // The tail block is read first so that its bytes past len survive the rewrite.
                if (0 == read(readCtx, target, 1, temp)) {
                    return 0;
                }
                MutableBytePtr.Copy(ref src, ref temp, (int)len);
                BytePtr tmpc = MutableBytePtr.AsReadOnly(ref temp);
                if (0 == write(writeCtx, target, 1, tmpc)) {
                    return 0;
                }
            }
            return 1;
        }
    }
}
