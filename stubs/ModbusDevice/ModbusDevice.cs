// Stand-in for a Modbus RTU slave device, which this machine lacks: 65536 holding registers in
// memory, answering reads (0x03, 0x41) and writes (0x10, 0x42) on one serial port.
using System;
using System.Collections.Generic;
using System.IO.Ports;

using MiscLib.CRC;
using MiscLib.Encoding;
using SerConnLib;

namespace ModbusDeviceStub
{
    public class ModbusDevice
    {
        public ushort[] Registers = new ushort[65536];

        private byte Address;
        private SConn Conn = new SConn();
        private List<byte> InBuff = new List<byte>();

        public ModbusDevice(byte Addr)
        {
            Address = Addr;
            Conn.BytesReceived += new SConn_Data_Handler(Conn_BytesReceived);
        }

        public bool Open(string PortName)
        {
            return Conn.Open(PortName, 9600, 8, Parity.None, StopBits.One);
        }

        public void Close()
        {
            Conn.Close();
        }

        private void Conn_BytesReceived(byte[] Bytes)
        {
            lock (InBuff)
            {
                InBuff.AddRange(Bytes);
                while (InBuff.Count >= 8)
                {
                    int len = FrameLength();
                    if (len == 0)
                    {
                        // A byte that begins no frame of ours is dropped.
                        InBuff.RemoveAt(0);
                        continue;
                    }
                    if (InBuff.Count < len)
                    {
                        break;
                    }
                    byte[] Frame = InBuff.GetRange(0, len).ToArray();
                    if (CRC16.ComputeCrc(Frame, len) != 0)
                    {
                        InBuff.RemoveAt(0);
                        continue;
                    }
                    InBuff.RemoveRange(0, len);
                    Answer(Frame);
                }
            }
        }

        /// <summary>
        /// The request length for the address and function at the start of InBuff, or 0.
        /// </summary>
        private int FrameLength()
        {
            // Address 0 gets no handling here; under the Modbus standard a device carries out
            // broadcast writes to address 0 without replying.
            if (InBuff[0] != Address)
            {
                return 0;
            }
            switch (InBuff[1])
            {
                case 0x03:
                case 0x41:
                    return 8;
                case 0x10:
                case 0x42:
                    return 9 + InBuff[6];
                // An unknown function code is dropped byte by byte with no reply in this stub,
                // whereas a device following the Modbus standard answers with an exception
                // response.
                default:
                    return 0;
            }
        }

        private void Answer(byte[] Frame)
        {
            Console.WriteLine(String.Format("Device RCV: {0}", HexEncoding.ToString(Frame)));
            int Start = Frame[2] * 256 + Frame[3];
            int Count = Frame[4] * 256 + Frame[5];
            byte[] Reply;
            if (Frame[1] == 0x03 || Frame[1] == 0x41)
            {
                Reply = new byte[5 + Count * 2];
                Reply[2] = (byte)(Count * 2);
                for (int i = 0; i < Count; i++)
                {
                    ushort Value = Registers[(Start + i) % 65536];
                    Reply[3 + i * 2] = (byte)(Value / 256);
                    Reply[4 + i * 2] = (byte)(Value % 256);
                }
            }
            else
            {
                for (int i = 0; i < Count && i * 2 + 1 < Frame[6]; i++)
                {
                    Registers[(Start + i) % 65536] = (ushort)(Frame[7 + i * 2] * 256 + Frame[8 + i * 2]);
                }
                Reply = new byte[8];
                Array.Copy(Frame, 2, Reply, 2, 4);
            }
            Reply[0] = Frame[0];
            Reply[1] = Frame[1];
            UInt16 crc = CRC16.ComputeCrc(Reply, Reply.Length - 2);
            Reply[Reply.Length - 2] = (byte)(crc % 256);
            Reply[Reply.Length - 1] = (byte)(crc / 256);
            Conn.WriteBuffer(Reply, 0, Reply.Length);
        }
    }
}
