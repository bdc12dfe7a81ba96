/*
 * Computes a 16-bit CRC with polynomial 0x1021, processed most significant bit first with no final
 * inversion; with a start value of 0 this is the CRC-16/XMODEM variant. The overloads take a whole
 * array, an array prefix, a string encoded as UTF-8, or an array slice, and all run the same
 * bitwise loop. Because the start value can be a previous result, a CRC can be built in pieces:
 * CRC16(b, CRC16(a, 0)) equals the CRC of a followed by b. Slot relies on this to checksum a
 * header and its data, which are written separately.
 */
using System;
using System.Text;

namespace ZenraTra
{
    /// <summary>
    /// Universal Tools
    /// </summary>
    public static class ConnectionTools
    {
        /// <summary>
        /// CRC16 calculation method
        /// </summary>
        /// <param name="data">Data array</param>
        /// <param name="startcrc">CRC initial value</param>
        /// <returns>CRC16 result of ushort type</returns>
        public static UInt16 CRC16(byte[] data, UInt16 startcrc)
        {
            UInt16 crc = startcrc;

            foreach (byte b in data)
            {
                // Each byte enters the top of the register, then eight shifts run, and when bit 15
                // is set before a shift the polynomial is XORed in. Example: the single byte 0x01
                // from start 0 becomes 0x0100, reaches 0x8000 after seven shifts, and the eighth
                // shift gives 0x1021.
                crc ^= (UInt16)(b << 8);
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 0x8000) != 0)
                    {
                        // The shift happens in int, so a bit 16 can appear; the cast back to
                        // UInt16 drops it.
                        crc = (UInt16)((crc << 1) ^ 0x1021);
                    }
                    else
                    {
                        crc <<= 1;
                    }
                }
            }
            return crc;
        }

        /// <summary>
        /// CRC16 calculation method
        /// </summary>
        /// <param name="data">Data array</param>
        /// <param name="len">Content length of the data array</param>
        /// <param name="startcrc">CRC initial value</param>
        /// <returns>CRC16 result of ushort type</returns>
        public static UInt16 CRC16(byte[] data, int len, UInt16 startcrc)
        {
            UInt16 crc = startcrc;

            // Only the first len bytes are used, and a len larger than the array throws
            // IndexOutOfRangeException.
            for (int b = 0; b < len; b++)
            {
                crc ^= (UInt16)(data[b] << 8);
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 0x8000) != 0)
                    {
                        crc = (UInt16)((crc << 1) ^ 0x1021);
                    }
                    else
                    {
                        crc <<= 1;
                    }
                }
            }
            return crc;
        }

        /// <summary>
        /// CRC16 calculation method
        /// </summary>
        /// <param name="data">The string to operate on</param>
        /// <param name="startcrc">CRC initial value</param>
        /// <returns>CRC16 result of ushort type</returns>
        public static UInt16 CRC16(string data, UInt16 startcrc)
        {
            return CRC16(Encoding.UTF8.GetBytes(data), startcrc);
        }

        /// <summary>
        /// CRC16 calculation method
        /// </summary>
        /// <returns>CRC16 result</returns>
        public static UInt16 CRC16(byte[] data, int offset, int len, UInt16 startcrc)
        {
            byte[] tempdata = new byte[len];
            // Array.Copy throws ArgumentException when offset plus len runs past the end of data.
            // The copy lets the whole-array overload do the work.
            Array.Copy(data, offset, tempdata, 0, len);
            return CRC16(tempdata, startcrc);
        }
    }
}
