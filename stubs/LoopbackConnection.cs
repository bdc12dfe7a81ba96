/*
 * Stand-in for a physical link, which this machine lacks: what it sends, it receives, so slots,
 * the terminal and the log view on it see their own traffic.
 */
using System;
using System.Text;

namespace ZenraTra.Stubs
{
    /// <summary>
    /// Link that hands every sent message back to its own receivers
    /// </summary>
    public class LoopbackConnection : Connection
    {
        private bool open;

        public override bool IsOpen { get { return open; } }

        public override string Name { get { return GetType().Name; } }

        public override event EventDefinitions.OnReceive OnReceiveEvent;

        public override Boolean Open()
        {
            open = true;
            return true;
        }

        public override void Close()
        {
            open = false;
        }

        public override void Send(string msg)
        {
            Send(Encoding.UTF8.GetBytes(msg));
        }

        public override void Send(byte[] msg)
        {
            if (open && OnReceiveEvent != null)
                OnReceiveEvent(msg, msg.Length);
        }
    }
}
