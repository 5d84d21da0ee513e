/*
 * Shows three drop-down lists filled from CloneTables, each preselected from the caller's
 * DiskOptions instance, and on OK writes the chosen list positions back into that same instance.
 * The object is held by reference, so the caller sees the change after the dialog closes, while
 * Cancel leaves it untouched.
 */
using System;
using System.Windows.Forms;

namespace Buffers
{
  // Dialog box that chooses the disk type, adapter type and hardware version of a new disk.
  internal class OptionsDialog : RangeForm
  {
    /// <summary>
    /// The caller's object itself; only OkClick writes to it.
    /// </summary>
    private DiskOptions options;
    private System.Windows.Forms.ComboBox diskTypeComboBox;
    private System.Windows.Forms.ComboBox adapterTypeComboBox;
    private System.Windows.Forms.ComboBox hwVersionComboBox;

    /// <summary>
    /// Each list shows the entries of its CloneTables array by name, preselected from the options.
    /// If construction throws, the form is disposed.
    /// </summary>
    public OptionsDialog(DiskOptions cmd)
    {
      options = cmd;
      Boolean initialized = false;
      try
      {
        Text = ResourceText.GetText("OdTitle");
        this.Size = new System.Drawing.Size(RangeForm.ScaleWidth(32), RangeForm.ScaleHeight(14));
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.ShowInTaskbar = false;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        // Rows sit at y 1, 3 and 5; each label takes the given tab index and its list the next, so
        // the buttons follow at 6 and 7.
        diskTypeComboBox = AddList(1, "OdDiskTypeLabel", "OdDiskType", CloneTables.DiskTypes, options.DiskType, 0);
        adapterTypeComboBox = AddList(3, "OdAdapterTypeLabel", "OdAdapterType", CloneTables.AdapterTypes, options.AdapterType, 2);
        // AddList takes int[], so the UInt16 table is widened with its values unchanged.
        int[] hwVersions = Array.ConvertAll(CloneTables.HwVersions, v => (int)v);
        hwVersionComboBox = AddList(5, "OdHwVersionLabel", "OdHwVersion", hwVersions, options.HwVersion, 4);
        this.Controls.Add(DialogLayout.CreateDivider(RangeForm.ScaleWidth(1), RangeForm.ScaleHeight(8), RangeForm.ScaleWidth(29)));
        System.Windows.Forms.Button okButton = DialogLayout.CreateButton(14, 9, 7, 2, "ComOk", 6);
        okButton.Click += new System.EventHandler(OkClick);
        System.Windows.Forms.Button cancelButton = DialogLayout.CreateButton(23, 9, 7, 2, "ComCancel", 7);
        cancelButton.DialogResult = DialogResult.Cancel;
        this.Controls.Add(okButton);
        this.Controls.Add(cancelButton);
        this.AcceptButton = okButton;
        this.CancelButton = cancelButton;
        initialized = true;
      }
      finally
      {
        if (!initialized)
          base.Dispose(true);
      }
    }

    /// <summary>
    /// A label and a drop-down list whose items are the texts "prefix" + value of each entry.
    /// </summary>
    private System.Windows.Forms.ComboBox AddList(int y, string labelKey, string itemPrefix, int[] values, uint selected, int tabIndex)
    {
      System.Windows.Forms.ComboBox list = DialogLayout.CreateComboBox(13, y, 17, 2, tabIndex + 1);
      foreach (int value in values)
        list.Items.Add(ResourceText.GetText(itemPrefix + value));
      // A stored index outside the list, such as 3 with three adapter types, makes the setter
      // throw, and the constructor then disposes the form.
      list.SelectedIndex = (int)selected;
      this.Controls.Add(DialogLayout.CreateLabel(1, y, 12, 2, labelKey, tabIndex));
      this.Controls.Add(list);
      return list;
    }

    private void OkClick(Object sender, EventArgs e)
    {
      // List positions equal CloneTables indices because AddList adds the items in table order.
      options.DiskType = (uint)diskTypeComboBox.SelectedIndex;
      options.AdapterType = (uint)adapterTypeComboBox.SelectedIndex;
      options.HwVersion = (uint)hwVersionComboBox.SelectedIndex;
      // Setting DialogResult closes the modal form.
      DialogResult = DialogResult.OK;
    }
  }
}
