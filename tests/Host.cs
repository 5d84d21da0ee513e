using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Buffers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PluginTests
{
  /// <summary>
  /// What the tests do as the host: disks on disk, the open context, and dialogs answered on the UI
  /// thread while the plug-in shows them.
  /// </summary>
  internal static class Host
  {
    public static string NewFolder()
    {
      string folder = Path.Combine(Path.GetTempPath(), "vmdk-tests-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      return folder;
    }

    /// <summary>
    /// A VMDK text descriptor beside its flat extent holding bytes.
    /// </summary>
    public static string MakeDisk(string folder, string name, byte[] bytes)
    {
      string path = Path.Combine(folder, name + ".vmdk");
      File.WriteAllText(path, "# Disk DescriptorFile\nversion=1\ncreateType=\"monolithicFlat\"\n\nRW " + bytes.Length / 512
        + " FLAT \"" + name + "-flat.vmdk\" 0\n\nddb.adapterType = \"lsilogic\"\nddb.geometry.cylinders = \"1\"\nddb.geometry.heads = \"4\"\nddb.geometry.sectors = \"8\"\n");
      File.WriteAllBytes(Path.Combine(folder, name + "-flat.vmdk"), bytes);
      return path;
    }

    public static object[] OpenContext()
    {
      return new object[] { null, null, new Func<Delegate, object, object, int>((step, argument, state) => (int)step.DynamicInvoke(argument)), null, null };
    }

    /// <summary>
    /// Opens path in a new session, confirming the connect dialog as it is (a local connection).
    /// </summary>
    public static object Open(string path, byte readOnly)
    {
      object session = VMwareVmdkOfficial.CreateContext();
      int result;
      using (new DialogDriver(Accept))
        result = VMwareVmdkOfficial.OpenDisk(session, path, readOnly, OpenContext());
      Assert.Equal(0, result);
      return session;
    }

    public static string LastErrorText(object session)
    {
      byte[] text = new byte[256];
      uint[] length = new uint[1];
      object[] packed = { text, 0 };
      byte described = session == null ? VMwareVmdkOfficial.ReadLastDisk(packed, 256, length) : VMwareVmdkOfficial.ReadDisk(session, packed, 256, length);
      Assert.Equal(1, described);
      return Encoding.UTF8.GetString(text, 0, (int)length[0]);
    }

    public static void Accept(Form form)
    {
      ((Button)form.AcceptButton).PerformClick();
    }

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
      foreach (Control child in root.Controls)
      {
        T found = child as T;
        if (found != null && match(found))
          return found;
        found = Find(child, match);
        if (found != null)
          return found;
      }
      return null;
    }

    public static Button Button(Form form, string key)
    {
      return Find<Button>(form, b => b.Text == ResourceText.GetText(key));
    }
  }

  /// <summary>
  /// Runs one step on each dialog that comes to the top, in order, from a Windows Forms timer, so
  /// the steps run inside the plug-in's modal loops.
  /// </summary>
  internal sealed class DialogDriver : IDisposable
  {
    private readonly Timer timer = new Timer();
    private readonly Queue<Action<Form>> steps;
    private Form last;

    public DialogDriver(params Action<Form>[] steps)
    {
      this.steps = new Queue<Action<Form>>(steps);
      timer.Interval = 50;
      timer.Tick += Tick;
      timer.Start();
    }

    public int Left { get { return steps.Count; } }

    private void Tick(object sender, EventArgs e)
    {
      Form top = null;
      foreach (Form form in Application.OpenForms)
        if (form.Visible)
          top = form;
      if (steps.Count == 0 || top == null || top == last)
        return;
      last = top;
      // The step runs after this tick returns: a step that opens another dialog runs a nested
      // modal loop, and the timer does not tick again inside its own handler.
      Action<Form> step = steps.Dequeue();
      top.BeginInvoke((MethodInvoker)(() => step(top)));
    }

    public void Dispose()
    {
      timer.Dispose();
    }
  }
}
