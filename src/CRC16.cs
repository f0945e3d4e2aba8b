/*
 * Computes the Modbus RTU CRC-16 over the first Length bytes of Data, shifting one bit at a time.
 * Callers append it to the frame low byte first: 01 03 00 00 00 01 gets 84 0A.
 */
using System;

namespace MiscLib.CRC
{
    /// <summary>
    /// The Modbus RTU CRC-16: start 0xFFFF, reflected polynomial 0xA001.
    /// </summary>
    public static class CRC16
    {
        public static UInt16 ComputeCrc(byte[] Data, int Length)
        {
            UInt16 crc = 0xFFFF;
            for (int i = 0; i < Length; i++)
            {
                crc ^= Data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 0x0001) != 0)
                    {
                        crc = (UInt16)((crc >> 1) ^ 0xA001);
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
            }
            // Run over a frame with its own CRC appended, this gives 0, which is how the device
            // stub checks incoming frames.
            return crc;
        }
    }
}
