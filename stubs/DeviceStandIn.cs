/*
 * Stand-in for the embedded device at the far end of the link, which this machine lacks; it is not
 * the real device. It answers each frame that ECommandHandler sends, synchronously on
 * OnReceiveEvent, with a reply that ECommandHandler accepts: "{" code "," hex payload "," CRC "}",
 * the code being the command before its first comma. Its creator gives it its LIST entries
 * ("name|[0xTYPE][0xSIZE]"); it keeps each value as SIZE bytes, zero at first, and the device-type
 * property holds this class's name. The settings properties keep one text per key in either
 * layout that UserSettingPropItem uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZenraTra.Stubs
{
    /// <summary>
    /// Device stand-in that stores its properties in memory
    /// </summary>
    public class DeviceStandIn : LoopbackConnection
    {
        #region private fields
        private readonly string[] entries;
        private readonly Dictionary<string, byte[]> values = new Dictionary<string, byte[]>();
        /// <summary>
        /// Settings text by key, and the key that the last selection named.
        /// </summary>
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        private string selectedKey = string.Empty;
        #endregion

        #region constructors
        public DeviceStandIn(params string[] entries)
        {
            this.entries = entries;
            foreach (var entry in entries)
            {
                var parts = entry.Split(new string[] { "|", "[0x", "]" }, StringSplitOptions.RemoveEmptyEntries);
                values[parts[0]] = new byte[Int32.Parse(parts[2], NumberStyles.HexNumber)];
            }
            if (values.ContainsKey(DeviceProperty.DeviceType))
                Store(DeviceProperty.DeviceType, 0, Encoding.UTF8.GetBytes(GetType().Name));
        }
        #endregion

        #region Connection
        /// <summary>
        /// Takes one frame "{GET " [receiver ","] command ",GET " hex payload "}" CRC "\r" and
        /// answers it.
        /// </summary>
        public override void Send(byte[] msg)
        {
            var frame = Encoding.UTF8.GetString(msg);
            var end = frame.IndexOf('}');
            if (!IsOpen || !frame.StartsWith("{GET ") || end < 0)
                return;
            UInt16 crc;
            if (!UInt16.TryParse(frame.Substring(end + 1).Trim(), NumberStyles.HexNumber, null, out crc) ||
                crc != ConnectionTools.CRC16(frame.Substring(0, end + 1), 0))
            {
                Reply("ER", Encoding.UTF8.GetBytes("CRC error"));
                return;
            }
            var body = frame.Substring(5, end - 5);
            var split = body.LastIndexOf(",GET ");
            var command = body.Substring(0, split);
            if (!command.StartsWith("GET ") && !command.StartsWith("PUT ") && !command.StartsWith("LIST "))
                command = command.Substring(command.IndexOf(',') + 1);
            var hex = body.Substring(split + 5);
            var data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = Byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);

            var code = command.Split(',')[0];
            try
            {
                Reply(code, Execute(command, data));
            }
            catch (KeyNotFoundException)
            {
                Reply("ER", Encoding.UTF8.GetBytes("Unknown property in " + command));
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Runs LIST, GET or PUT and gives the reply payload.
        /// </summary>
        private byte[] Execute(string command, byte[] data)
        {
            if (command.StartsWith("LIST "))
                return Encoding.UTF8.GetBytes(String.Join("\r", entries));

            var verb = command.Substring(0, 4);
            var target = command.Substring(4).TrimStart('.').Replace("\\LargeProperties\\", string.Empty);
            var parts = target.Split(',');
            var name = parts[0];
            var offset = parts.Length > 1 ? Int32.Parse(parts[1], NumberStyles.HexNumber) : -1;
            var value = values[name];

            if (verb == "PUT ")
            {
                // A write without an offset replaces the whole value.
                if (offset < 0)
                    Array.Clear(value, 0, value.Length);
                var count = Store(name, Math.Max(offset, 0), data);
                Written(name);
                return BitConverter.GetBytes(count);
            }

            Reading(name);
            if (offset < 0)
                return (byte[])value.Clone();
            var len = Math.Max(0, Math.Min(128, value.Length - offset));
            var chunk = new byte[len];
            if (len > 0)
                Array.Copy(value, offset, chunk, 0, len);
            return chunk;
        }

        /// <summary>
        /// Copies data into the value at offset, never past its size, and gives the count stored.
        /// </summary>
        private int Store(string name, int offset, byte[] data)
        {
            var value = values[name];
            var count = Math.Max(0, Math.Min(data.Length, value.Length - offset));
            if (count > 0)
                Array.Copy(data, 0, value, offset, count);
            return count;
        }

        /// <summary>
        /// The value's text up to its first zero byte.
        /// </summary>
        private string TextOf(string name)
        {
            var value = values[name];
            var zero = Array.IndexOf<byte>(value, 0);
            return Encoding.UTF8.GetString(value, 0, zero < 0 ? value.Length : zero);
        }

        /// <summary>
        /// A written settings property selects a key, sets the selected key's text, or sets a
        /// "key=value" line.
        /// </summary>
        private void Written(string name)
        {
            switch (name)
            {
                case "settings/line_edit":
                case "settings/idToPath":
                    selectedKey = TextOf(name);
                    break;
                case "settings/line_read":
                case "settings/idKeys":
                    settings[selectedKey] = TextOf(name);
                    break;
                case "settings/curKeyFW":
                    var line = TextOf(name).TrimEnd('\r', '\n');
                    var eq = line.IndexOf('=');
                    if (eq > 0)
                        settings[line.Substring(0, eq)] = line.Substring(eq + 1);
                    break;
            }
        }

        /// <summary>
        /// A settings property that is read holds the selected key's text.
        /// </summary>
        private void Reading(string name)
        {
            if (name != "settings/line_read" && name != "settings/idKeys")
                return;
            string text;
            settings.TryGetValue(selectedKey, out text);
            Array.Clear(values[name], 0, values[name].Length);
            Store(name, 0, Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        /// <summary>
        /// Sends "{" code "," hex "," CRC "}", the CRC taken over the text before ",CRC}".
        /// </summary>
        private void Reply(string code, byte[] payload)
        {
            var text = new StringBuilder("{" + code + ",");
            foreach (byte b in payload)
                text.Append(b.ToString("X2"));
            var reply = text + "," + ConnectionTools.CRC16(text.ToString(), 0).ToString("X4") + "}";
            var bytes = Encoding.UTF8.GetBytes(reply);
            base.Send(bytes);
        }
        #endregion
    }
}
