/*
 * Runs a text command protocol with a connected device and exposes the device's settings as
 * objects. ECommandHandler turns each command into a brace-framed line with a hex payload and a
 * CRC, and sends it. It then polls two flags that its receive callback sets, until a matching
 * reply arrives or the tries run out. Start sends LIST, builds one Property per well-formed entry,
 * and indexes the properties by name, by group prefix and by dependency-capability flag. Property
 * turns its reads and writes into GET and PUT commands on that shared handler, sends large data in
 * chunks, and runs file copies on a worker thread that drives a WPF progress bar.
 * UserSettingPropItem reaches grouped settings through pairs of Properties, and ConnectionBridge
 * relays bytes between two links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.IO;


namespace ZenraTra
{
    /// <summary>
    /// One device setting built from a LIST entry; every read and write goes through the shared
    /// ECommandHandler, and the file-copy fields are overwritten by each new copy call, so an
    /// instance tracks only its latest copy.
    /// </summary>
    public class Property : IProperty
    {
        #region private fields
        private Thread threadWorker;
        /// <summary>
        /// Opened by SetPropertyFromFile or SavePropertyToFile and closed by the worker thread when
        /// the copy ends or fails.
        /// </summary>
        private Stream destStream; // file
        private ProgressBar progress;
        #endregion

        #region public fields
        /// <summary>
        /// Text before the "|" in the LIST entry; it is also the suffix after ".." in every GET and
        /// PUT this property sends.
        /// </summary>
        public string PropertyName;
        /// <summary>
        /// Full hex type word: the high 16 bits become DataItemSize and the low 16 bits become the
        /// PropertyTypes flags.
        /// </summary>
        public Int32 typeID;
        /// <summary>
        /// Total byte size from the entry's last hex field; it bounds SetRawData, SetStringData,
        /// SetIntData, SetPartial and both file copies.
        /// </summary>
        public int DataSize;        
        public Int32 DataItemSize;
        public readonly Boolean IsArrayType;
        public readonly Boolean IsLargeDataContent;
        public ECommandHandler commandHandler;
        #endregion

        #region public enums
        /// <summary>
        /// Bits combine freely; every test in this code masks one flag and compares the result with
        /// that flag.
        /// </summary>
        [Flags]
        public enum PropertyTypes : UInt32
        {
            ptReadOnly=0x1,
            ptIsDependencyCapability=0x2,
            ptDependencyName=0x4,
            ptInt=0x8,
            ptSigned=0x10,
            ptArray=0x20,
            ptLargeArray = 0x40,
            ptString=0x80,
            ptLongString=0x100,
        }
        #endregion

        #region public members
        public PropertyTypes PropertyType;

        #endregion

        #region constructors&destructors
        /// <summary>
        /// The entry is split on "|", "[0x" and "]". For example, "volume|[0x00020018][0x2]" gives
        /// "volume", "00020018" and "2", so typeID is 0x00020018, DataItemSize is 2, PropertyType
        /// is ptInt|ptSigned and DataSize is 2. Any other part count leaves every field at its
        /// default, and a hex field that fails to parse leaves 0.
        /// </summary>
        public Property(string name, ECommandHandler cmh)
        {
            var parts = name.Split(new string[] { "|", "[0x", "]" }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 3)
            {
                commandHandler = cmh;
                Int32.TryParse(parts[1], System.Globalization.NumberStyles.HexNumber, null, out typeID);
                Int32.TryParse(parts[2], System.Globalization.NumberStyles.HexNumber, null, out DataSize);
                PropertyName = parts[0];
                DataItemSize = ((typeID >> 16) & 0xFFFF);
                PropertyType = (PropertyTypes)(typeID & 0xFFFF);
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Appends a zero terminator and sends the whole UTF-8 text in one PUT to the
        /// "..\LargeProperties\" path, without checking DataSize. For example, "ab" goes out as 61
        /// 62 00.
        /// </summary>
        private bool SendLargeString(string data)
        {	
            var bytes = Encoding.UTF8.GetBytes(data);
            var rawdata = new byte[bytes.Length + 1];
            for (int j = 0; j < bytes.Length; j++)
            {
                rawdata[j] = bytes[j];
            }
            rawdata[rawdata.Length - 1] = 0;
            BtResponse resp = new BtResponse();
            if (commandHandler.SendCommand("PUT ..\\LargeProperties\\" + PropertyName, rawdata, 2000,4,out resp))
            {
                return true;
            }
            return false;
        }

        #endregion

        #region public methods
        /// <summary>
        /// Returns a boxed int, or null when the property is not ptInt or the read fails.
        /// </summary>
        public object GetIntData()
        {
            if ((PropertyType & PropertyTypes.ptInt) == PropertyTypes.ptInt)
            {
                int tmp = 0;
                byte[] response = GetRawData();
                if (response != null)
                {
                    // Reassembles the bytes little-endian by walking from the last byte back to
                    // the first and shifting 8 bits per step, so {0x34, 0x12} yields 0x1234. With
                    // more than four bytes only the first four survive the shifts, and a reply of
                    // 10 or more bytes skips the loop and returns 0.
                    if(response.Length<10)
                    for (int i = response.Length - 1; i > -1; i--)
                    {
                        tmp <<= 8;
                        tmp += response[i];
                    }
                    // A signed value of one to three bytes is sign-extended, so {0xFF} gives -1.
                    if ((PropertyType & PropertyTypes.ptSigned) == PropertyTypes.ptSigned && response.Length < 4)
                        tmp = (tmp << (32 - 8 * response.Length)) >> (32 - 8 * response.Length);
                    return tmp;
                }
            }
            return null;
        }

        /// <summary>
        /// One GET without an offset; the result is the reply payload already decoded from hex, or
        /// null when SendCommand fails.
        /// </summary>
        public byte[] GetRawData()
        {
            BtResponse resp = new BtResponse();
            if (commandHandler.SendCommand("GET .." + PropertyName, null, 2000, 4, out resp))
            {
                return resp.UserParams;
            }
            return null;
        }

        /// <summary>
        /// Accepts only a buffer of exactly DataSize bytes; any other length shows a message box
        /// and returns false. Once the length matches, it returns what SendCommand reports.
        /// </summary>
        public Boolean SetRawData(byte[] data)
        {
            if (data.Length == DataSize)
            {
                BtResponse resp = new BtResponse();
                // Long strings send only the bytes up to the first zero, plus a terminator. For
                // example, "hi\0\0..." goes out as 68 69 00, and a buffer without a zero goes out
                // whole with a terminator after it. When the first byte is already zero, zIndex is
                // bumped to 1 and the two bytes data[0] and 0 are sent.
                if ((PropertyType & PropertyTypes.ptLongString) == PropertyTypes.ptLongString)
                {
                    int zIndex = Array.IndexOf<byte>(data, 0);
                    if (zIndex < 0) zIndex = data.Length;
                    if (zIndex == 0) zIndex = 1;
                    byte[] subData = new byte[zIndex+1];
                    Array.Copy(data, subData, zIndex);
                    subData[zIndex] = 0;
                    return commandHandler.SendCommand("PUT .." + PropertyName, subData, 2000, 4, out resp);
                }
                return commandHandler.SendCommand("PUT .." + PropertyName, data, 2000, 4, out resp);

            }
            MessageBox.Show("Setting Raw Data Error");
            return false;
        }

        /// <summary>
        /// Long strings take the separate LargeProperties path. Other text must be strictly shorter
        /// than DataSize so that at least one zero byte remains. The buffer is zero-padded to
        /// DataSize: with DataSize 8, "abc" goes out as 61 62 63 00 00 00 00 00, and an 8-byte text
        /// is rejected with a message box.
        /// </summary>
        public Boolean SetStringData(string data)
        {
            if ((PropertyType & PropertyTypes.ptLongString) == PropertyTypes.ptLongString)
                return SendLargeString(data);

            var arr = new byte[DataSize];
            var msg = Encoding.UTF8.GetBytes(data);
            if (msg.Length < arr.Length)
            {
                for (int i = 0; i < msg.Length; i++)
                {
                    arr[i] = msg[i];
                }
                arr[DataSize - 1] = 0;

                BtResponse resp = new BtResponse();

                if(commandHandler.SendCommand("PUT .." + PropertyName, arr,2000,4,out resp))
                    return true;
            }
            else
                MessageBox.Show("Error Message's Length out of range.");
            return false;
        }

        /// <summary>
        /// Long strings are read in 32-byte windows at offsets 0, 32, …, 480, so at most 512 bytes
        /// are read. Each full window adds its text up to its first zero byte. Windows that come
        /// back shorter than 32 bytes are skipped, but the loop goes on to the next offset.
        /// </summary>
        public string GetStringData()
        {
            string tmp = string.Empty;
            if ((PropertyType & PropertyTypes.ptLongString) == PropertyTypes.ptLongString)
            {
                tmp = string.Empty;
                for (int i = 0; i < 512; i += 32)
                {
                    var buff = GetPartial(i, 32);
                    if (buff != null && buff.Length == 32)
                    {
                        var end = Array.IndexOf<byte>(buff, 0);
                        var str = Encoding.UTF8.GetString(buff, 0, end < 0 ? buff.Length : end);
                        tmp += str;
                        // Only a zero in the window's last byte ends the read; a zero earlier in
                        // the window ends that window's text but the next window is still fetched.
                        if (buff[31] == 0) break;
                    }
                }
            }
            else
            {
                // Short strings are one raw read, decoded up to the first zero byte, or whole when
                // there is none; a failed read leaves the text empty.
                var response = GetRawData();
                if (response != null)
                {
                    var end = Array.IndexOf<byte>(response, 0);
                    tmp = Encoding.UTF8.GetString(response, 0, end < 0 ? response.Length : end);
                }
            }
            return tmp;
        }

        /// <summary>
        /// Writes DataSize bytes little-endian, with byte i taken from bits 8i to 8i+7. For
        /// example, 0x1234 with DataSize 2 goes out as {0x34, 0x12}.
        /// </summary>
        public Boolean SetIntData(int data)
        {
            if ((PropertyType & PropertyTypes.ptInt) == PropertyTypes.ptInt)
            {
                var arr = new byte[DataSize];
                for (int i = 0; i < arr.Length; i++)
                {
                    arr[i] = (byte)((data >> (i * 8)) & 0xFF);
                }

                BtResponse resp = new BtResponse();

                if (commandHandler.SendCommand("PUT .." + PropertyName, arr, 2000, 4, out resp))
                    return true;
            }
            else
                MessageBox.Show("Error Message's Length out of range.");
            return false;
        }

        /// <summary>
        /// Writes data at offset pos in PUTs of at most 128 bytes. Each PUT is addressed as
        /// "name,XXXXXXXX", with the absolute offset as 8 hex digits, and writing stops at
        /// DataSize. It returns how many bytes were sent before the first failed command. For
        /// example, with DataSize 300, pos 100 and 250 bytes, it sends 128 bytes at 0x64 and 72
        /// bytes at 0xE4, and returns 200.
        /// </summary>
        public int SetPartial(byte[] data, int pos)
        {
            BtResponse resp = new BtResponse();
            List<byte> tmp = new List<byte>();
            var index = 0;
            var cnt = 0;
            // Empty data, or pos at or past DataSize, sends nothing and returns 0.
            while (index < data.Length && index + pos < DataSize)
            {
                tmp.Clear();
                cnt = 0;
                for (int i = 0; i < 128; i++)
                {
                    if (i + index >= data.Length) break;
                    if (i + index + pos >= DataSize) break;

                    tmp.Add(data[index + i]);
                }
                cnt = tmp.Count;
                if (!commandHandler.SendCommand("PUT .." + PropertyName + "," + (pos + index).ToString("X8"), tmp.ToArray(), 2000, 4, out resp))
                {
                    return index;
                }
                index += cnt;
            }
            return index;
        }

        /// <summary>
        /// Collects reply bytes until len bytes are gathered, a command fails or a reply is empty;
        /// the result can therefore be shorter than len.
        /// </summary>
        public byte[] GetPartial(int pos, int len)
        {
            var tmp = new List<byte>();
            var resp = new BtResponse();
            for (int i = 0; i < len; )
            {
                if (!commandHandler.SendCommand("GET .." + PropertyName + "," + (pos + i).ToString("X8"), null, 2000, 4, out resp))
                    break;
                if (resp.UserParams.Length == 0) break;
                for (int k = 0; k < resp.UserParams.Length; k++)
                {
                    if (i + k >= len) break;
                    tmp.Add(resp.UserParams[k]);
                }
                // The counter advances by the whole reply, and bytes beyond len are dropped. For
                // example, with len 32 and two 20-byte replies, it keeps 20 + 12 bytes.
                i += resp.UserParams.Length;
            }
            return tmp.ToArray();
        }

        /// <summary>
        /// Returns as soon as the upload thread starts, not when the copy finishes.
        /// </summary>
        public Boolean LoadFromFile(string fname, ProgressBar pb)
        {
            return SetPropertyFromFile(this.PropertyName, fname, pb);
        }

        /// <summary>
        /// Returns as soon as the download thread starts; the file is complete only when
        /// GetFileWorker closes it.
        /// </summary>
        public Boolean SaveToFile(string fname, ProgressBar pb)
        {
            return SavePropertyToFile(this.PropertyName, fname, pb);
        }

        public Boolean SetPropertyFromFile(string propertyName, string fname, ProgressBar pb)
        {
            // FileMode.Open throws when the file does not exist, so a missing file raises an
            // exception here rather than returning false.
            destStream = new FileStream(fname, FileMode.Open);

            if (destStream != null)
            {
                this.progress = pb;
                this.threadWorker = new Thread(SetFileWorker);
                this.threadWorker.Start();
                return true;
            }

            return false;
        }

        public Boolean SavePropertyToFile(string propertyName, string fname, ProgressBar pb)
        {
            // FileMode.CreateNew throws when the file already exists, so an existing file is never
            // overwritten.
            destStream = new FileStream(fname, FileMode.CreateNew);

            if (destStream != null)
            {
                this.progress = pb;
                this.threadWorker = new Thread(GetFileWorker);
                this.threadWorker.Start();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs on the worker thread, so every progress bar change is marshalled through
        /// Dispatcher.BeginInvoke, because WPF controls belong to the UI thread.
        /// </summary>
        private void SetFileWorker()
        {
            BtResponse resp = new BtResponse();

            // Copies no more than the device can hold. For example, DataSize 4096 with a 1000-byte
            // file gives size 1000.
            int size = this.DataSize < (int)destStream.Length ? this.DataSize : (int)destStream.Length;

            if (this.progress != null)
            {
                this.progress.Dispatcher.BeginInvoke(
                    new Action(delegate()
                {
                    this.progress.Maximum = size;
                    this.progress.Minimum = 0.0;

                }));


            }

            int index = 0;

            while (index < size)
            {
                // A block never reaches past size, so a larger file is not written beyond DataSize.
                byte[] data = new byte[128];
                int len = destStream.Read(data, 0, Math.Min(128, size - index));
                if (len == 0) break;  // EOF

                List<byte> toSend = new List<byte>();

                for (int i = 0; i < len; i++)
                {
                    toSend.Add(data[i]);
                }

                // Each 128-byte block is PUT at the current device offset, given as 8 hex digits.
                if (!commandHandler.SendCommand("PUT .." + PropertyName + "," + index.ToString("X8"), toSend.ToArray(), 2000, 4, out resp))
                {
                    destStream.Close();
                    MessageBox.Show("Error put " + PropertyName + " @0x" + index.ToString());
                    // Aborting its own thread raises ThreadAbortException here, so nothing after
                    // this call runs on this path.
                    this.threadWorker.Abort();
                }
                else
                {
                    // get actualy writen count from device
                    if (resp.UserparamCount == sizeof(int))
                    {
                        int cnt = 0;
                        for (int i = resp.UserparamCount - 1; i > -1; i--)
                        {
                            cnt <<= 8;
                            cnt += resp.UserParams[i];
                        }
                        // A zero count would leave index unchanged forever, so the copy stops here
                        // instead.
                        if (cnt == 0)
                        {
                            MessageBox.Show("Transition not completed");
                            break;
                        }

                        // adjust the index to the (actualy) writen count, and read on from there,
                        // so bytes the device did not take are sent again in the next block
                        index += cnt;
                        destStream.Position = index;

                        // update the progress bar
                        if (this.progress != null)
                        {
                            this.progress.Dispatcher.BeginInvoke(
                                new Action(delegate()
                                {
                                    progress.Value = index;
                                }));
                        }
                    }
                    else
                    {
                        MessageBox.Show("Size error!");
                        this.destStream.Close();
                        this.threadWorker.Abort();
                        break;
                    }
                }
            }

            // Resets the bar to empty when the loop ends; the stream is closed afterwards.
            if (this.progress != null)
            {
                this.progress.Dispatcher.BeginInvoke(
                    new Action(delegate()
                {
                    progress.Value = progress.Minimum;
                }));
            }
            destStream.Close();
        }

        /// <summary>
        /// Runs on the worker thread and requests data at successive offsets. Each reply is written
        /// to the file whole, and the offset advances by its byte count. The loop stops once the
        /// offset reaches DataSize or the device sends an empty reply.
        /// </summary>
        private void GetFileWorker()
        {
            BtResponse resp = new BtResponse();
            if (this.progress != null)
            {
                this.progress.Dispatcher.BeginInvoke(
                    new Action(delegate()
                    {
                        this.progress.Maximum = this.DataSize;
                        this.progress.Minimum = 0.0;
                    }));
            }

            int index = 0;

            while (index < this.DataSize)
            {
                if (!commandHandler.SendCommand("GET .." + PropertyName + "," + index.ToString("X8"),null, 2000, 4, out resp))
                {
                    destStream.Close();
                    MessageBox.Show("Error get " + PropertyName + " @0x" + index.ToString());
                    // Aborting its own thread ends the copy here; the stream was already closed
                    // above.
                    this.threadWorker.Abort();
                }
                else
                {
                    if (resp.UserparamCount == 0) break;
                    
                    destStream.Write(resp.UserParams, 0, resp.UserparamCount);

                    index += resp.UserparamCount;

                    // update the progress bar
                    if (this.progress != null)
                    {
                        this.progress.Dispatcher.BeginInvoke(
                            new Action(delegate()
                            {
                                progress.Value = index;
                            }));
                    }
                }
            }

            if (this.progress != null)
            {
                this.progress.Dispatcher.BeginInvoke(
                    new Action(delegate()
                    {
                        progress.Value = progress.Minimum;
                    }));
            }
            destStream.Close();
        }

        #endregion
    }

    /// <summary>
    /// Holds one parsed reply: RespCode is the first field inside the braces, and UserParams holds
    /// the payload decoded from hex, with UserparamCount bytes.
    /// </summary>
    public class BtResponse
    {

        public string RespCode;
        public string SenderID;
        public string TargetID;
        public Int32 UserparamCount;
        public byte[] UserParams;

        public BtResponse()
        {
            RespCode = string.Empty;
            SenderID = string.Empty;
            TargetID = string.Empty;
            UserparamCount = 0;
        }

        /// <summary>
        /// Clears the text fields and the count before each retry; UserParams keeps its old array
        /// until ParseMessage replaces it.
        /// </summary>
        internal void Renew()
        {
            RespCode = string.Empty;
            SenderID = string.Empty;
            TargetID = string.Empty;
            UserparamCount = 0;
        }
    }
    /// <summary>
    /// Owns the receive callback on the connection. The callback assembles replies in inputMsg and
    /// raises flags that SendCommand polls, and sync_send keeps one exchange in flight because all
    /// exchanges share that buffer. Start must succeed before the property tables exist.
    /// </summary>
    public class ECommandHandler : IDisposable
    {
        #region public delegates
        public delegate void OnErrorEventhandler(ECommandHandler e, string message);
        #endregion

        #region private fields
        /// <summary>
        /// When non-empty, inserted after the command prefix in every outgoing frame, followed by a
        /// comma.
        /// </summary>
        private string receiverID;
        private IConnection conn;
        /// <summary>
        /// Set to 1 by ReceiveMessage, written with VolatileWrite, when a complete frame of more
        /// than 3 bytes has arrived; SendCommand reads it with VolatileRead.
        /// </summary>
        private byte recPacketCompleted;
        /// <summary>
        /// Set to 1 by ReceiveMessage when a closing brace ends a frame of 3 bytes or fewer.
        /// </summary>
        private byte errorReceived;
        /// <summary>
        /// Write position in inputMsg; when a frame completes, it is also the frame length handed
        /// to ParseMessage.
        /// </summary>
        private int recsize;
        /// <summary>
        /// 16 KB frame buffer shared by the receive callback and SendCommand; a longer frame is
        /// discarded.
        /// </summary>
        private byte[] inputMsg;
        /// <summary>
        /// Last accepted reply; GetPropertyString reads the LIST result from it.
        /// </summary>
        private BtResponse recdResponse;
        private string ID;
        private EventDefinitions.OnReceive cb;
        #endregion

        #region public fields
        // Names for dependency capability properties
        public String[] ProperyGroupNames;
        // All properties
        public Property[] AllProperty;
        // Dependency capability properties
        public Property[] DepCapProperties;
        // Dependency Names
        public String[] DepNames;
        /// <summary>
        /// Null until Start succeeds, and GetPropertyRawData changes behaviour on that null.
        /// </summary>
        public Dictionary<string, Property> PropDictionary;
        /// <summary>
        /// Maps each group name to every property whose name starts with it.
        /// </summary>
        public Dictionary<string, List<Property>> PropGroups;
        #endregion

        #region public events
        /// <summary>
        /// Plain delegate fields, called through ReportError only when a handler is attached.
        /// </summary>
        public OnErrorEventhandler OnError;
        public OnErrorEventhandler OnDisconnected;
        #endregion

        #region public methods
        /// <summary>
        /// Sends LIST through Initialization and then builds the lookup tables. If Initialization
        /// fails, the receive callback is detached and the connection closed. Dictionary.Add throws
        /// when two entries share a name.
        /// </summary>
        public void Start()
        {
            // initialize part, get property tables
            if (Initialization())
            {
                var depCaps = new List<Property>();
                var depNames = new List<string>();
                PropDictionary = new Dictionary<string, Property>();
                PropGroups = new Dictionary<string, List<Property>>();
                foreach (var item in this.AllProperty)
                {
                    PropDictionary.Add(item.PropertyName, item);
                    if ((item.PropertyType & Property.PropertyTypes.ptIsDependencyCapability) == Property.PropertyTypes.ptIsDependencyCapability)
                    {
                        depCaps.Add(item);
                        depNames.Add(item.PropertyName);
                    }
                }
                // Grouping tests only the name prefix. For example, group "io" collects "io/x" and
                // also "ioext/y" if such a property exists.
                foreach (var group in this.ProperyGroupNames)
                {
                    PropGroups.Add(group, new List<Property>());
                    foreach (var item in this.AllProperty)
                    {
                        if (item.PropertyName.StartsWith(group))
                            PropGroups[group].Add(item);
                    }
                }

                this.DepCapProperties = depCaps.ToArray();
                this.DepNames = depNames.ToArray();
            }

            else
            {
                conn.OnReceiveEvent -= cb;
                conn.Close();
            }
        }

        /// <summary>
        /// Returns the reply text up to its first zero byte; a reply with no zero byte gives an
        /// empty string, and a failed read gives "Unknown".
        /// </summary>
        public string GetConnectedDeviceType()
        {
            var type = string.Empty;
            var resp = GetPropertyRawData(DeviceProperty.DeviceType);
            if (resp != null)
            {
                for (int i = 0; i < resp.Length; i++)
                {
                    if (resp[i] == 0)
                    {
                        type = Encoding.UTF8.GetString(resp, 0, i);
                        break;
                    }
                }
            }
            else
                type = "Unknown";
            return type;
        }
        #endregion

        #region constructors
        /// <summary>
        /// Held for the whole send-and-wait exchange, so concurrent callers queue instead of
        /// overwriting each other's flags and reply buffer.
        /// </summary>
        private object sync_send = new Object();
        /// <summary>
        /// Subscribes to the connection's receive event only when it is already open, and throws
        /// otherwise; a null target becomes an empty receiver id.
        /// </summary>
        public ECommandHandler(IConnection conn, string id, string target)
        {
            this.ID = id;
            if (target == null) this.receiverID = string.Empty;
            else this.receiverID = target;
            this.recsize = 0;
            this.inputMsg = new byte[1024 * 16];

            this.conn = conn;
            if (this.conn.IsOpen)
            {
                cb = new EventDefinitions.OnReceive(ReceiveMessage);
                this.conn.OnReceiveEvent += cb;
            }
            else
                throw new Exception("Connection does not open");
        }

        private void ReportError(string message)
        {
            if (this.OnError != null)
                OnError(this, message);
        }
        #endregion

        #region public methods
        public bool Connection_IsOpen()
        {
            return conn.IsOpen;
        }

        /// <summary>
        /// The LIST reply payload is text split on CR, comma and LF, one Property per piece that
        /// parses; a piece that does not split into name, type and size is dropped. Group
        /// names are the part before the slash of names that have exactly one slash:
        /// "settings/path" adds "settings", while "a/b/c" adds nothing. It succeeds only when at
        /// least one group and one property exist.
        /// </summary>
        private bool Initialization()
        {
            var resp = new BtResponse();
            if (SendCommand("LIST ..", null, 1000, 4, out resp))
            {
                // parse result message and create properties array
                var parts = GetPropertyString();
                var allProp = new List<Property>();
                var propGrp = new List<string>();

                foreach (var part in parts)
                {
                    allProp.Add(new Property(part, this));
                }

                this.AllProperty = allProp.Where(p => p.PropertyName != null).ToArray();

                foreach (var prop in this.AllProperty)
                {
                    var tmp = prop.PropertyName.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                    if (tmp.Length == 2)
                    {
                        if (!propGrp.Contains(tmp[0]))
                            propGrp.Add(tmp[0]);
                    }
                }

                this.ProperyGroupNames = propGrp.ToArray();

                if (propGrp.Count > 0 && allProp.Count > 0)
                    return true;

                ReportError("Something wrong on initialization");
                return false;
            }
            MessageBox.Show("Connected failed");
            return false;
        }

        /// <summary>
        /// Expects a frame such as "{GET ..volume,0A00,CCCC}": the response code, an optional hex
        /// payload, and a 4-digit hex CRC. With only two fields, the second is taken as the CRC and
        /// the payload is empty. A frame that does not start with '{' and end with '}' leaves
        /// RespCode empty.
        /// </summary>
        private bool ParseMessage(byte[] buff, int size, ref BtResponse response)
        {
            var encoder = System.Text.Encoding.UTF8;
            recPacketCompleted = 0;
            errorReceived = 0;
            try
            {
                if (buff[0] == 123 && buff[size - 1] == 125)
                {        // starts with { ends with }

                    // seperating data
                    string parts, userParam, crc;
                    if (size > 4)
                    {
                        var subs = encoder.GetString(buff, 0, size).Split(new string[] { "{", ",", "}", "\r" }, StringSplitOptions.RemoveEmptyEntries);
                        parts = subs[0];
                        if (subs.Length == 3)
                        {
                            userParam = subs[1];
                            crc = subs[2];
                        }
                        else if (subs.Length == 2)
                        {
                            userParam = string.Empty;
                            crc = subs[1];
                        }
                        else
                            return false;
                    }
                    else return false;

                    var userParamBytes = encoder.GetBytes(userParam);
                    var culture = System.Globalization.CultureInfo.InvariantCulture;
                    var style = System.Globalization.NumberStyles.HexNumber;
                    int temp;
                    // Two hex characters make one byte, so "0A00" gives {0x0A, 0x00}. A pair that
                    // fails to parse becomes 0, and an odd trailing character is ignored.
                    response.UserParams = new byte[userParamBytes.Length / 2];
                    response.UserparamCount = userParamBytes.Length / 2;

                    try
                    {
                        for (int i = 0; i < userParamBytes.Length - 1; i += 2)
                        {
                            byte[] tmp = new byte[] { userParamBytes[i], userParamBytes[i + 1] };
                            Int32.TryParse(encoder.GetString(tmp), style, culture, out temp);
                            response.UserParams[i / 2] = (byte)temp;
                        }
                    }
                    catch (Exception exp)
                    {
                        ReportError(exp.Message);
                        return false;
                    }
                    // CRC recalculation

                    try
                    {
                        Int32 r_crc = 0;
                        // Hashes everything except the last 6 bytes, which are the comma, four CRC
                        // digits and closing brace; for "{GET,0A,CCCC}" that leaves "{GET,0A". A
                        // mismatch is only reported, and parsing goes on.
                        byte[] toCrc = new byte[size - 6];
                        Int32.TryParse(crc, style, culture, out r_crc);
                        for (int i = 0; i < size - 6; i++)
                        {
                            toCrc[i] = buff[i];
                        }
                        var msgcrc = ConnectionTools.CRC16(encoder.GetString(toCrc), 0);
                        if (msgcrc != r_crc)
                        {
                            ReportError("CRC check failed");
                        }
                    }
                    catch (Exception err)
                    {
                        ReportError(err.Message);
                        return false;
                    }
                    response.RespCode = parts;
                }

            }
            catch (Exception err)
            {
                ReportError(err.Message);
                return false;
            }
            if (recPacketCompleted != 1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Connection callback; the recsize parameter limits how many bytes of buff are valid and
        /// shadows the field. The field this.recsize persists between calls, so a frame can arrive
        /// split over several callbacks.
        /// </summary>
        private void ReceiveMessage(byte[] buff, int recsize)
        {
            foreach (byte b in buff)
            {
                if (recsize == 0) break;
                recsize--;

                // An opening brace always restarts the buffer, so any partial frame before it is
                // dropped.
                if (b == 0x7B)  // new message
                {
                    this.recsize = 0; // reset the buffer index
                }

                inputMsg[this.recsize++] = b;
                if (this.recsize >= this.inputMsg.Length)
                {
                    // invalid message
                    this.recsize = 0;	// reset
                    return;
                }

                // The method returns at the closing brace, so any bytes after it in the same chunk
                // are not stored.
                if (b == 0x7D)	// end of message, check for CRC
                {
                    // Safe index: the overflow check above guarantees this.recsize is still inside
                    // the buffer.
                    inputMsg[this.recsize] = 0;	// message end for checking -> is it longer than 4 byte?
                    if(this.recsize>3)
                        Thread.VolatileWrite(ref this.recPacketCompleted, 1);
                    else
                    {
                        ReportError("msg error");
                        Thread.VolatileWrite(ref this.errorReceived, 1);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Returns an empty string for every length, so it adds nothing to the frame.
        /// </summary>
        private string GenResponse(int p)
        {
            return string.Empty;
        }
        /// <summary>
        /// Traced for command "LIST .." with no receiver and no data, the frame is "{GET LIST
        /// ..,GET }", followed by four hex CRC digits computed over that whole text and a CR.
        /// Payload bytes become two uppercase hex digits each, placed after the second "GET ".
        /// </summary>
        private string GenMessage(string command, byte[] rawdata)
        {
            var tmsg = "{";	// return message

            tmsg += "GET ";
            if (this.receiverID.Length > 0)
            {
                tmsg += this.receiverID;
                tmsg += ",";
            }
            tmsg += command;
            tmsg += ",";
            if (rawdata != null)
                tmsg += GenResponse(rawdata.Length);
            else
                tmsg += GenResponse(0);
            tmsg += "GET ";
            if (rawdata != null)
            {
                foreach (byte b in rawdata)
                {
                    tmsg += b.ToString("X2");
                }
            }
            tmsg += "}";

            //crc calculation
            tmsg += ConnectionTools.CRC16(tmsg, 0).ToString("X4");
            tmsg += "\r";
            return tmsg;
        }

        /// <summary>
        /// Makes up to tcnt tries. Each try sends the frame and then polls about once per
        /// millisecond for up to tout checks, so tout roughly bounds the wait in milliseconds. A
        /// reply is accepted when its code equals the command text before the first comma: "GET
        /// ..volume,00000080" expects code "GET ..volume". An "ER" reply shows its payload and ends
        /// the retries, and any other code starts the next try.
        /// </summary>
        public bool SendCommand(string command, byte[] userParams, int tout, int tcnt, out BtResponse resp)
        {
            bool success = false;
            lock (sync_send)
            {
                var send = GenMessage(command, userParams);

                var reqParts = command.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                resp = new BtResponse();

                for (int i = 0; i < tcnt; i++)
                {
                    if (success) break;
                    // The flags are cleared before sending, so a completion left over from an
                    // earlier frame is not taken as this reply.
                    recPacketCompleted = 0;
                    errorReceived = 0;
                    resp.Renew();
                    conn.Send(send);

                    for (int j = 0; j < tout; j++)
                    {
                        if (Thread.VolatileRead(ref errorReceived) == 1)
                        {
                            MessageBox.Show("Invalid message");
                            break;
                        }
                        if (Thread.VolatileRead(ref recPacketCompleted) == 1)
                        {
                            break;
                        }
                        Thread.Sleep(1);
                    }
                    // Checked again after the wait, because a reply can land between the last poll
                    // and the end of the loop.
                    if (Thread.VolatileRead(ref recPacketCompleted) == 1)
                    {
                        this.ParseMessage(this.inputMsg, this.recsize, ref resp);
                        if (resp.RespCode == reqParts[0])
                        {
                            this.recdResponse = resp;
                            success = true;
                            break;
                        }
                        else if (resp.RespCode == "ER")
                        {
                            ReportError("ERROR CODE: " + Encoding.UTF8.GetString(resp.UserParams));
                            MessageBox.Show("ERROR: " + command + Encoding.UTF8.GetString(resp.UserParams));
                            break;
                        }
                    }
                }
            }

            // Reported outside the lock, after all tries are spent or an error reply ended them.
            if (!success)
            {
                this.ReportError("No respond to " + command + " back");
            }
            return success;
        }

        /// <summary>
        /// Same exchange, with the parsed reply discarded.
        /// </summary>
        public bool SendCommand(string command, byte[] userParams, int timeout, int trycount)
         {
            var resp = new BtResponse();   
            return this.SendCommand(command, userParams, timeout, trycount, out resp);             
        }
 
            
        /// <summary>
        /// Reads recdResponse, so the result is the LIST entries only if called right after the
        /// LIST exchange and before any other command succeeds.
        /// </summary>
        private string[] GetPropertyString()
        {
            return Encoding.UTF8.GetString(this.recdResponse.UserParams).Split(new string[] { "\r", ",", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Before Start has built PropDictionary, any name is sent with 2 tries; afterwards, only
        /// known names are sent, with 4 tries, and unknown names return null without contacting the
        /// device.
        /// </summary>
        public byte[] GetPropertyRawData(string propertyName)
        {
            var resp = new BtResponse();
            var timeout = 1000;
            var tryCount = 2;
            if (this.PropDictionary != null)
            {
                if (this.PropDictionary.ContainsKey(propertyName))
                {
                    timeout = 1000;
                    tryCount = 4;
                }
                else
                    return null;
            }

            if (SendCommand("GET .." + propertyName, null, timeout, tryCount, out resp))
            {
                return resp.UserParams;
            }
            return null;
        }

        /// <summary>
        /// Requires PropDictionary from Start; an unknown name is reported and then raises an
        /// exception instead of returning false.
        /// </summary>
        public bool SetPropertyRawData(string propertyName, byte[] data)
        {

            if (this.PropDictionary.ContainsKey(propertyName))
            {
                if (this.SendCommand("PUT .." + propertyName, data, 2000, 4))
                {
                    return true;
                }
                ReportError("No respond to property set back");
                return false;
            }
            ReportError("No property " + propertyName);
            throw new Exception("There is no property_" + propertyName);
        }
        #endregion

        #region IDispose
        /// <summary>
        /// Detaches the receive callback before closing, so no further bytes reach ReceiveMessage
        /// during shutdown.
        /// </summary>
        public void Dispose()
        {
            this.conn.OnReceiveEvent -= this.cb;
            this.conn.Close();
            if (this.PropGroups != null)
            {
                this.PropGroups.Clear();
                this.PropGroups = null;
            }
            if (this.PropDictionary != null)
            {
                this.PropDictionary.Clear();
                this.PropDictionary = null;
            }
        }

        #endregion

    }

    /// <summary>
    /// A user setting addressed as "family/key". It reaches the device through one of two property
    /// layouts, chosen in the constructor by which settings properties the device listed.
    /// </summary>
    public class UserSettingPropItem : IProperty
    {
        #region public fields

        public Int32 accesLevel;
        public string family;
        public string key;
        public string fullKey;
        public string CurrentValue;
        #endregion

        #region private fields

        // DataBase 
        private Property userScreenPath;
        // Family
        private Property familyList_editing_line;
        // Family Path
        private Property familyList_line_read;
        // Keys after family
        private Property familyContent_key_list;
        // Set
        private Property familyContent_set_item_kvp;
        // Get
        private Property familyContent_cur_item_kvp;
        #endregion

        #region constructors&destructors

        /// <summary>
        /// The key must split into exactly two parts on "/": "audio/gain" gives family "audio" and
        /// key "gain", while "a/b/c" throws. The first layout needs path, idToPath and idKeys, with
        /// curKeyFW optional; the second needs path, line_edit and line_read. If neither is present
        /// it throws, and a null handler leaves every property null.
        /// </summary>
        public UserSettingPropItem(string key, ECommandHandler cmh)
        {
            this.fullKey = key;
            var parts = fullKey.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                this.family = parts[0];
                this.key = parts[1];
            }
            else throw new Exception("Wrong Format");


            if (cmh != null)
            {
                if (cmh.PropDictionary.ContainsKey("settings/path") &&
                    cmh.PropDictionary.ContainsKey("settings/idToPath") &&
                    cmh.PropDictionary.ContainsKey("settings/idKeys"))
                {
                    userScreenPath = cmh.PropDictionary["settings/path"];
                    familyList_editing_line = null;
                    familyList_line_read = null;

                    familyContent_key_list = cmh.PropDictionary["settings/idToPath"];
                    familyContent_cur_item_kvp = cmh.PropDictionary["settings/idKeys"];
                    if (cmh.PropDictionary.ContainsKey("settings/curKeyFW"))
                    {
                        familyContent_set_item_kvp = cmh.PropDictionary["settings/curKeyFW"];
                    }
                }
                else if (cmh.PropDictionary.ContainsKey("settings/path") &&
                         cmh.PropDictionary.ContainsKey("settings/line_edit") &&
                         cmh.PropDictionary.ContainsKey("settings/line_read"))
                {
                    userScreenPath = cmh.PropDictionary["settings/path"];
                    familyList_editing_line = cmh.PropDictionary["settings/line_edit"];
                    familyList_line_read = cmh.PropDictionary["settings/line_read"];

                    familyContent_key_list = null;
                    familyContent_cur_item_kvp = null;
                    familyContent_set_item_kvp = null;
                }
                else throw new Exception("Wrong ");
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Returns true only when the read produced non-empty text.
        /// </summary>
        public Boolean Refresh()
        {
            CurrentValue = GetStringData();
            if (CurrentValue != string.Empty) return true;
            return false;
        }

        /// <summary>
        /// First layout only: it selects "fullKey/key" by writing it to idToPath and then reads the
        /// value from idKeys. Without that layout it returns an empty string.
        /// </summary>
        public string GetSubContentByKey(string key, bool refresh)
        {
            string val = string.Empty;
            if (this.familyContent_key_list != null && this.familyContent_cur_item_kvp != null)
            {
                this.familyContent_key_list.SetStringData(this.fullKey + "/" + key);
                val = this.familyContent_cur_item_kvp.GetStringData();
            }

            return val;
        }

        /// <summary>
        /// Prefers the curKeyFW property, sending one "fullKey/key=value" line; fullKey
        /// "audio/gain", key "max" and value "10" give "audio/gain/max=10\n". Otherwise it selects
        /// the key through idToPath and writes the value to idKeys. With neither available it
        /// returns false.
        /// </summary>
        public Boolean SetSubContentByKey(string key, string val)
        {
            var res = false;
            if (this.familyContent_set_item_kvp != null)
            {
                res = this.familyContent_set_item_kvp.SetStringData(this.fullKey + "/" + key + "=" + val + "\n");
            }
            else if (this.familyContent_key_list != null && this.familyContent_cur_item_kvp != null)
            {
                this.familyContent_key_list.SetStringData(this.fullKey + "/" + key);
                res = this.familyContent_cur_item_kvp.SetStringData(val);
            }

            return res;
        }

        #endregion

        #region IProperty Interface implementations

        public Object GetIntData()
        {
            throw new NotSupportedException();
        }

        public byte[] GetRawData()
        {
            throw new NotSupportedException();
        }

        public bool SetRawData(byte[] data)
        {
            throw new NotSupportedException();

        }

        /// <summary>
        /// Uses the second layout's line_edit and line_read properties: it selects "family/key" and
        /// then writes the value. The &amp;&amp; skips the value write when the selection fails.
        /// Without that layout it returns false.
        /// </summary>
        public Boolean SetStringData(string data)
        {
            return this.familyList_editing_line != null &&
                this.familyList_editing_line.SetStringData(this.family + "/" + this.key) &&
                this.familyList_line_read.SetStringData(data);
        }

        /// <summary>
        /// Selects "family/key" through line_edit and reads the result from line_read; a failed
        /// selection, or the first layout, gives an empty string.
        /// </summary>
        public string GetStringData()
        {
            if (this.familyList_editing_line != null && this.familyList_editing_line.SetStringData(this.family + "/" + this.key))
            {
                return this.familyList_line_read.GetStringData();
            }
            return string.Empty;
        }

        public Boolean SetIntData(int data)
        {
            throw new NotSupportedException();
        }

        public int SetPartial(byte[] data, int pos)
        {
            throw new NotSupportedException();
        }

        public byte[] GetPartial(int pos, int len)
        {
            throw new NotSupportedException();
        }

        public Boolean LoadFromFile(string fname, ProgressBar pb)
        {
            throw new NotSupportedException();
        }

        public Boolean SaveToFile(string fname, ProgressBar pb)
        {
            throw new NotSupportedException();
        }

        public Boolean SetPropertyFromFile(string propertyName, string fname, ProgressBar pb)
        {
            throw new NotSupportedException();
        }

        public Boolean SavePropertyToFile(string propertyName, string fname, ProgressBar pb)
        {
            throw new NotSupportedException();
        }

        #endregion
    }


    /// <summary>
    /// Relays traffic both ways between two links, and lets observers see each direction through
    /// Rec1 and Rec2.
    /// </summary>
    public class ConnectionBridge
    {

        private IConnection conn1;
        private IConnection conn2;


        public event EventDefinitions.OnReceive Rec1;
        public event EventDefinitions.OnReceive Rec2;

        public ConnectionBridge(IConnection c1, IConnection c2)
        {
            this.conn1 = c1;
            this.conn2 = c2;
            // Copies the first l bytes before any handler runs. The handlers get the original
            // buffer, but the other link receives the copy made beforehand.
            this.conn1.OnReceiveEvent += (b, l) =>
            {
                var tmp = new byte[l];
                Array.Copy(b, tmp, l);
                if (this.Rec1 != null)
                    this.Rec1(b, l);
                this.conn2.Send(tmp);
            };

            this.conn2.OnReceiveEvent += (b, l) =>
            {
                var tmp = new byte[l];
                Array.Copy(b, tmp, l);
                if (this.Rec2 != null)
                    this.Rec2(b, l);
                this.conn1.Send(tmp);
            };
        }
    }

    /// <summary>
    /// Common base for links; every link is treated as a slot type unless a subclass overrides
    /// IsSlotType.
    /// </summary>
    public abstract class Connection : IConnection
    {
        #region public properties
        public abstract bool IsOpen { get; }
        public abstract string Name { get; }
        #endregion

        #region public methods

        public abstract void Send(byte[] msg);

        public abstract void Send(string msg);

        public abstract Boolean Open();

        public abstract void Close();

        public abstract event EventDefinitions.OnReceive OnReceiveEvent;

        public IConnection AddChildSlot(ushort ID)
        {
            return new Slot(ID, this);
        }

        public IConnection AddChildSlot(ushort ID, TextBox tb)
        {
            return new Slot(ID, this, tb);
        }

        public virtual Boolean IsSlotType { get { return true; } }

        #endregion
    }
    
    public abstract class NativeConnection : Connection
    {       
        /// <summary>
        /// Sends "U", then the data, then "}" as three separate sends on the same link.
        /// </summary>
        private void prepareMessage(byte[] data)
        {
            this.Send("U");
            this.Send(data);
            this.Send("}");
        }
        #region public properties
        public override bool IsSlotType { get { return false; } }
        #endregion
    }

    /// <summary>
    /// Names of the properties that every device lists
    /// </summary>
    public static class DeviceProperty
    {
        /// <summary>
        /// The property whose value is the device's type, as zero-terminated text
        /// </summary>
        public const string DeviceType = "DeviceType";
    }

    public class EventDefinitions
    {
        /// <summary>
        /// msg may be longer than the data received; len is the count of valid bytes, and the
        /// handlers in this code use it as the limit.
        /// </summary>
        public delegate void OnReceive(byte[] msg, int len);
    }
}
