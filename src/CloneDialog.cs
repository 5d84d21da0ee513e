/*
 * Shows a fixed-size modal dialog with the source disk's path, lets the user pick a destination
 * file and starts a clone into it. The constructor builds the controls from scaled grid positions,
 * BrowseClick fills the destination box, and CloneClick connects a destination, asks for disk
 * options seeded from the source adapter type and runs the copy through the CloneRequest's
 * callback. The request's connection and info must stay valid while the dialog is open, because
 * CloneClick hands them to the copy.
 */
using System;
using System.Windows.Forms;
using DiskTools;

namespace Buffers
{
  // Dialog box that clones the opened virtual disk to a chosen destination file.
  internal class CloneDialog : RangeForm
  {
    /// <summary>
    /// Supplies the source path, connection, info, caller callback and state; read again on each
    /// clone click.
    /// </summary>
    private CloneRequest request;
    private System.Windows.Forms.Label sourcePathLabel;
    private System.Windows.Forms.TextBox destinationTextBox;
    private System.Windows.Forms.Button browseButton;
    private System.Windows.Forms.Button CloneButton;
    private System.Windows.Forms.Button CloseButton;

    public CloneDialog(CloneRequest pX)
    {
      request = pX;
      // Stays false until every control is built; if any step throws, the finally block disposes
      // the half-built form and the exception still propagates.
      Boolean initialized = false;
      try
      {
        Text = ResourceText.GetText("UdTitle");
        System.Windows.Forms.Button closeButton, cloneButton, destinationButton;
        System.Windows.Forms.Label bottomDivider, destinationLabel, topDivider;
        // Sizes and positions are grid units converted by RangeForm.ScaleWidth and ScaleHeight, so
        // the 42 by 20 form and its controls scale together.
        this.Size = new System.Drawing.Size(RangeForm.ScaleWidth(42), RangeForm.ScaleHeight(20));
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.ShowInTaskbar = false;
        sourcePathLabel = DialogLayout.CreateLabel(1, 1, 39, 2, "UdFullPathLabel", 0);
        topDivider = DialogLayout.CreateDivider(RangeForm.ScaleWidth(1), RangeForm.ScaleHeight(4), RangeForm.ScaleWidth(39));
        destinationLabel = DialogLayout.CreateLabel(1, 5, 10, 2, "UdDestFullPathLabel", 1);
        destinationTextBox = DialogLayout.CreateTextBox(1, 7, 34, 2, 2);
        destinationButton = DialogLayout.CreateButton(35, 7, 5, 2, "UdDestFullPathButton", 3);
        destinationButton.Click += new System.EventHandler(BrowseClick);
        cloneButton = DialogLayout.CreateButton(26, 10, 14, 2, "UdCloneButton", 4);
        cloneButton.Click += new System.EventHandler(CloneClick);
        bottomDivider = DialogLayout.CreateDivider(RangeForm.ScaleWidth(1), RangeForm.ScaleHeight(13), RangeForm.ScaleWidth(39));
        closeButton = DialogLayout.CreateButton(33, 15, 7, 2, "UdCloseButton", 5);
        closeButton.Click += new System.EventHandler(CloseClick);
        this.Controls.Add(this.sourcePathLabel);
        this.Controls.Add(topDivider);
        this.Controls.Add(destinationLabel);
        this.Controls.Add(destinationTextBox);
        this.Controls.Add(destinationButton);
        this.Controls.Add(cloneButton);
        this.Controls.Add(bottomDivider);
        this.Controls.Add(closeButton);
        // Enter activates Close rather than Clone, so pressing Enter never starts a copy.
        this.AcceptButton = closeButton;
        sourcePathLabel.Text = request.Path;
        initialized = true;
      }
      finally
      {
        if (!initialized)
          base.Dispose(true);
      }
    }

    private void BrowseClick(Object sender, EventArgs e)
    {
      // The destination box changes only when the user confirms with OK; cancelling keeps the
      // earlier text.
      SaveFileDialog dialog = new SaveFileDialog();
      dialog.Filter = ResourceText.GetText("UdFilter");
      if (dialog.ShowDialog() == DialogResult.OK)
      {
        destinationTextBox.Text = dialog.FileName;
      }
      dialog.Dispose();
    }

    private void CloneClick(Object sender, EventArgs e)
    {
      UInt64 error = 0;
      Int32 result;
      CloneContext args;
      DiskOptions options;
      IntPtr connection = IntPtr.Zero;
      options = new DiskOptions();
      args = new CloneContext();
      // Opens a new destination connection with mode 0, separate from the source connection held
      // by the request; a result of 1 returns without any message.
      result = DiskHelper.Connect(ref connection, this, 0, ref error);
      if (result == 1)
        return;

      if (result != 0)
      {
        if (result == -215)
        {
          MessageBox.Show(ResourceText.GetText("ComMessage1"), ResourceText.GetText("ComCaption"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        else
        {
          MessageBox.Show(ResourceText.GetText("ComMessage1"), ResourceText.GetText("ComCaption"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        return;
      }

      // DiskType and HwVersion start at table index 0; only the adapter type is seeded from the
      // source before the options dialog.
      options.DiskType = 0u;
      options.HwVersion = 0u;
      // Maps the source disk's adapter type to the AdapterType index used by the create tables.
      // Unknown values fall back to 0.
      switch (request.Info.AdapterType)
      {
        case 1:
          options.AdapterType = 0u;
          break;
        case 2:
          options.AdapterType = 1u;
          break;
        case 3:
          options.AdapterType = 2u;
          break;
        default:
          options.AdapterType = 0u;
          break;
      }

      // A nonzero result from the options dialog abandons the clone, releasing the destination
      // connection opened above first.
      result = DiskHelper.ShowOptions(options, null, this);
      if (result != 0)
      {
        Module.VixDiskLib_Disconnect(connection);
        return;
      }

      // The context gives the copy both ends: source connection and info from the request,
      // destination connection and path from this dialog, with ErrorCode starting at 0.
      args.Settings = options;
      args.SourcePath = request.Path;
      args.SourceConnection = request.Connection;
      args.SourceInfo = request.Info;
      args.DestPath = destinationTextBox.Text;
      args.DestConnection = connection;
      args.ErrorCode = 0ul;
      // The caller's callback receives its own state, this dialog as owner, the
      // DiskHelper.CloneDisk delegate and the context; its result picks the message below.
      result = request.Callback.Invoke(request.State, this, new CloneCallback(DiskHelper.CloneDisk), args);
      // The destination connection is released whatever the copy returned, before any message box
      // appears.
      Module.VixDiskLib_Disconnect(connection);

      // 0 reports success, 1 shows nothing, and any other value reports failure.
      if (result == 0)
      {
        MessageBox.Show(ResourceText.GetText("ComProcessSuccess"), ResourceText.GetText("ComCaption"), MessageBoxButtons.OK);
      }
      else if (result != 1)
      {
        if (result == -215)
        {
          MessageBox.Show(ResourceText.GetText("ComProcessFailure"), ResourceText.GetText("ComCaption"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        else
        {
          MessageBox.Show(ResourceText.GetText("ComProcessFailure"), ResourceText.GetText("ComCaption"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
      }
    }

    private void CloseClick(Object sender, EventArgs e)
    {
      // Setting DialogResult on a modal form closes it; the result is OK whether or not a clone
      // ran.
      DialogResult = DialogResult.OK;
    }
  }
}
