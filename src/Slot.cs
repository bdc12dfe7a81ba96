/*
 * Carries messages for one numbered channel over a shared connection, using fixed 24-byte packets.
 * Each packet is a 6-byte header (two marker bytes, a command index, the data length, and the
 * channel id low byte then high byte), then 16 data bytes padded with zeros, then a CRC16 of the
 * first 22 bytes sent low byte first. Send splits a message into such packets under a lock shared
 * by every slot, so different slots' packets do not interleave on the shared link. Incoming bytes
 * pass through a 24-byte sliding window, and when it holds a packet for this channel with a valid
 * checksum, the packet's data is raised on the slot's own OnReceiveEvent.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Controls;

namespace ZenraTra
{
    /// <summary>
    /// Defines a slot function class
    /// </summary>
    public class Slot : Connection, IDisposable
    {
        /// <summary>
        /// Lock shared by all slots while sending
        /// </summary>
        private static readonly object lockslot = new object();

        /// <summary>
        /// Slot connection channel Id
        /// </summary>
        private ushort SlotChannelId = 0;

        /// <summary>
        /// The shared link that carries this slot's packets
        /// </summary>
        private IConnection connection = null;

        /// <summary>
        /// The textbox is used to display all information in the slot buffer
        /// </summary>
        private TextBox spy = null;

        /// <summary>
        /// Command index
        /// </summary>
        private byte CmdIndex = 0;

        /// <summary>
        /// Receive window of one packet
        /// </summary>
        private byte[] slBuffer = new byte[24];

        /// <summary>
        /// Handler that feeds the shared link's bytes into Polling
        /// </summary>
        private EventDefinitions.OnReceive SlotPollingEvent = null;

        /// <summary>
        /// Default construct of the Slot
        /// </summary>
        /// <param name="Id">Slot Id</param>
        /// <param name="conn">The shared link</param>
        public Slot(UInt16 Id, IConnection conn)
        {
            SlotChannelId = Id;
            CmdIndex = 0x00;
            slBuffer = new byte[24];
            connection = conn;
            spy = null;
            // The delegate is kept in a field so that Close and Dispose can remove exactly the
            // handler added on the next line. It binds to the (byte[], int) Polling overload,
            // which is the one matching the receive event.
            SlotPollingEvent = this.Polling;
            connection.OnReceiveEvent += SlotPollingEvent;
        }

        /// <summary>
        /// Construct method of the Slot
        /// </summary>
        /// <param name="Id">Slot Id</param>
        /// <param name="conn">The shared link</param>
        /// <param name="spy">Spy textbox instance</param>
        public Slot(UInt16 Id, IConnection conn, TextBox spy)
        {
            SlotChannelId = Id;
            CmdIndex = 0x00;
            slBuffer = new byte[24];
            connection = conn;
            // The spy box is optional. With the other constructor it stays null, and received
            // packets are not echoed.
            this.spy = spy;
            SlotPollingEvent = this.Polling;
            connection.OnReceiveEvent += SlotPollingEvent;
        }

        /// <summary>
        /// Receives one byte from the shared link
        /// </summary>
        /// <param name="readbyte">One byte data from receive buffer</param>
        /// <returns></returns>         
        private byte[] Polling(byte readbyte)
        {
            UInt16 crc = 0;

            // Shifts the window left by one so the newest byte lands in the last slot. Every
            // received byte therefore yields a new 24-byte candidate, and a packet is recognised
            // as soon as its last CRC byte arrives.
            for (int i = 0; i < 23; i++)
                slBuffer[i] = slBuffer[i + 1];

            slBuffer[23] = readbyte;

            // Header check: the two markers, this channel's id and a length that fits the data
            // area; the command index is not checked.
            if ((slBuffer[0] == 0xF0) && (slBuffer[1] == 0xFE) &&
                 (slBuffer[4] == (byte)(SlotChannelId & 0xFF)) &&
                 (slBuffer[3] <= 16) && (slBuffer[5] == (byte)((SlotChannelId >> 8) & 0xFF)))
            {
                // Every window that passes the header test is echoed, including windows whose
                // checksum then fails below.
                if (spy != null)
                {
                    //Append the received data byte to the spybox
                    string spystring = String.Empty;
                    for (int i = 0; i < 24; i++)
                        spystring = spystring + slBuffer[i].ToString(Texts.ByteHex()) + Texts.ByteSeparator();
                    // BeginInvoke queues the append on the text box's dispatcher thread, so the
                    // receive path never waits for the UI. The string is built beforehand so the
                    // queued action does not read the window after it has shifted.
                    spy.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        spy.AppendText(spystring + Texts.LineEnd());
                        // scroll it automatically
                        spy.ScrollToEnd();
                    }));
                }

                // The header test above caps this length at 16, the size of the data area, so the
                // copy below stays inside the window.
                byte count = slBuffer[3];    //Get Datalen

                // Calculate the CRC checksum of this valid Package
                crc = ConnectionTools.CRC16(slBuffer, 22, 0x00);

                // The CRC covers the header and data (bytes 0 to 21) and is stored low byte first
                // in bytes 22 and 23, matching how Send writes it.
                if ((slBuffer[22] == (byte)(crc & 0xFF)) && (slBuffer[23] == (byte)((crc >> 8) & 0xFF)))
                {
                    // For a packet with length 3, bytes 6, 7 and 8 are returned and the zero
                    // padding after them is dropped.
                    byte[] MsgPtr = new byte[count];

                    // Copy Datalen bytes that follow the 6 byte header
                    for (int i = 0; i < (count); i++)
                        MsgPtr[i] = slBuffer[i + 6];

                    return MsgPtr;
                }
            }
            // Null means no complete packet for this channel ended at this byte, and the caller
            // skips it.
            return null;
        }

        /// <summary>
        /// Feeds received bytes into the window one at a time
        /// </summary>
        /// <param name="readbyte">Bytes received on the shared link</param>
        /// <param name="len">Count of valid bytes</param>
        private void Polling(byte[] readbyte, int len)
        {
            // While nothing is subscribed to the slot's event, incoming bytes are not fed into the
            // window at all.
            if (this.OnReceiveEvent != null)
            {
                for (int i = 0; i < len; i++)
                {
                    // Bytes are fed one at a time. One incoming chunk can therefore yield several
                    // packets, and a packet split across chunks is still found because the window
                    // persists between calls.
                    byte[] recv = Polling(readbyte[i]);
                    // Raise the packet's data on the slot's own event
                    if (recv != null)
                        this.OnReceiveEvent(recv, recv.Length);
                }
            }
        }
        /// <summary>
        /// Build a new command and send it to bottom layer
        /// </summary>
        /// <param name="datalen">Datalength</param>
        private byte[] newcommand(int datalen)
        {
            // Packet header, channel address, command index, packet type
            byte[] buffer = new byte[6] { 0xF0, 0xFE, CmdIndex, (byte)(datalen & 0xFF), (byte)(SlotChannelId & 0xFF), (byte)((SlotChannelId >> 8) & 0xFF) };

            // Send the header
            connection.Send(buffer);
            // Increase the command index
            CmdIndex++;

            // The header is returned so Send can start the packet CRC from these exact bytes.
            // CmdIndex has already moved on, so the returned array, not the field, holds the index
            // that was sent.
            return buffer;
        }

        /// <summary>
        /// Whether the shared link is open
        /// </summary>
        public override bool IsOpen
        {
            get
            {
                // The slot has no link of its own; it is open exactly when the shared connection
                // is.
                if (connection == null || connection.IsOpen == false)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Sends bytes on this channel
        /// </summary>
        /// <param name="msg"></param>
        public override void Send(byte[] msg)
        {
            // The lock is static, so a whole message from one slot, with every header, data and
            // CRC write, goes out before another slot on the same link can send. The lock also
            // guards CmdIndex.
            lock (lockslot)
            {
                UInt16 crc = 0;
                // One 16-byte data area, reused for every packet
                byte[] writebuffer = new byte[16];
                // A 40-byte message gives three packets with lengths 16, 16 and 8, and the last
                // one carries 8 zero bytes of padding. An empty message sends nothing.
                for (int i = 0; i < msg.Length; i += 16)
                {
                    // At most 16 bytes go into each packet
                    int count = ((msg.Length - i) >= 16) ? 16 : msg.Length - i;
                    // newcommand writes the header, and the CRC starts from it with initial value
                    // 0, so it first covers packet bytes 0 to 5.
                    crc = ConnectionTools.CRC16(newcommand(count), 0x00);
                    for (int j = 0; j < count; j++)
                        writebuffer[j] = msg[i + j];

                    // A shorter last piece is padded with zeros
                    for (int j = count; j < 16; j++)
                        writebuffer[j] = 0;

                    // All 16 bytes are always written, so every packet on the link is 24 bytes
                    // long, which the receiving window relies on.
                    connection.Send(writebuffer);

                    // Continuing from the header CRC gives the same value as one CRC over all 22
                    // bytes, which is what Polling checks.
                    crc = ConnectionTools.CRC16(writebuffer, crc);

                    // Low byte first, as Polling expects in bytes 22 and 23.
                    byte[] CRCbyte = new byte[2] { (byte)(crc & 0xff), (byte)((crc >> 8) & 0xff) };
                    connection.Send(CRCbyte);

                }
            }
        }

        /// <summary>
        /// Sends text on this channel as UTF-8
        /// </summary>
        /// <param name="msg"></param>
        public override void Send(string msg)
        {
            // Taking the lock here and again inside Send(byte[]) works because a C# lock can be
            // re-entered by the thread that holds it. Splitting is done on bytes, so a multi-byte
            // UTF-8 character can straddle two packets.
            lock (lockslot)
            {
                Send(Encoding.UTF8.GetBytes(msg));
            }
        }

        /// <summary>
        /// Opens the slot
        /// </summary>
        /// <returns></returns>
        public override bool Open()
        {
            // Nothing to open: the slot subscribed to the shared connection in its constructor and
            // does not open that connection itself.
            return true;
        }

        /// <summary>
        /// Closes the slot
        /// </summary>
        public override void Close()
        {
            // Only the receive subscription is removed, and the shared connection is left as it
            // is. Removing the same handler a second time through Dispose has no further effect.
            connection.OnReceiveEvent -= SlotPollingEvent;
        }

        /// <summary>
        /// Raised with the data of each packet received for this channel
        /// </summary>
        public override event EventDefinitions.OnReceive OnReceiveEvent;

        /// <summary>
        /// Release connection resources
        /// </summary>
        public void Dispose()
        {
            connection.OnReceiveEvent -= this.SlotPollingEvent;
        }

        /// <summary>
        /// Name of the slot, as in Slot[3]
        /// </summary>
        public override string Name { get { return Texts.SlotName() + SlotChannelId.ToString() + Texts.CloseBracket(); } }

    }
}
