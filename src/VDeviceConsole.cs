/*
 * Turns a text box into a terminal on an IConnection: typed commands go out as UTF-8 with a line
 * ending, and received bytes are shown as text. With a combo box, commands are typed there and
 * kept as a history while the text box is output only. Without one, the text box itself is
 * editable and Return sends its last line. Every received chunk goes through ProcessFilContent,
 * which handles two control bytes, appends the text and, while WaitForResponse runs, collects it
 * so the waiting thread can see the expected string arrive. The volatile waitfor flag is the only
 * signal between the receiving thread and the waiting one.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZenraTra
{
    /// <summary>
    /// A device terminal on a text box. It sends and shows text only.
    /// </summary>
    public class VDeviceConsole
    {
        /// <summary>
        /// Used to connect to the target terminal. This can be USB, RS232, TCP/IP, or a file.
        /// </summary>
        public IConnection Connect = null;

        /// <summary>
        /// Using this TextBox, terminals can display and edit your input and output
        /// </summary>
        private TextBox textbox = null;
        private ComboBox textcombox = null;
        private string inputstring = string.Empty;
        private string[] results = null;
        /// <summary>
        /// Set by WaitForResponse and cleared by ProcessFilContent on the receiving thread, or by
        /// WaitForResponse when the wait times out. It is volatile so the polling loop sees the
        /// change.
        /// </summary>
        private volatile bool waitfor = false;
        private string waitforWho = null;
        /// <summary>
        /// Text received since the wait started. It starts as null each time, and string
        /// concatenation treats null as empty.
        /// </summary>
        private string waitforResult = null;
        private EventDefinitions.OnReceive FromInterface = null;
        /// <summary>
        /// The handlers are kept in fields so Close can detach the same delegate instances.
        /// </summary>
        private KeyEventHandler CmdEventHandler = null;
        private KeyEventHandler CmdEventHandlerHistory = null;

        /// <summary>
        /// Constructor of the terminal.
        /// </summary>
        /// <param name="conn">Used to connect to the target terminal</param>
        /// <param name="cbox">Text box for the output, and for the input when combo is null</param>
        /// <param name="combo">Optional combo box for typed commands and their history</param>
        public VDeviceConsole(IConnection conn, TextBox cbox, ComboBox combo)
        {
            textbox = cbox;
            textcombox = combo;
            Connect = conn;
            FromInterface = this.ProcessFilContent;
            CmdEventHandler = this.TextBox_KeyDown;
            CmdEventHandlerHistory = this.CmdHistoryList_KeyDown;
            Connect.OnReceiveEvent += FromInterface;
            // In history mode the text box is switched to read-only directly here. The other
            // branch defers its changes through the box's dispatcher.
            if (combo != null)
            {
                textbox.IsReadOnly = true;
                textcombox.KeyDown += CmdEventHandlerHistory;
            }
            else
            {
                inputstring = string.Empty;
                textbox.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    textbox.IsReadOnly = false;
                    textbox.AcceptsReturn = true;
                    // PreviewKeyDown runs before the text box inserts the new line, so the handler
                    // still sees the command as the last line.
                    textbox.PreviewKeyDown += CmdEventHandler;
                }));
            }
        }

        /// <summary>
        /// Closes the terminal.
        /// </summary>
        public void Close()
        {
            // Detaches the receive and keyboard handlers added by the constructor; either control
            // may be null.
            Connect.OnReceiveEvent -= FromInterface;
            if (textcombox != null)
            {
                textcombox.KeyDown -= CmdEventHandlerHistory;
            }
            if (textbox != null)
            {
                textbox.PreviewKeyDown -= CmdEventHandler;
            }
        }

        /// <summary>
        /// Sends the last line of the text box when Return is pressed.
        /// </summary>
        /// <param name="sender">Object type sender.</param>
        /// <param name="e">Key event.</param>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // The key is not marked handled, so the text box still inserts the line break after
            // the command is sent.
            if (e.Key == Key.Return && Connect != null)
            {
                // Only the last line is sent. That is the line being typed, since output is always
                // appended at the end.
                inputstring = (sender as TextBox).GetLineText((sender as TextBox).LineCount - 1);

                // Text before the first Texts.Prompt separator is dropped, and later pieces are
                // joined without it, so A<s>B<s>C, with <s> the separator, sends BC. Empty pieces
                // are removed, so a line that starts with the separator gives one piece and is
                // sent whole, separator included.
                results = inputstring.Split(new string[] { Texts.Prompt() }, StringSplitOptions.RemoveEmptyEntries);
                if (results.Count() > 1)
                {
                    inputstring = string.Empty;
                    for (int i = 1; i < results.Count(); i++)
                    {
                        inputstring += results[i];
                    }
                }
                // Send the command with a line ending
                Connect.Send(inputstring + Texts.LineEnd());
            }
        }

        /// <summary>
        /// Sends the combo box text when Return is pressed and keeps it in the history.
        /// </summary>
        /// <param name="sender">Object type sender.</param>
        /// <param name="e">Key event.</param>
        private void CmdHistoryList_KeyDown(object sender, KeyEventArgs e)
        {
            // Empty entries are ignored. The sent text joins the history list only once however
            // often it is repeated, and the box is cleared for the next command.
            if ((e.Key == Key.Return) && ((sender as ComboBox).Text.Length > 0))
            {
                if (Connect != null)
                {
                    Connect.Send((sender as ComboBox).Text + Texts.LineEnd());
                }
                if (!(sender as ComboBox).Items.Contains((sender as ComboBox).Text))
                {
                    (sender as ComboBox).Items.Add((sender as ComboBox).Text);
                }
                (sender as ComboBox).Text = string.Empty;
            }
        }

        /// <summary>
        /// This function appends the given data to the textbox.
        /// </summary>
        /// <param name="data">The data received from interface.</param>
        /// <param name="size">The size of the received data.</param>
        private void ReceiveFromInterface(byte[] data, int size)
        {
            if (textbox != null)
            {
                // Invoke runs the append on the text box's thread and blocks the receiving thread
                // until it is done.
                textbox.Dispatcher.Invoke(
                new Action(() =>
                {
                    textbox.AppendText(Encoding.UTF8.GetString(data, 0, size));
                    int txtlength = textbox.Text.Length;
                    // Keeps the box bounded: past 5120 characters the oldest text is removed so
                    // that 4096 remain, e.g. 6000 characters lose the first 1904. Replacing the
                    // selection works on a read-only box too and leaves the clipboard alone.
                    if (txtlength > 5120)
                    {
                        int cutpos = txtlength - 4096;
                        textbox.Select(0, cutpos);
                        textbox.SelectedText = string.Empty;
                    }
                    // scroll it automatically
                    if (textbox.SelectionLength == 0)
                    {
                        // Scrolling is skipped while the user has a selection, so reading or
                        // copying earlier output is not disturbed. After a trim the removal leaves
                        // no selection, so scrolling happens.
                        textbox.ScrollToEnd();
                    }
                }));
            }
        }

        /// <summary>
        /// This function clears the terminal.
        /// </summary>
        private void ClearScreen()
        {
            if (textbox != null)
            {
                textbox.Dispatcher.Invoke(new Action(ClearText));
            }
        }

        /// <summary>
        /// Cleans each chunk before display, rewriting bytes in the received array itself rather
        /// than in a copy. Byte 12 splits the chunk: what came before it is appended, the screen is
        /// cleared and collection restarts. For the bytes a, b, 12, c, d, the box ends up holding
        /// only cd.
        /// </summary>
        private void ProcessFilContent(byte[] data, int size)
        {
            byte[] processdata = new byte[size];
            int processsize = 0;
            for (int i = 0; i < size; i++)
            {
                // Byte 3 is shown as byte 10.
                if (data[i] == 3)
                {
                    data[i] = 10;
                }
                if (data[i] != 12)
                {
                    processdata[processsize++] = data[i];
                }
                else
                {
                    this.ReceiveFromInterface(processdata, processsize);
                    this.ClearScreen();
                    processsize = 0;
                }
            }

            this.ReceiveFromInterface(processdata, processsize);

            // Only the text after the chunk's last byte 12 counts toward the wait. The match is
            // made on the end of everything collected since the wait began, so a reply split over
            // several chunks is still found.
            if (waitfor)
            {
                waitforResult += Encoding.UTF8.GetString(processdata, 0, processsize);
                if (waitforResult.EndsWith(waitforWho))
                {
                    waitfor = false;
                }
            }
        }

        /// <summary>
        /// Waits up to the given number of milliseconds for received text to end with the given
        /// string.
        /// </summary>
        /// <param name="what">The string to wait for.</param>
        /// <param name="timeout">The time out period; false is returned when it passes first.</param>
        public bool WaitForResponse(string what, int timeout)
        {
            // Polls every 10 ms for up to timeout/10 + 1 rounds, so a timeout of 1000 allows 101
            // sleeps, about 1.01 s. Only data processed after waitfor is set counts, so text that
            // arrived before the call is not matched.
            int count = 0;

            // The target is set before the flag, so the receiving thread never matches a null
            // target.
            waitforWho = what;
            waitfor = true;

            do
            {
                if (waitfor == false)
                {
                    break;
                }
                // ProcessFilContent calls Dispatcher.Invoke before it checks the wait. Sleeping
                // here on the text box's own thread therefore stops incoming data from being
                // processed until the wait ends.
                System.Threading.Thread.Sleep(10);
                count++;
            } while (count <= timeout / 10);
            //大概10ms一次，100次则是1000ms，也就是1秒
            // waitfor being false means ProcessFilContent saw the expected ending within the time
            // allowed. A wait that timed out is ended here too, before the target is cleared, so
            // later data is not matched against a null target.
            bool received = (waitfor == false);
            waitfor = false;
            waitforWho = null;
            waitforResult = null;

            if (received)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Clears the content of the text box.
        /// </summary>
        private void ClearText()
        {
            textbox.Clear();
        }
    }
}
