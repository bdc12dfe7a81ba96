/*
 * Tests of the two-way relay between links, over two in-memory links.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ZenraTra.Tests
{
    public class ConnectionBridgeTests
    {
        /// <summary>
        /// Records what is sent to it, and raises its receive event on demand.
        /// </summary>
        private class MemoryLink : IConnection
        {
            /// <summary>
            /// Each Send call adds one entry, so Single() in the test also checks that exactly one
            /// message reached this link.
            /// </summary>
            public readonly List<byte[]> Sent = new List<byte[]>();
            public bool IsOpen { get { return true; } }
            public string Name { get { return "memory"; } }
            public event EventDefinitions.OnReceive OnReceiveEvent;
            public void Send(byte[] msg) { Sent.Add(msg); }
            public void Send(string msg) { Sent.Add(System.Text.Encoding.UTF8.GetBytes(msg)); }
            public bool Open() { return true; }
            public void Close() { }
            /// <summary>
            /// Raises the receive event as if len bytes of msg had arrived; there is no null check,
            /// so the bridge must already be subscribed.
            /// </summary>
            public void Receive(byte[] msg, int len) { OnReceiveEvent(msg, len); }
        }

        [Fact]
        public void EachLinkRelaysTheValidBytesToTheOtherAndObserversSeeThem()
        {
            var first = new MemoryLink();
            var second = new MemoryLink();
            var bridge = new ConnectionBridge(first, second);
            var seen1 = new List<int>();
            var seen2 = new List<int>();
            bridge.Rec1 += (b, l) => seen1.Add(l);
            bridge.Rec2 += (b, l) => seen2.Add(l);

            // Only the first 3 of the 5 bytes count as received, so the trailing 9s must not be
            // passed on to the other link.
            first.Receive(new byte[] { 1, 2, 3, 9, 9 }, 3);
            second.Receive(new byte[] { 7, 8, 0 }, 2);

            Assert.Equal(new byte[] { 1, 2, 3 }, second.Sent.Single());
            Assert.Equal(new byte[] { 7, 8 }, first.Sent.Single());
            // Rec1 reports what the first link received, with its length, and Rec2 reports what
            // the second link received.
            Assert.Equal(new[] { 3 }, seen1);
            Assert.Equal(new[] { 2 }, seen2);
        }
    }
}
