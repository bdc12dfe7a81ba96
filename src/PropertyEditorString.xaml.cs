/*
 * Edits a text property held in a 32-byte field. The constructor shows the bytes before the first
 * zero as UTF-8 text in the box. Each key release turns the text red past 31 encoded bytes and
 * green otherwise. GetByteArray turns the box back into exactly 32 bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace ZenraTra
{
    /// <summary>
    /// Interaction logic for PropertyEditorString.xaml
    /// </summary>
    public partial class PropertyEditorString : UserControl, IPropertyEditor
    {
        string PropertyName;

        public PropertyEditorString(byte[] val, string nam)
        {
            this.InitializeComponent();

			List<byte> b = new List<byte>();
			foreach(byte bb in val)
			{
				if(bb == 0x00)
					break;
				b.Add(bb);
			}

            PropertyName = nam;

            this.GB_StrContent.Header = nam;

			if(b.Count > 0)
			{
				this.TB_StrContent.Text = Encoding.UTF8.GetString(b.ToArray());
			}
			else
			{
				this.TB_StrContent.Text = string.Empty;
			}
            this.TB_StrContent.KeyUp += new KeyEventHandler(TB_StrContent_KeyUp);
        }

		void TB_StrContent_KeyUp (object sender, KeyEventArgs e)
		{
			// Compares the number of encoded bytes, which the 32-byte field holds with its
			// terminator, and runs only when a key is released.
			if (Encoding.UTF8.GetByteCount((sender as TextBox).Text) > 31)
			{
				(sender as TextBox).Foreground = Brushes.Red;
			}
			else
			{
				(sender as TextBox).Foreground = Brushes.Green;
			}
		}

		public byte[] GetByteArray ()
		{
			byte[] arr = Encoding.UTF8.GetBytes (this.TB_StrContent.Text);
			// For "hi" this gives 2 bytes followed by 30 zeros; an encoding of 32 bytes or more
			// keeps the whole characters within its first 31 bytes, followed by a zero.
			if (arr.Length < 32)
			{
				List<byte> a = new List<byte> ();
				foreach (byte c in arr)
					a.Add (c);

				while (a.Count < 32)
				{
					a.Add (0);
				}

				return a.ToArray ();
			}
			else
			{
				return CutToField(arr, 32);
			}
		}

		/// <summary>
		/// Keeps the whole UTF-8 characters within the first size - 1 bytes of text that does not
		/// fit, zero-padded to size bytes, so a terminator always follows.
		/// </summary>
		internal static byte[] CutToField(byte[] arr, int size)
		{
			int cut = size - 1;
			while ((arr[cut] & 0xC0) == 0x80) cut--;
			byte[] bounded = new byte[size];
			Array.Copy(arr, bounded, cut);
			return bounded;
		}

		public string GetString ()
		{
			return this.TB_StrContent.Text;
		}
    }
}
