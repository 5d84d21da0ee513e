/*
 * Builds WinForms dialog pieces. DialogLayout turns layout units into pixels based on the default
 * control font. Its Create methods return labels, text boxes, buttons and other controls that are
 * already placed, sized and tab-ordered, and captioned through ResourceText when a resource key is
 * given. RangeForm gives derived dialogs the same unit scaling, plus a check that a text box holds
 * an unsigned integer within bounds. DigitsTextBox strips every non-digit after each text change.
 * DialogLayout's unit sizes are fixed once by its static constructor, before any conversion runs.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using System.Text;
using System.Drawing;

namespace Buffers
{
	/// <summary>
	/// ダイアログの基本クラス
	/// </summary>
	internal class RangeForm : Form
	{
		// さいず
		protected static int ScaleWidth(int n)
		{
			// Delegates to DialogLayout so derived dialogs size themselves in the same units as
			// the controls made by its Create methods.
			int ret = DialogLayout.DlgUnitsToWidth(n);
			return ret;
		}
		protected static int ScaleHeight(int n)
		{
			int ret = DialogLayout.DlgUnitsToHeight(n);
			return ret;
		}

		/// <summary>
		/// Parses t.Text into n and checks min &lt;= n &lt;= max, with both ends inclusive. n is
		/// written whenever parsing succeeds, even if the value is then rejected, and is left
		/// untouched if parsing fails. On any failure the box gets focus with its text selected and
		/// false is returned. Example: text "70" with min 1 and max 64 sets n to 70 and returns
		/// false.
		/// </summary>
		protected static bool TryParseRange(TextBox t, ref uint n, uint min, uint max)
		{
			bool isCorrect = true;

			// 整数に読み込む
			try
			{
				// Empty text, letters, negative numbers or values above uint.MaxValue throw here,
				// and the catch turns that into a rejected input.
				n = uint.Parse(t.Text);
			}
			catch (System.Exception e)
			{
				isCorrect = false;
			}

			// 範囲内である
			if (isCorrect)
			{
				if ((n < min) || (max < n))
				{
					isCorrect = false;
				}
			}

			// エラーの場合は選択状態
			if (!isCorrect)
			{
				t.Focus();
				t.SelectAll();
			}

			return isCorrect;
		}
	}

	//////////////////////////////////////////////////////////////////////
	/// <summary>
	/// 整数テキストボックス
	/// </summary>
	internal class DigitsTextBox : TextBox
	{
		public DigitsTextBox()
		{
			bool succeeded = false;
			try
			{
				// Filtering is wired to TextChanged, so it runs after every edit, including
				// assignments to Text from code. If attaching throws, the finally block disposes
				// the half-built box before the exception leaves.
				this.TextChanged += new EventHandler(OnTextChanged);
				succeeded = true;
			}
			finally
			{
				if (!succeeded)
				{
					this.Dispose(true); // メモリリークを防ぐ。
				}
			}
		}

		private void OnTextChanged(Object sender, EventArgs e)
		{
			// 数字にフィルタリングする
			string s = this.Text;
			System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("[^0-9]+");
			string n = reg.Replace(s, "");
			// Text is reassigned only when something was removed. That assignment raises
			// TextChanged again, and the second pass finds nothing to strip, which ends the
			// recursion.
			if (s != n)
			{
				this.Text = n;
			}
		}
	}

	//////////////////////////////////////////////////////////////////////
	// 文字列
	internal class ResourceText
	{
		/// <summary>
		/// Every lookup shares the NvlRes manager and culture, read once when the class is first
		/// used.
		/// </summary>
		static System.Resources.ResourceManager rm = NvlRes.ResourceManager;
		static System.Globalization.CultureInfo ci = NvlRes.Culture;
		/// <summary>
		/// Returns the resource string for key s, or null when the lookup throws. A key that is
		/// simply not found also yields null from ResourceManager.GetString.
		/// </summary>
		public static String GetText(string s)
		{
			String ret;

			try
			{
				ret = rm.GetString(s, ci);
			}
			catch (System.Exception e)
			{
				string st = e.StackTrace;

				ret = null;
			}

			return ret;
		}
		public static System.Drawing.Icon GetIcon(String s)
		{
			// Gives null when the resource is missing or is not an Icon, since as does not throw
			// on a type mismatch.
			System.Drawing.Icon i = rm.GetObject(s, ci) as System.Drawing.Icon;
			return i;
		}
		public static System.Drawing.Bitmap GetBitmap(String s)
		{
			// Same null-on-mismatch behaviour as GetIcon, but for Bitmap resources.
			System.Drawing.Bitmap bm = rm.GetObject(s, ci) as System.Drawing.Bitmap;
			return bm;
		}
	}

	//////////////////////////////////////////////////////////////////////
	/// <summary>
	/// UI生成ヘルパ
	/// </summary>
	internal class DialogLayout
	{
		/// <summary>
		/// Pixels per layout unit, vertical and horizontal. Both are set once in the static
		/// constructor and read by every conversion below.
		/// </summary>
		public static int UnitHeight;
		public static int UnitWidth;
		
		static DialogLayout()
		{
			UnitHeight = 12;
			UnitWidth = 11;

			#region [] フォント由来
			// The literals above are overwritten at once by values from the default font. Height
			// is the font's line height, and width is that times 12/11 in integer math. Example: a
			// height of 13 gives a width of 156 / 11 = 14.
			System.Drawing.Font f = Control.DefaultFont;
			UnitHeight = f.Height;
			UnitWidth = UnitHeight * 12 / 11;
			#endregion
		}
		public static int DlgUnitsToWidth(int n)
		{
			// Plain multiplication with no rounding: with UnitWidth 14, 10 units become 140
			// pixels.
			int ret = n * UnitWidth;
			return ret;
		}
		public static int DlgUnitsToHeight(int n)
		{
			int ret = n * UnitHeight;
			return ret;
		}
		/// <summary>
		/// Each Create method converts position and size from layout units and assigns the tab
		/// index. When st is non-null, the caption is looked up as a resource key, so a missing key
		/// leaves the caption empty rather than failing.
		/// </summary>
		public static Label CreateLabel(int x, int y, int cx, int cy, string st, int ti)
		{
			Label c = new Label();

			c.Location = new Point(DlgUnitsToWidth(x), DlgUnitsToHeight(y));
			c.Size = new Size(DlgUnitsToWidth(cx), DlgUnitsToHeight(cy));
			if (st != null)
			{
				c.Text = ResourceText.GetText(st);
			}
			c.TextAlign = ContentAlignment.MiddleLeft;
			c.TabIndex = ti;
			return c;
		}


		public static TextBox CreateTextBox(int x, int y, int cx, int cy, int ti)
		{
			TextBox c = new TextBox();

			c.Location = new Point(DlgUnitsToWidth(x), DlgUnitsToHeight(y));
			c.Size = new Size(DlgUnitsToWidth(cx), DlgUnitsToHeight(cy));
			c.TabIndex = ti;
			return c;
		}

		public static DigitsTextBox CreateDigitsBox(int x, int y, int cx, int cy, int ti)
		{
			DigitsTextBox c = new DigitsTextBox();

			c.Location = new Point(DlgUnitsToWidth(x), DlgUnitsToHeight(y));
			c.Size = new Size(DlgUnitsToWidth(cx), DlgUnitsToHeight(cy));
			c.TabIndex = ti;
			return c;
		}

		public static FileDropTextBox CreateFileDropBox(int x, int y, int cx, int cy, int ti)
		{
			FileDropTextBox c = new FileDropTextBox();

			c.Location = new Point(DlgUnitsToWidth(x), DlgUnitsToHeight(y));
			c.Size = new Size(DlgUnitsToWidth(cx), DlgUnitsToHeight(cy));
			c.TabIndex = ti;
			return c;
		}

		// ボタン。
		public static Button CreateButton(int x, int y, int cx, int cy, string st, int ti)
		{
			Button c = new Button();

			c.Location = new Point(DlgUnitsToWidth(x), DlgUnitsToHeight(y));
			c.Size = new Size(DlgUnitsToWidth(cx), DlgUnitsToHeight(cy));
			if (st != null)
			{
				c.Text = ResourceText.GetText(st);
			}
			c.TabIndex = ti;
			return c;
		}

		// ラジオボタン。
		public static RadioButton CreateRadioButton(int x, int y, int cx, int cy, string st, int ti)
		{
			RadioButton c = new RadioButton();

			c.Location = new Point(DlgUnitsToWidth(x), DlgUnitsToHeight(y));
			c.Size = new Size(DlgUnitsToWidth(cx), DlgUnitsToHeight(cy));
			if (st != null)
			{
				c.Text = ResourceText.GetText(st);
			}
			c.TabStop = true;
			c.TabIndex = ti;
			return c;
		}

		// コンボボックス。
		public static ComboBox CreateComboBox(int x, int y, int cx, int cy, int ti)
		{
			ComboBox c = new ComboBox();

			c.Location = new Point(DlgUnitsToWidth(x), DlgUnitsToHeight(y));
			c.Size = new Size(DlgUnitsToWidth(cx), DlgUnitsToHeight(cy));
			// DropDownList limits the box to its item list, so the user picks an entry rather than
			// typing one.
			c.DropDownStyle = ComboBoxStyle.DropDownList;
			c.TabIndex = ti;
			return c;
		}

		// チェックボックス。
		public static CheckBox CreateCheckBox(int x, int y, int cx, int cy, string st, int ti)
		{
			CheckBox c = new CheckBox();

			c.Location = new Point(DlgUnitsToWidth(x), DlgUnitsToHeight(y));
			c.Size = new Size(DlgUnitsToWidth(cx), DlgUnitsToHeight(cy));
			// Unlike the other captioned controls, the key is looked up without a null check;
			// GetText returns null whenever the lookup throws.
			c.Text = ResourceText.GetText(st);
			c.TabIndex = ti;
			return c;
		}


		// プログレスバー。
		public static ProgressBar CreateProgressBar(int x, int y, int cx, int cy, int ti)
		{
			ProgressBar c = new ProgressBar();

			c.Location = new Point(DlgUnitsToWidth(x), DlgUnitsToHeight(y));
			c.Size = new Size(DlgUnitsToWidth(cx), DlgUnitsToHeight(cy));
			c.TabIndex = ti;
			return c;
		}

		// ラベルによる線。
		public static Label CreateDivider(int x, int y, int cx)
		{
			Label c = new Label();

			// Position and width here are raw pixels, not layout units. A 2-pixel-high label with
			// a Fixed3D border draws as an etched line.
			c.Location = new Point(x, y);
			c.Size = new Size(cx, 2);
			c.BorderStyle = BorderStyle.Fixed3D;
			return c;
		}
	}

	//////////////////////////////////////////////////////////////////////
}
