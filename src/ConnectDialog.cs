/*
 * A modal Windows Forms dialog edits a ConnectSettings object. The constructor lays out radio
 * buttons and text boxes on the RangeForm grid, loads them from the settings and wires two
 * handlers. ChoiceChanged enables and disables boxes as the local/remote and credential-kind
 * choices change. OkClick checks the port, writes every box back into the same settings object and
 * closes the dialog with OK. Cancel closes it without touching the settings, so the caller sees
 * changes only after OK.
 */
using System;
using System.Windows.Forms;

namespace Buffers
{
  // Dialog box that chooses a local connection, or a vCenter/ESX server and its credentials.
  internal class ConnectDialog : RangeForm
  {
    /// <summary>
    /// The object passed in is edited in place by OkClick; the dialog keeps no separate copy of its
    /// values.
    /// </summary>
    private ConnectSettings settings;
    private System.Windows.Forms.RadioButton localRadio;
    private System.Windows.Forms.RadioButton remoteRadio;
    private System.Windows.Forms.RadioButton userPasswordRadio;
    private System.Windows.Forms.RadioButton sessionIdRadio;
    private System.Windows.Forms.TextBox serverTextBox;
    private System.Windows.Forms.TextBox portTextBox;
    private System.Windows.Forms.TextBox thumbprintTextBox;
    private System.Windows.Forms.TextBox userNameTextBox;
    private System.Windows.Forms.TextBox passwordTextBox;
    private System.Windows.Forms.TextBox cookieTextBox;
    private System.Windows.Forms.TextBox sessionUserTextBox;
    private System.Windows.Forms.TextBox sessionKeyTextBox;
    /// <summary>
    /// This is null when the dialog is built without the VM spec row, and every use checks for
    /// that.
    /// </summary>
    private System.Windows.Forms.TextBox vmSpecTextBox;

    /// <summary>
    /// The VM spec box is shown only when get_filespec is nonzero. If construction throws, the
    /// form is disposed.
    /// </summary>
    public ConnectDialog(ConnectSettings cmd, byte get_filespec)
    {
      settings = cmd;
      Boolean initialized = false;
      try
      {
        Text = ResourceText.GetText("CdTitle");
        // Rows are counted in grid units that RangeForm scales. With the VM spec row at 23, the
        // divider and buttons move down from row 24 to 26, and the form is six units taller than
        // that, 30 or 32.
        int bottom = get_filespec != 0 ? 26 : 24;
        this.Size = new System.Drawing.Size(RangeForm.ScaleWidth(42), RangeForm.ScaleHeight(bottom + 6));
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.ShowInTaskbar = false;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        // The local and remote buttons are added straight to the form, so they form one group and
        // checking one clears the other.
        localRadio = DialogLayout.CreateRadioButton(1, 1, 38, 2, "CdLocal", 0);
        remoteRadio = DialogLayout.CreateRadioButton(1, 3, 38, 2, "CdRemote", 1);
        serverTextBox = AddField(5, "CdServerLabel", 2);
        // The port box is built outside AddField because it is narrower, 8 units, and its label is
        // added next to it by hand.
        portTextBox = DialogLayout.CreateDigitsBox(15, 7, 8, 2, 5);
        this.Controls.Add(DialogLayout.CreateLabel(3, 7, 12, 2, "CdPortLabel", 4));
        this.Controls.Add(portTextBox);
        thumbprintTextBox = AddField(9, "CdThumbprintLabel", 6);
        // The credential kind sits in a panel of its own so that its radio buttons form a group
        // apart from local and remote.
        Panel credentials = new Panel();
        credentials.Location = new System.Drawing.Point(RangeForm.ScaleWidth(3), RangeForm.ScaleHeight(11));
        credentials.Size = new System.Drawing.Size(RangeForm.ScaleWidth(37), RangeForm.ScaleHeight(2));
        credentials.TabIndex = 8;
        userPasswordRadio = DialogLayout.CreateRadioButton(0, 0, 18, 2, "CdUserPassword", 0);
        sessionIdRadio = DialogLayout.CreateRadioButton(18, 0, 18, 2, "CdSessionId", 1);
        credentials.Controls.Add(userPasswordRadio);
        credentials.Controls.Add(sessionIdRadio);
        this.Controls.Add(credentials);
        userNameTextBox = AddField(13, "CdUserNameLabel", 9);
        passwordTextBox = AddField(15, "CdPasswordLabel", 11);
        passwordTextBox.UseSystemPasswordChar = true;
        cookieTextBox = AddField(17, "CdCookieLabel", 13);
        sessionUserTextBox = AddField(19, "CdSessionUserLabel", 15);
        sessionKeyTextBox = AddField(21, "CdSessionKeyLabel", 17);
        sessionKeyTextBox.UseSystemPasswordChar = true;
        if (get_filespec != 0)
        {
          this.Controls.Add(DialogLayout.CreateLabel(1, 23, 14, 2, "CdVmSpecLabel", 19));
          vmSpecTextBox = DialogLayout.CreateFileDropBox(15, 23, 25, 2, 20);
          this.Controls.Add(vmSpecTextBox);
        }
        this.Controls.Add(DialogLayout.CreateDivider(RangeForm.ScaleWidth(1), RangeForm.ScaleHeight(bottom), RangeForm.ScaleWidth(39)));
        System.Windows.Forms.Button okButton = DialogLayout.CreateButton(24, bottom + 1, 7, 2, "ComOk", 21);
        okButton.Click += new System.EventHandler(OkClick);
        System.Windows.Forms.Button cancelButton = DialogLayout.CreateButton(33, bottom + 1, 7, 2, "ComCancel", 22);
        // This button closes the dialog with Cancel through its DialogResult alone, without
        // running any handler, so the settings stay as they were.
        cancelButton.DialogResult = DialogResult.Cancel;
        this.Controls.Add(localRadio);
        this.Controls.Add(remoteRadio);
        this.Controls.Add(okButton);
        this.Controls.Add(cancelButton);
        // Enter presses OK and Escape presses Cancel.
        this.AcceptButton = okButton;
        this.CancelButton = cancelButton;

        localRadio.Checked = settings.IsLocal != 0;
        remoteRadio.Checked = settings.IsLocal == 0;
        // Any CredType other than 1 loads as session ID, while OkClick writes back only 1 or 2.
        // For example, CredType 0 shows as session ID and becomes 2 after OK.
        userPasswordRadio.Checked = settings.CredType == 1;
        sessionIdRadio.Checked = settings.CredType != 1;
        serverTextBox.Text = settings.ServerName;
        portTextBox.Text = settings.Port.ToString();
        thumbprintTextBox.Text = settings.Thumbprint;
        userNameTextBox.Text = settings.UserName;
        passwordTextBox.Text = settings.Password;
        cookieTextBox.Text = settings.Cookie;
        sessionUserTextBox.Text = settings.SessionUserName;
        sessionKeyTextBox.Text = settings.SessionKey;
        if (vmSpecTextBox != null)
          vmSpecTextBox.Text = settings.VmxSpec;
        // The handlers are attached only after the values are loaded. One handler per pair is
        // enough, because checking a radio button unchecks its partner and both raise
        // CheckedChanged. The direct call then sets the enabled state once for the loaded values.
        localRadio.CheckedChanged += new System.EventHandler(ChoiceChanged);
        userPasswordRadio.CheckedChanged += new System.EventHandler(ChoiceChanged);
        ChoiceChanged(this, EventArgs.Empty);
        initialized = true;
      }
      finally
      {
        // If any step above throws, the half-built form is disposed here and the exception still
        // reaches the caller.
        if (!initialized)
          base.Dispose(true);
      }
    }

    /// <summary>
    /// The label sits at column 3, 12 units wide, and the box at column 15, 25 units wide, both on
    /// row y. The label takes tabIndex and the box the next number.
    /// </summary>
    private System.Windows.Forms.TextBox AddField(int y, string labelKey, int tabIndex)
    {
      System.Windows.Forms.TextBox box = DialogLayout.CreateTextBox(15, y, 25, 2, tabIndex + 1);
      this.Controls.Add(DialogLayout.CreateLabel(3, y, 12, 2, labelKey, tabIndex));
      this.Controls.Add(box);
      return box;
    }

    /// <summary>
    /// The server boxes are enabled only for a remote connection, and of the credential boxes only
    /// those of the chosen kind.
    /// </summary>
    private void ChoiceChanged(Object sender, EventArgs e)
    {
      // Disabling a box keeps its text, and OkClick still saves the text of disabled boxes.
      bool remote = !localRadio.Checked;
      bool userPassword = userPasswordRadio.Checked;
      serverTextBox.Enabled = remote;
      portTextBox.Enabled = remote;
      thumbprintTextBox.Enabled = remote;
      userPasswordRadio.Enabled = remote;
      sessionIdRadio.Enabled = remote;
      userNameTextBox.Enabled = remote && userPassword;
      passwordTextBox.Enabled = remote && userPassword;
      cookieTextBox.Enabled = remote && !userPassword;
      sessionUserTextBox.Enabled = remote && !userPassword;
      sessionKeyTextBox.Enabled = remote && !userPassword;
      if (vmSpecTextBox != null)
        vmSpecTextBox.Enabled = remote;
    }

    /// <summary>
    /// A remote connection needs a port from 0 to 65535; otherwise the dialog stays open and the
    /// settings are left as they were.
    /// </summary>
    private void OkClick(Object sender, EventArgs e)
    {
      uint port = settings.Port;
      // A local connection skips parsing, so the port box is ignored and settings.Port is written
      // back unchanged. On a remote connection, text such as 70000 or abc fails TryParseRange, and
      // the handler returns before any field is written.
      if (remoteRadio.Checked && !TryParseRange(portTextBox, ref port, 0u, 65535u))
        return;
      settings.IsLocal = localRadio.Checked ? (byte)1 : (byte)0;
      settings.CredType = userPasswordRadio.Checked ? 1 : 2;
      settings.ServerName = serverTextBox.Text;
      settings.Port = port;
      settings.Thumbprint = thumbprintTextBox.Text;
      settings.UserName = userNameTextBox.Text;
      settings.Password = passwordTextBox.Text;
      settings.Cookie = cookieTextBox.Text;
      settings.SessionUserName = sessionUserTextBox.Text;
      settings.SessionKey = sessionKeyTextBox.Text;
      if (vmSpecTextBox != null)
        settings.VmxSpec = vmSpecTextBox.Text;
      // Setting DialogResult closes the modal dialog and reports OK to the caller.
      DialogResult = DialogResult.OK;
    }
  }
}
