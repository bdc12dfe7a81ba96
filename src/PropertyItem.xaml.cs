/*
 * Shows one property as an expandable panel whose header is the property name, with a row of
 * badges for its type flags and buttons to save and load. The constructor takes labels for the
 * first eight flag bits from the Strings resources. It then adds a column and a badge for each set
 * bit among the low 16 bits of PropertyType. Each button asks for a file path and passes it, with
 * the panel's progress bar, to the property's SaveToFile or LoadFromFile; cancelling the dialog
 * does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Controls.Primitives;
using ZenraTra;

namespace ZenraTra
{
	/// <summary>
	/// Interaction logic for PropertyItem.xaml
	/// </summary>
	public partial class PropertyItem : UserControl
	{
		public PropertyItem(Property prop)
		{
			PropertyContent = prop;

			this.InitializeComponent ();
			// Entries past index 7 keep their placeholder number labels.
			string[] SSS = { "1 ", "2 ", "3 ", "4 ", "5 ", "6 ", "7 ", "8 ", "9 ", "10", "11", "12", "13", "14", "15", "16", "17", "18", "19", "20", "21", "22", "23", "24", "25", "26", "27","28","29","30","31","32" };
			SSS [0] = Strings.P11_PROPERTY_ITEM_I_keyword;
			SSS [1] = Strings.P11_PROPERTY_ITEM_M_keyword;
			SSS [2] = Strings.P11_PROPERTY_ITEM_II_keyword;
			SSS [3] = Strings.P11_PROPERTY_ITEM_N_keyword;
			SSS [4] = Strings.P11_PROPERTY_ITEM_III_keyword;
			SSS [5] = Strings.P11_PROPERTY_ITEM_H_keyword;
			SSS [6] = Strings.P11_PROPERTY_ITEM_IV_keyword;
			SSS [7] = Strings.P11_PROPERTY_ITEM_V_keyword;

			this.Expdr_PropertyEditor.Header = PropertyContent.PropertyName;
			this.Expdr_PropertyEditor.Width = this.Width - 4;

			int num = 0;
			// For type 5 (binary 101), bits 0 and 2 are set, which gives badges SSS[0] and SSS[2]
			// in columns 0 and 1, because num counts only the set bits.
			for (int i = 0; i < 16; i++)
			{
				if(( (int)Convert.ToUInt32(PropertyContent.PropertyType)>>i & 0x1) == 0x01)
				{
					ColumnDefinition col1 = new ColumnDefinition ();
					col1.Width = new GridLength (30);

					TextBlock tb = new TextBlock();
					tb.Text = SSS[i];
					tb.TextAlignment = TextAlignment.Center;
					tb.Foreground = Brushes.Red;
					tb.Background = Brushes.Gold;
					tb.SetValue (Grid.ColumnProperty, num++);
					tb.SetValue (Grid.RowProperty, 0);
					tb.Margin = new Thickness (2, 2, 2, 2);
					tb.FontSize = 12;
					tb.FontStyle = FontStyles.Normal;
					tb.FontWeight = FontWeights.UltraBold;
					tb.FontFamily = new System.Windows.Media.FontFamily(Strings.P11_PROPERTY_ITEM_Adventure);

					Grd_props.ColumnDefinitions.Add (col1);
					Grd_props.Children.Add (tb);
				}
			}
		}

		private void Click_save_file (object sender, RoutedEventArgs e)
		{
			SaveFileDialog dialog = new SaveFileDialog ();
			if (dialog.ShowDialog () == true)
			{
				PropertyContent.SaveToFile (dialog.FileName, Pb_File);
			}
		}

		private void Click_load_file (object sender, RoutedEventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog ();
			if (dialog.ShowDialog () == true)
			{
				PropertyContent.LoadFromFile (dialog.FileName, Pb_File);
			}
		}

	}
}
