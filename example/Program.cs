// Example: Example PORT ADDRESS START COUNT [VALUE...]
// Writes the VALUEs at START, if any, then reads COUNT registers from START.
using System;
using System.IO.Ports;

using ModbusLib;

namespace Example
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: Example PORT ADDRESS START COUNT [VALUE...]");
                // Exit codes: 2 for wrong usage, 1 when the port can't be opened or a request
                // fails, 0 otherwise.
                return 2;
            }
            byte Addr = byte.Parse(args[1]);
            ushort RegStart = ushort.Parse(args[2]);
            ushort RegCount = ushort.Parse(args[3]);

            ModBUS_Master Master = new ModBUS_Master();
            Master.Message_Handler += (Message, CC) => Console.Write(Message);
            Master.MBL2.eventMessage += (Message, CC) => Console.Write(Message);
            Master.Read_Timeout = 1000;
            Master.Write_Timeout = 1000;
            int Result = 0;
            // 9600 baud, 8 data bits, no parity, one stop bit: the settings the device stub
            // listens with.
            if (!Master.Open(args[0], 9600, 8, Parity.None, StopBits.One))
            {
                Console.WriteLine(String.Format("Can't open {0}", args[0]));
                Result = 1;
            }
            else
            {
                // Arguments after COUNT are the values to write; the write uses how many there are
                // as its count, not COUNT.
                int ValueCount = args.Length - 4;
                if (ValueCount > 0)
                {
                    byte[] Data = new byte[ValueCount * 2];
                    for (int i = 0; i < ValueCount; i++)
                    {
                        ushort Value = ushort.Parse(args[4 + i]);
                        // Each value goes high byte first: 300 becomes 0x01, 0x2C.
                        Data[i * 2] = (byte)(Value / 256);
                        Data[i * 2 + 1] = (byte)(Value % 256);
                    }
                    // True means the write failed; the read below still runs.
                    if (Master.RegisterWrite(Addr, MBfunction.WriteMultipleRegister, RegStart, (ushort)ValueCount, Data))
                    {
                        Console.WriteLine("Write failed");
                        Result = 1;
                    }
                }
                if (Master.RegisterRead(Addr, MBfunction.ReadHoldingRegister, RegStart, RegCount))
                {
                    Console.WriteLine("Read failed");
                    Result = 1;
                }
                else
                {
                    byte[] Data = Master.ReadedData;
                    // Two bytes per register, high byte first; a trailing odd byte is not printed.
                    for (int i = 0; i + 1 < Data.Length; i += 2)
                    {
                        // Byte pair i is register RegStart + i / 2, so bytes 4 and 5 are the third
                        // register read.
                        Console.WriteLine(String.Format("Register {0} = {1}", RegStart + i / 2, Data[i] * 256 + Data[i + 1]));
                    }
                }
                Master.Close();
            }
            // Called whether or not the port opened.
            Master.ThreadClose();
            return Result;
        }
    }
}
