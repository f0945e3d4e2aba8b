// Stand-in for a Modbus RTU slave device: ModbusDevice PORT ADDRESS
using System;
using System.Threading;

namespace ModbusDeviceStub
{
    class Program
    {
        static int Main(string[] args)
        {
            Console.WriteLine("ModbusDevice: stands in for a Modbus RTU device (registers in memory, all 0 at start)");
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: ModbusDevice PORT ADDRESS");
                return 2;
            }
            ModbusDevice Device = new ModbusDevice(byte.Parse(args[1]));
            if (!Device.Open(args[0]))
            {
                Console.WriteLine(String.Format("Can't open {0}", args[0]));
                return 1;
            }
            Console.WriteLine(String.Format("Listening on {0} at 9600 8N1 as address {1}", args[0], args[1]));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
