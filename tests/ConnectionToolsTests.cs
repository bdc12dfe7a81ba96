/*
 * Tests of the CRC16 that the command frames and slot packets carry.
 */
using System;
using System.Text;
using Xunit;

namespace ZenraTra.Tests
{
    public class ConnectionToolsTests
    {
        /// <summary>
        /// The usual CRC check string, whose CRC-16/XMODEM value is 0x31C3.
        /// </summary>
        private static readonly byte[] Check = Encoding.UTF8.GetBytes("123456789");

        [Fact]
        public void Crc16OfTheCheckStringIsTheXmodemValue()
        {
            // With a start value of 0, the text overload gives the XMODEM value for these nine
            // characters.
            Assert.Equal(0x31C3, ConnectionTools.CRC16("123456789", 0));
        }

        [Fact]
        public void OverloadsAgreeOnTheSameBytes()
        {
            // The check string sits at index 2 with two spare bytes on each side, so the
            // offset-and-length overload must skip the leading zeros and ignore the trailing ones.
            var buffer = new byte[Check.Length + 4];
            Array.Copy(Check, 0, buffer, 2, Check.Length);

            Assert.Equal(0x31C3, ConnectionTools.CRC16(Check, 0));
            Assert.Equal(0x31C3, ConnectionTools.CRC16(buffer, 2, Check.Length, 0));
            // Once the string is copied to the front, the length overload reads only the first 9
            // bytes and skips the 4 left behind.
            Array.Copy(Check, buffer, Check.Length);
            Assert.Equal(0x31C3, ConnectionTools.CRC16(buffer, Check.Length, 0));
        }

        [Fact]
        public void ChainedCrcEqualsTheCrcOfBothParts()
        {
            var header = new byte[] { 0xF0, 0xFE, 0x00, 0x03, 0x01, 0x00 };
            var data = new byte[] { 0x41, 0x42, 0x43 };
            var whole = new byte[header.Length + data.Length];
            header.CopyTo(whole, 0);
            data.CopyTo(whole, header.Length);

            // Giving the header's CRC as the start value carries on the same running CRC, so a
            // header and its data can be checked in two calls.
            Assert.Equal(ConnectionTools.CRC16(whole, 0), ConnectionTools.CRC16(data, ConnectionTools.CRC16(header, 0)));
        }

        [Fact]
        public void LengthsPastTheArrayThrow()
        {
            // A length past the end escapes as IndexOutOfRangeException, while offset 5 plus
            // length 5 over 9 bytes is expected to raise ArgumentException.
            Assert.Throws<IndexOutOfRangeException>(() => ConnectionTools.CRC16(Check, Check.Length + 1, 0));
            Assert.Throws<ArgumentException>(() => ConnectionTools.CRC16(Check, 5, 5, 0));
        }
    }
}
