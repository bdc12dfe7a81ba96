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
			string[] flagLabels = { "1 ", "2 ", "3 ", "4 ", "5 ", "6 ", "7 ", "8 ", "9 ", "10", "11", "12", "13", "14", "15", "16", "17", "18", "19", "20", "21", "22", "23", "24", "25", "26", "27","28","29","30","31","32" };
			flagLabels [0] = Strings.PropertyItem_ReadOnly;
			flagLabels [1] = Strings.PropertyItem_DependencyCapability;
			flagLabels [2] = Strings.PropertyItem_DependencyName;
			flagLabels [3] = Strings.PropertyItem_Int;
			flagLabels [4] = Strings.PropertyItem_Signed;
			flagLabels [5] = Strings.PropertyItem_Array;
			flagLabels [6] = Strings.PropertyItem_LargeArray;
			flagLabels [7] = Strings.PropertyItem_String;

			this.Expdr_PropertyEditor.Header = PropertyContent.PropertyName;
			this.Expdr_PropertyEditor.Width = this.Width - 4;

			int num = 0;
			// For type 5 (binary 101), bits 0 and 2 are set, which gives badges flagLabels[0] and
			// flagLabels[2] in columns 0 and 1, because num counts only the set bits.
			for (int i = 0; i < 16; i++)
			{
				if(((uint)PropertyContent.PropertyType >> i & 0x1) == 0x01)
				{
					ColumnDefinition col1 = new ColumnDefinition ();
					col1.Width = new GridLength (30);

					TextBlock tb = new TextBlock();
					tb.Text = flagLabels[i];
					tb.TextAlignment = TextAlignment.Center;
					tb.Foreground = Brushes.Red;
					tb.Background = Brushes.Gold;
					tb.SetValue (Grid.ColumnProperty, num++);
					tb.SetValue (Grid.RowProperty, 0);
					tb.Margin = new Thickness (2, 2, 2, 2);
					tb.FontSize = 12;
					tb.FontStyle = FontStyles.Normal;
					tb.FontWeight = FontWeights.UltraBold;
					tb.FontFamily = new System.Windows.Media.FontFamily(Strings.PropertyItem_BadgeFont);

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
