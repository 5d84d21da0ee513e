/*
 * Drives the connect dialog through one DialogDriver step: it picks a remote connection with port
 * 70000 and accepts. The step then checks that acceptance was blocked, cancels, and confirms that
 * the settings object passed in kept its earlier values.
 */
using System.Windows.Forms;
using Buffers;
using Xunit;

namespace PluginTests
{
  public class DialogTests
  {
    [Fact]
    public void ConnectDialogKeepsTheSettingsWhileTheRemotePortIsOutOfRange()
    {
      ConnectSettings settings = new ConnectSettings { ServerName = "old" };
      bool stayedOpen = false;
      DialogResult result;
      using (ConnectDialog dialog = new ConnectDialog(settings, 1))
      using (new DialogDriver(form => {
        Host.Find<RadioButton>(form, r => r.Text == ResourceText.GetText("CdRemote")).Checked = true;
        // 70000 is above 65535, the largest TCP port, so the accept click must leave the form
        // visible with DialogResult still None.
        Host.Find<DigitsTextBox>(form, b => true).Text = "70000";
        Host.Accept(form);
        stayedOpen = form.Visible && form.DialogResult == DialogResult.None;
        ((Button)form.CancelButton).PerformClick();
      }))
        result = dialog.ShowDialog();
      Assert.True(stayedOpen);
      Assert.Equal(DialogResult.Cancel, result);
      Assert.Equal(1, settings.IsLocal);
      Assert.Equal(443u, settings.Port);
      Assert.Equal("old", settings.ServerName);
    }
  }
}
