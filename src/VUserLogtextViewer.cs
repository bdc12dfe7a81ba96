/*
 * Shows received text from the connection behind a VDeviceConsole in a second text box, one record
 * at a time, where a record ends with Texts.Terminator. Incoming chunks are decoded as UTF-8 and
 * collected in recContent until a terminator appears. Each complete record is then passed through
 * the filter and nfilter lists, and anything left is appended on the UI thread. Filter strings are
 * matched in the form Texts.FilterOpen + item + Texts.FilterClose. With a null source no handler
 * is attached and no text box is kept, so nothing is ever shown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Text;
using System.Windows.Shell;
using System.Windows;

namespace ZenraTra
{
    /// <summary>
    /// Viewer of the user log: shows the received records that pass the filters
    /// </summary>
    public class VUserLogtextViewer
    {
        /// <summary>
        /// The console whose connection feeds this viewer
        /// </summary>
        private VDeviceConsole connect = null;
        /// <summary>
        /// With a filter, the filter condition data will not show
        /// </summary>
        private List<string> filter = null;
        /// <summary>
        /// Only with the filter condition is met, the data can be shown.
        /// </summary>
        private List<string> nfilter = null;

        /// <summary>
        /// The text box that shows the records
        /// </summary>
        private TextBox textbox = null;
        /// <summary>
        /// Level of the content that may be shown, as given to the constructor
        /// </summary>
        private int level = 0;
        /// <summary>
        /// Received text not yet ended by a terminator
        /// </summary>
        private string recContent = string.Empty;
        /// <summary>
        /// Keeps the first bytes of a UTF-8 character that a chunk cut off until the next chunk
        /// completes it.
        /// </summary>
        private Decoder utf8 = Encoding.UTF8.GetDecoder();

        /// <summary>
        /// VUserLogtextViewer 构造函数
        /// </summary>
        /// <param name="source">需要建立的VConsole（已经连接上目标端的）</param>
        /// <param name="textb">输出打印用的TextBox</param>
        /// <param name="level">定义能够显示内容的等级</param>
        public VUserLogtextViewer(VDeviceConsole source, TextBox textb, int level)
        {
            // The handler goes on the console's underlying connection, so this viewer receives the
            // same raw chunks as the console, separately from it.
            connect = source;
            if (connect != null)
            {
                connect.Connect.OnReceiveEvent += ReceiveFromInterfaceToView;
                textbox = textb;
                this.level = level;
            }
            recContent = string.Empty;
            filter = new List<string>();
            nfilter = new List<string>();
        }

        /// <summary>
        /// 追加一个过滤条件，所有满足条件的都不会显示
        /// </summary>
        /// <param name="filter">过滤字符串</param>
        public void AddFilter(string filter)
        {
            this.filter.Add(filter);
        }

        /// <summary>
        /// 追加一个限制条件，所有满足条件的才会显示
        /// </summary>
        /// <param name="filter">限定字符串</param>
        public void AddNFilter(string filter)
        {
            this.nfilter.Add(filter);
        }

        /// <summary>
        /// 删除一个过滤条件，此过滤条件将失效。
        /// </summary>
        /// <param name="filter">过滤字符串</param>
        public void RemoveFilter(string filter)
        {
            // List.Remove drops only the first equal entry, so a string added twice stays active
            // after one removal. nfilter entries are removed only by ClearFilters.
            this.filter.Remove(filter);
        }

        /// <summary>
        /// 清空所有过滤、限定条件
        /// </summary>
        public void ClearFilters()
        {
            this.filter.Clear();
            this.nfilter.Clear();
        }

        private void ReceiveFromInterfaceToView(byte[] data, int size)
        {
            string tempStore = string.Empty;

            if (textbox != null)
            {
                // The decoder carries a multi-byte UTF-8 character split between chunks over to
                // the next chunk.
                char[] chars = new char[utf8.GetCharCount(data, 0, size)];
                utf8.GetChars(data, 0, size, chars, 0);
                recContent += new string(chars);

                // split by ";", means receive one ACE node at a time
                if (recContent.Contains(Texts.Terminator()))
                {
                    // Empty pieces are dropped. A buffer holding only terminators gives no pieces
                    // and is cleared, and a leading terminator is lost.
                    string[] arrayRes = recContent.Split(new string[] { Texts.Terminator() }, StringSplitOptions.RemoveEmptyEntries);

                    if (arrayRes != null)
                    {
                        if (arrayRes.Length == 0) //;
                            recContent = string.Empty;
                        else            //多了不管，少了继续接收，再拼
                        {
                            // Only the first record is handled per call, and its terminator is put
                            // back for display.
                            arrayRes[0] += Texts.Terminator();
                            tempStore = string.Empty;

                            // With filters set, a record is shown only if it contains a bracketed
                            // filter item, and then everything up to the first Texts.CloseBracket
                            // is removed. A record P<s>Q<s>R, with <s> being CloseBracket, shows as
                            // QR plus the terminator. A record with no matching item, or with no
                            // CloseBracket, shows nothing. With no filters the whole record is
                            // kept.
                            if (filter.Count > 0)
                            {
                                foreach (string item in filter)
                                {
                                    if (arrayRes[0].Contains(Texts.FilterOpen() + item + Texts.FilterClose()))
                                    {
                                        string[] tempArrayRes = arrayRes[0].Split(new string[] { Texts.CloseBracket() }, StringSplitOptions.RemoveEmptyEntries);
                                        if (tempArrayRes.Length < 2)
                                            break;
                                        for (int i = 1; i < tempArrayRes.Length; i++)
                                            tempStore += tempArrayRes[i];
                                        break;
                                    }
                                }
                            }
                            else
                                tempStore = arrayRes[0];

                            // nfilter entries hide a record: if the kept text contains a bracketed
                            // nfilter item, it is dropped. Whenever any nfilter entry exists,
                            // records without a Texts.CloseBracket are dropped too. This runs after
                            // the filter step, so it can remove what that step kept.
                            if (nfilter.Count > 0)      //必须满足的条件比不满足的条件“优先级”高
                            {
                                string[] tempArrayRes = arrayRes[0].Split(new string[] { Texts.CloseBracket() }, StringSplitOptions.RemoveEmptyEntries);
                                if (tempArrayRes.Length >= 2)     //要求具有"MODULE.COMMAND"的才进行这样的处理（比如不能有这样的 "I like 001"）
                                {
                                    foreach (string item in nfilter)
                                    {
                                        if (tempStore.Contains(Texts.FilterOpen() + item + Texts.FilterClose()))
                                        {
                                            tempStore = string.Empty;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    tempStore = string.Empty;
                                }
                            }
                        }
                    }
                    else		//----不会有其它的情况
                        recContent = string.Empty;

                    if (tempStore.Length > 0)
                    {
                        // BeginInvoke queues the append on the UI thread without blocking the
                        // receiver. The lambda uses this call's own tempStore.
                        textbox.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            textbox.AppendText(tempStore);
                            // scroll it automatically
                            if (textbox.SelectionLength == 0)
                            {
                                textbox.ScrollToEnd();
                            }
                            tempStore = string.Empty;
                        }));
                    }

                    // The pieces after the first are joined back with their terminators, and the
                    // complete records among them are shown by running this handler again on no
                    // new data. With T as the terminator, receiving aTbTc shows a and b and keeps
                    // c, which is joined with later text into the next record.
                    if (arrayRes != null)
                    {
                        if (arrayRes.Length >= 1)
                        {
                            string ending = recContent.EndsWith(Texts.Terminator()) ? Texts.Terminator() : string.Empty;
                            recContent = string.Join(Texts.Terminator(), arrayRes, 1, arrayRes.Length - 1) + ending;
                            if (recContent.Contains(Texts.Terminator()))
                                ReceiveFromInterfaceToView(data, 0);
                        }
                    }
                }
            }
        }
    }
}
