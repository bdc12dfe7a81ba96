/*
 * Lets the user browse the properties of an ECommandHandler, read one from the device and write it
 * back. Property names are split on Texts.PathSeparator, and the first part becomes a category.
 * Choosing a category lists the properties whose names have exactly two parts. Selecting a property
 * reads its raw bytes and fills the right-hand list with editors chosen from its type flags, one
 * per element for integer arrays. Set asks each editor for its bytes in list order, joins them and
 * writes the result back, and the editors convert between raw little-endian or zero-terminated
 * bytes and editable text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ZenraTra
{
    /// <summary>
    /// Interaction logic for ComplexPropeditor.xaml
    /// </summary>
    public partial class ComplexPropeditor : UserControl
    {
        /// <summary>
        /// The command handler whose properties are shown
        /// </summary>
        private ECommandHandler commander = null;
        /// <summary>
        /// Categories are collected once here, from the first PathSeparator piece of each name,
        /// without duplicates. Unlike the click handlers, this needs a non-null handler, and a name
        /// made only of separators gives no pieces, so res[0] throws.
        /// </summary>
        public ComplexPropeditor(ECommandHandler cmh)
        {
            commander = cmh;
            InitializeComponent();

            categories.Items.Clear();
            foreach (Property item in commander.AllProperty)
            {
                string[] res = item.PropertyName.Split(new string[] { Texts.PathSeparator() }, StringSplitOptions.RemoveEmptyEntries);

                if (!categories.Items.Contains(res[0]))
                {
                    categories.Items.Add(res[0]);
                }
            }
        }

        /// <summary>
        /// The user selects a property
        /// </summary>
        /// <param name="sender">Object sender.</param>
        /// <param name="e">Selection changed event</param>
        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Nothing changes unless the property has a handler whose connection is open, so
            // otherwise the previous editors stay visible.
            if (e.AddedItems.Count > 0)
            {
                PropertyItem pi = e.AddedItems[0] as PropertyItem;

                if (pi == null)
                    return;
                if (pi.PropertyContent.commandHandler == null)
                    return;
                if (!(pi.PropertyContent.commandHandler.Connection_IsOpen()))
                    return;

                group.Items.Clear();
                parameterName.Text = string.Empty;

                // Properties flagged ptLargeArray get no editor at all.
                if ((pi.PropertyContent.PropertyType & Property.PropertyTypes.ptLargeArray) == 0x00)  //可显示属性
                {
                    // A null result from GetRawData leaves the panel empty, with no name shown.
                    byte[] RawStruct = pi.PropertyContent.GetRawData();

                    if (RawStruct != null)
                    {
                        parameterName.Text = pi.PropertyContent.PropertyName;

                        // An unset item size is taken as the whole value, so a plain integer gets
                        // one editor of RawStruct.Length bytes. The size is stored on the Property
                        // and kept for later selections.
                        if (pi.PropertyContent.DataItemSize == 0)
                            pi.PropertyContent.DataItemSize = RawStruct.Length;

                        // The three text flags are checked in this order, and only the first match
                        // adds an editor. The integer check below is separate, so a type with both
                        // text and integer flags gets two editors, and Set sends the bytes of
                        // both.
                        if ((pi.PropertyContent.PropertyType & Property.PropertyTypes.ptDependencyName) == Property.PropertyTypes.ptDependencyName)
                        {
                            group.Items.Add(
                            new PropertyEditorDN(RawStruct, pi.PropertyContent.PropertyName, commander.DepNames));
                        }

                        else if ((pi.PropertyContent.PropertyType & Property.PropertyTypes.ptLongString) == Property.PropertyTypes.ptLongString)
                        {
                            group.Items.Add(
                            new PropertyEditorLongString(RawStruct, pi.PropertyContent.PropertyName));
                        }
                        else if (((pi.PropertyContent.PropertyType & Property.PropertyTypes.ptString) == Property.PropertyTypes.ptString))
                        {
                            group.Items.Add(
                            new PropertyEditorString(RawStruct, pi.PropertyContent.PropertyName));
                        }

                        if ((pi.PropertyContent.PropertyType & Property.PropertyTypes.ptInt) == Property.PropertyTypes.ptInt)
                        {
                            if ((pi.PropertyContent.PropertyType & Property.PropertyTypes.ptArray) == Property.PropertyTypes.ptArray)
                            {
                                // The value is cut into DataItemSize slices, so 8 raw bytes with
                                // item size 2 give four editors labelled with indexes 0 to 3. The
                                // raw length must be a whole multiple of the item size; otherwise
                                // the last slice reads past the end and throws
                                // IndexOutOfRangeException.
                                for (int i = 0; i < RawStruct.Length;)
                                {
                                    byte[] tmp = new byte[pi.PropertyContent.DataItemSize];

                                    for (int j = 0; j < pi.PropertyContent.DataItemSize; j++)
                                    {
                                        tmp[j] = RawStruct[j + i];
                                    }

                                    group.Items.Add(new PropertyEditorInt(tmp, pi.PropertyContent.PropertyName + Texts.IndexOpen() + (i / pi.PropertyContent.DataItemSize).ToString() + Texts.CloseBracket()));
                                    i += pi.PropertyContent.DataItemSize;
                                }
                            }

                            else
                            {
                                group.Items.Add(new PropertyEditorInt(RawStruct, pi.PropertyContent.PropertyName));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists all properties
        /// </summary>
        /// <param name="sender">Object sender.</param>
        /// <param name="e">Routed event</param>
        private void Query_Click(object sender, RoutedEventArgs e)
        {
            // Lists every property regardless of the chosen category.
            parameters.Items.Clear();
            if (commander != null)
            {
                foreach (Property item in commander.AllProperty)
                {
                    parameters.Items.Add(new PropertyItem(item));
                }
            }
        }

        /// <summary>
        /// Writes the editors' bytes to the selected property
        /// </summary>
        /// <param name="sender">Object sender.</param>
        /// <param name="e">Routed event</param>
        private void SetParameter_Click(object sender, RoutedEventArgs e)
        {
            // The new value is the editors' bytes in list order, which for an integer array is
            // element order, so the layout that was read is rebuilt. foreach casts each list item
            // to IPropertyEditor, so every control placed in the list must implement it.
            PropertyItem pi = parameters.SelectedItem as PropertyItem;
            if (pi != null)
            {
                List<Byte> bytes = new List<Byte>();
                foreach (IPropertyEditor item in group.Items)
                {
                    foreach (byte k in item.GetByteArray())
                    {
                        bytes.Add(k);
                    }
                }
                // With no editors in the list, an empty array is written.
                pi.PropertyContent.SetRawData(bytes.ToArray<byte>());
            }
        }

        /// <summary>
        /// The user selects a category
        /// </summary>
        /// <param name="sender">Object sender.</param>
        /// <param name="e">Selection changed event</param>
        private void ListCategories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                string li = e.AddedItems[0] as string;

                parameters.Items.Clear();
                group.Items.Clear();
                parameterName.Text = string.Empty;

                if (commander != null)
                {
                    foreach (Property item in commander.AllProperty)
                    {
                        string[] res = item.PropertyName.Split(new string[] { Texts.PathSeparator() }, StringSplitOptions.RemoveEmptyEntries);

                        // Names are split the same way as in the constructor, but only two-part
                        // names are listed here. A category built from a longer name can therefore
                        // list none of that name's properties.
                        if (res.Length == 2)
                        {
                            if ((res[0].Equals(li)))
                            {
                                parameters.Items.Add(new PropertyItem(item));
                            }

                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// List item for one property
    /// </summary>
    public partial class PropertyItem
    {
        /// <summary>
        /// The property that the item shows
        /// </summary>
        public Property PropertyContent { get; set; }
    }

    /// <summary>
    /// An editor of one property value
    /// </summary>
    public interface IPropertyEditor
    {
        /// <summary>
        /// Returns the current value as bytes
        /// </summary>
        /// <returns></returns>
        byte[] GetByteArray();

        /// <summary>
        /// Returns the current value as text
        /// </summary>
        /// <returns></returns>
        string GetString();
    }

    /// <summary>
    /// Integer editor in decimal, hex and binary
    /// </summary>
    public partial class PropertyEditorInt : UserControl, IPropertyEditor
    {
        /// <summary>
        /// The edited value
        /// </summary>
        public UInt32 Val;

        /// <summary>
        /// Byte length of the value
        /// </summary>
        private int length;

        /// <summary>
        /// Property Name
        /// </summary>
        private string memberString;

        /// <summary>
        /// PropertyEditorInt constructor
        /// </summary>
        /// <param name="value">Parameters of the default content</param>
        /// <param name="nam">Property Name</param>
        public PropertyEditorInt(byte[] value, string nam)
        {
            InitializeComponent();

            // length fixes the parse limits, the binary width and the size returned by
            // GetByteArray, so the value written back is as long as the one read.
            length = value.Length;
            Val = 0;

            memberString = nam;

            // Bytes are little-endian, so {0x34, 0x12} gives 0x1234 (4660). Only four bytes fit in
            // Val, and with a longer array the higher bytes shift out.
            for (int i = length - 1; i > -1; i--)
            {
                Val <<= 8;
                Val += (value[i]);
            }

            group.Header = memberString;

            txtremaining.Text = Val.ToString();
            txtvalue.Text = Val.ToString(Texts.Hex());
            refresh();

            // Each handler parses its own box and, on success, rewrites the other views. The red
            // or green foreground shows whether the last edit was accepted.
            txtremaining.KeyUp += new KeyEventHandler(KeyUpRemaining);
            txtvalue.KeyUp += new KeyEventHandler(KeyUpValue);
            txtbinary.KeyUp += new KeyEventHandler(KeyUpBinary);
        }

        /// <summary>
        /// Shows Val in the binary box
        /// </summary>
        private void refresh()
        {
            txtbinary.Text = string.Empty;
            // Prints length*8 digits, most significant first, with leading zeros, so length 1 and
            // Val 5 give 00000101.
            for (int i = length * 8 - 1; i > -1; i--)
            {
                txtbinary.Text += ((Val >> i) & 1) == 1 ? Texts.one() : Texts.zero();
            }
        }

        /// <summary>
        /// Takes the value typed in the decimal box
        /// </summary>
        /// <param name="sender">Object sender</param>
        /// <param name="e">KeyEventArgs event</param>
        private void KeyUpRemaining(Object sender, KeyEventArgs e)
        {
            try
            {
                UInt32 temp = UInt32.Parse((sender as TextBox).Text);
                // The bound is computed in long so that length 4 still works, since (1<<32)-1 is
                // 0xFFFFFFFF. For length 1 the bound is 255, so 256 turns the box red and Val
                // keeps its old value; empty or non-numeric text fails the parse the same way.
                if (temp <= (uint)((1L << (length * 8)) - 1L))
                    Val = temp;
                else
                    throw (new Exception());
            }
            catch (System.Exception)
            {
                (sender as TextBox).Foreground = Brushes.Red;
                return;
            }
            txtvalue.Text = Val.ToString(Texts.Hex());
            refresh();
            (sender as TextBox).Foreground = Brushes.Green;
        }

        /// <summary>
        /// Takes the value typed in the hex box
        /// </summary>
        /// <param name="sender">Object sender</param>
        /// <param name="e">KeyEventArgs event</param>
        private void KeyUpValue(Object sender, KeyEventArgs e)
        {
            try
            {
                // HexNumber accepts hex digits only, so a 0x prefix or an empty box throws and the
                // text turns red.
                UInt32 temp = UInt32.Parse((sender as TextBox).Text, System.Globalization.NumberStyles.HexNumber);
                if (temp <= (uint)((1L << (length * 8)) - 1L))
                    Val = temp;
                else
                    throw (new Exception());
            }
            catch (System.Exception)
            {
                (sender as TextBox).Foreground = Brushes.Red;
                return;
            }
            txtremaining.Text = Val.ToString();
            refresh();
            (sender as TextBox).Foreground = Brushes.Green;
        }

        /// <summary>
        /// Takes the value typed in the binary box
        /// </summary>
        /// <param name="sender">Object sender</param>
        /// <param name="e">KeyEventArgs event</param>
        private void KeyUpBinary(Object sender, KeyEventArgs e)
        {
            // The width check counts UTF-8 bytes. A non-ASCII character encodes to bytes that are
            // neither '0' nor '1' and is rejected below.
            byte[] bytes = Encoding.UTF8.GetBytes((sender as TextBox).Text);

            if (bytes.Length > length * 8)
            {
                (sender as TextBox).Foreground = Brushes.Red;
                return;
            }

            // An emptied box is reset to zero, and Val becomes 0.
            if (bytes.Length == 0)
            {
                (sender as TextBox).Text = Texts.zero();
            }

            Val = 0;
            // Digits are read most significant first, so 101 gives 5. The binary box itself is not
            // reformatted, so shorter input keeps its typed width.
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] != '0' && bytes[i] != '1')
                {
                    (sender as TextBox).Foreground = Brushes.Red;
                    return;
                }
                bytes[i] -= (byte)'0';
                Val <<= 1;
                Val |= bytes[i];
            }

            txtremaining.Text = Val.ToString();
            txtvalue.Text = Val.ToString(Texts.Hex());
            (sender as TextBox).Foreground = Brushes.Green;
        }

        /// <summary>
        /// Writes Val back little-endian into exactly length bytes, the reverse of the constructor,
        /// so Val 0x1234 with length 2 gives {0x34, 0x12}.
        /// </summary>
        byte[] IPropertyEditor.GetByteArray()
        {
            byte[] result = new byte[length];
            for (int i = 0; i < length; i++)
                result[i] |= (byte)((Val >> (i * 8)) & 0xff);

            return result;
        }

        /// <summary>
        /// Returns the decimal form, as shown in the first box.
        /// </summary>
        public string GetString()
        {
            return Val.ToString();
        }
    }

    /// <summary>
    /// Dependency name editor: a combo box of the dependency names
    /// </summary>
    public partial class PropertyEditorDN : UserControl, IPropertyEditor
    {
        /// <summary>
        /// PropertyEditorDN constructor
        /// </summary>
        /// <param name="val">The value as read, zero-terminated text</param>
        /// <param name="nam">Property name</param>
        /// <param name="depNames">DepNames list</param>
        public PropertyEditorDN(byte[] val, string nam, string[] depNames)
        {
            InitializeComponent();

            List<byte> textBytes = new List<byte>();

            // The text stops at the first zero byte, and with no zero byte all bytes are used.
            foreach (byte b in val)
            {
                if (b == 0)
                    break;

                textBytes.Add(b);
            }

            // The dependency names become the choices, but the box is editable, so any text can be
            // entered.
            foreach (var depName in depNames)
            {
                Dropdown.Items.Add(depName);
            }

            group.Header = nam;

            if (textBytes.Count > 0)
            {
                Dropdown.Text = System.Text.Encoding.UTF8.GetString(textBytes.ToArray<byte>());
            }
            else
            {
                Dropdown.Text = string.Empty;
            }
        }

        public byte[] GetByteArray()
        {
            // The result is always 32 bytes. Text shorter than that is padded with zeros, so abc
            // gives 3 bytes and 29 zeros, and text of 32 bytes or more keeps the whole characters
            // within its first 31 bytes, so a terminator always follows.
            byte[] Result = System.Text.Encoding.UTF8.GetBytes(Dropdown.Text);

            if (Result.Length < 32)
            {
                List<byte> rest = new List<byte>();

                foreach (byte item in Result)
                    rest.Add(item);
                while (rest.Count < 32)
                    rest.Add(0x00);

                return rest.ToArray();
            }
            else
            {
                return PropertyEditorString.CutToField(Result, 32);
            }
        }

        public string GetString()
        {
            return Dropdown.Text;
        }

    }

    /// <summary>
    /// Long string type
    /// </summary>
    public partial class PropertyEditorLongString : UserControl, IPropertyEditor
    {
        /// <summary>
        /// Edit button: toggles the text box between editable and read-only
        /// </summary>
        /// <param name="sender">Object sender</param>
        /// <param name="e">RoutedEventArgs event</param>
        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between editable and read-only, with grey text marking the read-only state.
            if (TB_StrContent.IsReadOnly)
            {
                TB_StrContent.Foreground = Brushes.Black;
                TB_StrContent.IsReadOnly = false;
            }
            else
            {
                TB_StrContent.Foreground = Brushes.Gray;
                TB_StrContent.IsReadOnly = true;
            }
        }
    }

}
