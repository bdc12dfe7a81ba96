/*
 * Edits a text property held in a 512-byte field through a single text box. The constructor
 * decodes the incoming bytes as UTF-8 up to the first zero byte. Each key release recolors the
 * text by its encoded length. GetByteArray encodes the box back into a zero-padded 512-byte
 * array.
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
	/// Interaction logic for PropertyEditorLongString.xaml
	/// </summary>
	public partial class PropertyEditorLongString : UserControl, IPropertyEditor
	{
		string PropertyName;

		public PropertyEditorLongString(byte[] val,string nam)
		{
			this.InitializeComponent();

			// Keeps only the bytes before the first zero, so {0x41, 0x42, 0x00, 0x43} shows as
			// "AB".
			List<byte> b = new List<byte>();
			foreach(byte bb in val)
			{
				if(bb == 0x00)
					break;
				b.Add(bb);
			}

			PropertyName = nam;

			this.GB_StrLgContent.Header = nam;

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
			// Counts encoded bytes, which the 512-byte field holds with its terminator.
			if (Encoding.UTF8.GetByteCount((sender as TextBox).Text) > 511)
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
			// Pads the result, so three encoded bytes become those bytes plus 509 zeros; an
			// encoding of 512 bytes or more keeps the whole characters within its first 511
			// bytes, followed by zeros.
			if (arr.Length < 512)
			{
				List<byte> a = new List<byte> ();
				foreach (byte c in arr)
					a.Add (c);

				while (a.Count < 512)
				{
					a.Add (0);
				}

				return a.ToArray ();
			}
			else
			{
				return PropertyEditorString.CutToField(arr, 512);
			}
		}

		public string GetString ()
		{
			return this.TB_StrContent.Text;
		}
	}
}
