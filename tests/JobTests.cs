/*
 * Calls the plug-in's static entry points as a host would, on disks built in a temporary folder as
 * a text descriptor beside a flat extent, with the Buffers.Module stub doing the disk work
 * underneath. Dialogs the plug-in opens are answered by queued DialogDriver steps, one for each
 * dialog that comes to the top. Several failures come back as -215, after which Host.LastErrorText
 * fetches the stub's message through ReadDisk, or through ReadLastDisk when no session is open.
 * The one test that changes the static connect settings in SyncLock puts them back in a finally
 * block. Open connections and disks are counted by reading the stub's private handle table by
 * reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Buffers;
using Xunit;

namespace PluginTests
{
  /// <summary>
  /// One test a job, calling Buffers.VMwareVmdkOfficial as the host does.
  /// </summary>
  public class JobTests
  {
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder, and disk
    /// names need only be unique within one test.
    /// </summary>
    private readonly string folder = Host.NewFolder();

    private string Disk(string name, int sectors, Action<byte[]> fill = null)
    {
      // The extent is sectors * 512 zero bytes, changed by fill before Host.MakeDisk writes it;
      // whatever the size, its descriptor always gives 1 cylinder, 4 heads and 8 sectors.
      byte[] bytes = new byte[sectors * 512];
      if (fill != null)
        fill(bytes);
      return Host.MakeDisk(folder, name, bytes);
    }

    [Fact]
    public void IdentifiesTheDriver()
    {
      Assert.Equal("VMware Virtual Disk Development Kit", VMwareVmdkOfficial.GetProductName());
      Assert.Equal("jaldatix.VMwareVmdkOfficial", ProductInfo.GetProductName());
      Assert.Equal(0u, VMwareVmdkOfficial.GetOpenFlags());
      Assert.Equal(1280u, VMwareVmdkOfficial.GetDefaultChunkSize());
    }

    [Fact]
    public void OpensADiskAndReportsItsGeometry()
    {
      object session = Host.Open(Disk("geo", 64), 1);
      uint[] geometry = new uint[4];
      VMwareVmdkOfficial.GetGeometry(session, geometry);
      // The first entry is 64, the sector count of the 64*512-byte extent, not the descriptor's 1
      // cylinder. Then come the 4 heads and 8 sectors from the ddb keys, and a 512-byte sector
      // size.
      Assert.Equal(new uint[] { 64, 4, 8, 512 }, geometry);
      Assert.Equal(0, VMwareVmdkOfficial.ValidateGeometry(geometry));
      // Only the last entry differs from the accepted array, so the -1 comes from the 4096-byte
      // sector size alone.
      Assert.Equal(-1, VMwareVmdkOfficial.ValidateGeometry(new uint[] { 64, 4, 8, 4096 }));
      VMwareVmdkOfficial.CloseSession(session);
    }

    [Fact]
    public void OpensThroughAServerOnlyWithCredentials()
    {
      string path = Disk("remote", 4);
      ConnectSettings saved = new ConnectSettings();
      // SyncLock is static and shared across tests, so its values are copied out first for the
      // finally block to restore.
      saved.CopyFrom(VMwareVmdkOfficial.SyncLock);
      try
      {
        // The connect dialog opens with the settings used last.
        VMwareVmdkOfficial.SyncLock.CopyFrom(new ConnectSettings { IsLocal = 0, ServerName = "vcenter", UserName = "admin", Password = "secret" });
        VMwareVmdkOfficial.CloseSession(Host.Open(path, 1));
        // With the user name emptied, the stub's VixDiskLib_Connect_UidPasswd returns
        // CannotConnectToHost, and that text is then read back without a session.
        VMwareVmdkOfficial.SyncLock.UserName = "";
        object session = VMwareVmdkOfficial.CreateContext();
        using (new DialogDriver(Host.Accept))
          Assert.Equal(-215, VMwareVmdkOfficial.OpenDisk(session, path, 1, Host.OpenContext()));
        Assert.Equal("Cannot connect to the host.", Host.LastErrorText(null));
      }
      finally
      {
        VMwareVmdkOfficial.SyncLock.CopyFrom(saved);
      }
    }

    [Fact]
    public void ReadsAndWritesBytesAcrossASectorBoundary()
    {
      // Byte i of the extent holds i mod 256, so every expected byte can be worked out from its
      // offset.
      string path = Disk("rw", 8, b => { for (int i = 0; i < b.Length; i++) b[i] = (byte)i; });
      object session = Host.Open(path, 0);
      byte[] text = Encoding.ASCII.GetBytes("ABCDEF");
      // The 6 bytes at offset 510 cover the last 2 bytes of sector 0 and the first 4 of sector 1,
      // so the write must span two sectors.
      Assert.Equal(0, VMwareVmdkOfficial.WriteRange(session, 510, 6, new object[] { text, 0 }));
      byte[] read = new byte[12];
      Assert.Equal(0, VMwareVmdkOfficial.ReadRange(session, 508, 12, new object[] { read, 0 }));
      // Reading 12 bytes from 508 gives the originals 252 and 253, then the letters A to F at 510
      // to 515, then offsets 516 to 519, which hold 4 to 7 because 516 mod 256 is 4.
      Assert.Equal(new byte[] { 252, 253, 65, 66, 67, 68, 69, 70, 4, 5, 6, 7 }, read);

      // A read past the end fails with the library's code, which ReadDisk explains.
      Assert.Equal(-215, VMwareVmdkOfficial.ReadRange(session, 8 * 512 - 2, 4, new object[] { read, 0 }));
      // Bytes 4094 to 4097 reach into sector 8 of an 8-sector disk, so the stub's range check
      // gives DiskOutOfRange, whose table sentence is matched here.
      Assert.Equal("The sectors lie beyond the end of the disk.", Host.LastErrorText(session));
      VMwareVmdkOfficial.CloseSession(session);
    }

    [Fact]
    public void WritingToAReadOnlySessionFails()
    {
      object session = Host.Open(Disk("ro", 4), 1);
      // The session was opened with readOnly 1, so the stub's Write returns FileReadOnly before
      // the extent is opened.
      Assert.Equal(-215, VMwareVmdkOfficial.WriteRange(session, 0, 512, new object[] { new byte[512], 0 }));
      Assert.Equal("The disk was opened read-only.", Host.LastErrorText(session));
      VMwareVmdkOfficial.CloseSession(session);
    }

    [Fact]
    public void FindsEmptyAndNonEmptyRanges()
    {
      object session = Host.Open(Disk("empty", 300, b => b[200 * 512 + 3] = 9), 1);
      byte[] flag = new byte[1];
      // The only non-zero byte, 9, lies at offset 3 of sector 200, so sectors 0 to 199 read as
      // empty and the flag is 1.
      Assert.Equal(0, VMwareVmdkOfficial.ReadChunks(session, null, 0, 200, flag, null, null));
      Assert.Equal(1, flag[0]);
      // Sectors 150 to 249 include sector 200, so the flag drops to 0.
      Assert.Equal(0, VMwareVmdkOfficial.ReadChunks(session, null, 150, 100, flag, null, null));
      Assert.Equal(0, flag[0]);
      // 250 + 51 = 301 passes the 300-sector end by one, and the call fails with -207.
      Assert.Equal(-207, VMwareVmdkOfficial.ReadChunks(session, null, 250, 51, flag, null, null));
      VMwareVmdkOfficial.CloseSession(session);
    }

    // Another session's statics as the source, as a host converting between drivers does.
    private static object[] SourceOf(object session)
    {
      return new object[] {
        session,
        new Action<object, uint[]>(VMwareVmdkOfficial.GetGeometry),
        new Func<object, long, uint, object[], int>(VMwareVmdkOfficial.ReadRange),
        new Func<object, object[], uint, uint, byte[], Delegate, object, int>(VMwareVmdkOfficial.ReadChunks),
      };
    }

    [Fact]
    public void CreatesADiskFromASourceAndCancels()
    {
      // Marks in sector 0 and sector 300 let the extent comparison below catch a copy that skips
      // or shifts sectors.
      string sourcePath = Disk("source", 512, b => { b[0] = 1; b[300 * 512] = 2; });
      object source = Host.Open(sourcePath, 1);
      int calls = 0;
      Func<uint, uint, object, byte> progress = (current, total, state) => { calls++; return 1; };
      string target = Path.Combine(folder, "created.vmdk");
      Assert.Equal(0, VMwareVmdkOfficial.CreateDiskFromArgs(target, SourceOf(source), null, progress, null, VMwareVmdkOfficial.CreateGeometry()));
      // Progress returning 1 lets the copy go on, and more than two calls means progress was
      // reported between the first and last report.
      Assert.True(calls > 2);
      Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "source-flat.vmdk")), File.ReadAllBytes(Path.Combine(folder, "created-flat.vmdk")));
      // The stub's create always writes heads of 16 or 255, so a value of 4 in the new descriptor
      // shows that the source geometry was written over it afterwards.
      Assert.Contains("ddb.geometry.heads = \"4\"", File.ReadAllText(target));

      string cancelled = Path.Combine(folder, "cancelled.vmdk");
      Func<uint, uint, object, byte> stop = (current, total, state) => 0;
      // A progress callback answering 0 cancels: the call gives 1, and the new descriptor is
      // removed.
      Assert.Equal(1, VMwareVmdkOfficial.CreateDiskFromArgs(cancelled, SourceOf(source), null, stop, null, VMwareVmdkOfficial.CreateGeometry()));
      Assert.False(File.Exists(cancelled));
      // target exists from the first create, so the stub refuses it with FileAlreadyExists, read
      // through ReadLastDisk since no session holds it.
      Assert.Equal(-215, VMwareVmdkOfficial.CreateDiskFromArgs(target, SourceOf(source), null, progress, null, VMwareVmdkOfficial.CreateGeometry()));
      Assert.Equal("A disk file of that name already exists.", Host.LastErrorText(null));
      VMwareVmdkOfficial.CloseSession(source);
    }

    [Fact]
    public void ChoosesCreateOptions()
    {
      DiskOptions options = (DiskOptions)VMwareVmdkOfficial.CreateGeometry();
      int result;
      using (new DialogDriver(form => {
        ComboBox[] lists = form.Controls.OfType<ComboBox>().ToArray();
        lists[0].SelectedIndex = 3;
        lists[1].SelectedIndex = 2;
        lists[2].SelectedIndex = 1;
        Host.Accept(form);
      }))
        result = VMwareVmdkOfficial.RunDiskAction(options, null, null);
      Assert.Equal(0, result);
      // The three combo boxes are taken in their order in form.Controls, and the chosen indexes
      // come back unchanged as DiskType, AdapterType and HwVersion.
      Assert.Equal(new uint[] { 3, 2, 1 }, new[] { options.DiskType, options.AdapterType, options.HwVersion });

      using (new DialogDriver(form => { form.Controls.OfType<ComboBox>().First().SelectedIndex = 0; ((Button)form.CancelButton).PerformClick(); }))
        result = VMwareVmdkOfficial.RunDiskAction(options, null, null);
      Assert.Equal(1, result);
      // The first list was changed to index 0 before Cancel, yet DiskType stays 3, so a cancelled
      // dialog writes nothing into options.
      Assert.Equal(3u, options.DiskType);
    }

    // The connections and disks the VDDK stand-in holds open.
    private static int OpenHandles()
    {
      // Handles is private to the stub, so its Count is read through reflection; it counts every
      // connection and disk not yet dropped.
      return ((System.Collections.IDictionary)typeof(Buffers.Module).GetField("Handles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Count;
    }

    [Fact]
    public void ClonesThroughTheCloneDialog()
    {
      string sourcePath = Disk("original", 256, b => { b[7] = 7; b[255 * 512] = 255; });
      string target = Path.Combine(folder, "clone.vmdk");
      int percent = -1;
      // Answers the host's clone callback by invoking the clone delegate with its arguments, a
      // progress function that records the last current value and always continues, and null
      // state.
      Func<object, object, Delegate, object, int> host = (state, owner, clone, cloneArgs) =>
        (int)clone.DynamicInvoke(cloneArgs, new Func<uint, uint, object, byte>((current, total, s) => { percent = (int)current; return 1; }), null);
      int result, before = 0, leaked = -1;
      // The first Clone is cancelled in the options dialog: the connection it opened is closed.
      using (new DialogDriver(
        Host.Accept,
        form => {
          Host.Find<TextBox>(form, b => true).Text = target;
          // before is read just ahead of the first Clone, so leaked below is the number of handles
          // the cancelled clone left open; it must be 0.
          before = OpenHandles();
          Host.Button(form, "UdCloneButton").PerformClick();
        },
        Host.Accept,
        form => ((Button)form.CancelButton).PerformClick(),
        form => {
          leaked = OpenHandles() - before;
          Host.Button(form, "UdCloneButton").PerformClick();
        },
        Host.Accept,
        Host.Accept,
        form => form.Close(),
        form => Host.Button(form, "UdCloseButton").PerformClick()))
        result = VMwareVmdkOfficial.QueryDisk(host, null, sourcePath, null);
      Assert.Equal(0, result);
      Assert.Equal(0, leaked);
      // percent reaching 100 shows the second, accepted clone ran its progress to the end.
      Assert.Equal(100, percent);
      Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "original-flat.vmdk")), File.ReadAllBytes(Path.Combine(folder, "clone-flat.vmdk")));
      Assert.Contains("ddb.adapterType = \"lsilogic\"", File.ReadAllText(target));
    }

    [Fact]
    public void DescribesTheLastError()
    {
      object session = VMwareVmdkOfficial.CreateContext();
      using (new DialogDriver(Host.Accept))
        Assert.Equal(-215, VMwareVmdkOfficial.OpenDisk(session, Path.Combine(folder, "missing.vmdk"), 1, Host.OpenContext()));
      // The missing file makes the stub's Open return FileNotFound before any disk exists, so the
      // text comes from ReadLastDisk.
      Assert.Equal("The disk file could not be found.", Host.LastErrorText(null));

      byte[] small = Enumerable.Repeat((byte)0xAA, 16).ToArray();
      uint[] length = { 5 };
      // The buffer is pre-filled with 0xAA, and the text is asked for at offset 2 with a limit of
      // 10. The call answers 0 and sets length to 0, and bytes from 12 on must keep 0xAA.
      Assert.Equal(0, VMwareVmdkOfficial.ReadLastDisk(new object[] { small, 2 }, 10, length));
      Assert.All(small.Skip(12), b => Assert.Equal(0xAA, b));
      Assert.Equal(0u, length[0]);
    }

    [Fact]
    public void ClosesASessionTwice()
    {
      DiskSession session = (DiskSession)Host.Open(Disk("close", 4), 1);
      VMwareVmdkOfficial.CloseSession(session);
      // A second close must be harmless: the handle stays zero and IsInitialized stays 0.
      VMwareVmdkOfficial.CloseSession(session);
      Assert.Equal(IntPtr.Zero, session.DiskHandle);
      Assert.Equal(0, session.IsInitialized);
    }
  }
}
