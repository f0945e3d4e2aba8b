/*
 * Exercises ModBUS_Master end to end over pseudo-terminal lines: each test makes a socat pair,
 * puts the master on B and either the in-memory device stub or a bare SerialPort on A, then checks
 * results, wire bytes, timing and messages. The bare port lets a test read the request itself and
 * send back a reply of its choosing, such as one with a bad CRC or a wrong count. The helpers
 * record what they create, and xUnit's call to Dispose after each test closes masters, devices and
 * ports before killing socat. The expectations show RegisterRead and RegisterWrite returning false
 * on success and true on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

using MiscLib.CRC;
using ModbusDeviceStub;
using Xunit;

namespace ModbusLib.Tests
{
    public class ModBUS_MasterTests : IDisposable
    {
        /// <summary>
        /// Everything a test creates is kept here, so Dispose can release it even when an assertion
        /// throws midway.
        /// </summary>
        private List<ModBUS_Master> Masters = new List<ModBUS_Master>();
        private List<ModbusDevice> Devices = new List<ModbusDevice>();
        private List<SerialPort> FarEnds = new List<SerialPort>();
        private List<SocatPair> Lines = new List<SocatPair>();

        private SocatPair NewLine()
        {
            SocatPair Line = new SocatPair();
            Lines.Add(Line);
            return Line;
        }

        /// <summary>
        /// A master, opened on PortName unless it is null.
        /// </summary>
        private ModBUS_Master NewMaster(string PortName)
        {
            ModBUS_Master Master = new ModBUS_Master();
            Masters.Add(Master);
            // Two-second timeouts; the timeout test measures against this 2000.
            Master.Read_Timeout = 2000;
            Master.Write_Timeout = 2000;
            if (PortName != null)
            {
                // Fails the test at once if the port won't open, rather than later with a timeout.
                Assert.True(Master.Open(PortName, 9600, 8, Parity.None, StopBits.One));
            }
            return Master;
        }

        private ModbusDevice NewDevice(string PortName)
        {
            // Every device answers address 1; requests to address 2 go unanswered.
            ModbusDevice Device = new ModbusDevice(1);
            Devices.Add(Device);
            Assert.True(Device.Open(PortName));
            return Device;
        }

        /// <summary>
        /// The far end of a line, read and answered by the test itself.
        /// </summary>
        private SerialPort NewFarEnd(string PortName)
        {
            SerialPort Port = new SerialPort(PortName, 9600, Parity.None, 8, StopBits.One);
            FarEnds.Add(Port);
            // Reads throw a TimeoutException after 2000 ms instead of blocking, so a request that
            // never comes fails the test.
            Port.ReadTimeout = 2000;
            Port.Open();
            return Port;
        }

        private static byte[] ReadBytes(SerialPort Port, int Count)
        {
            byte[] Bytes = new byte[Count];
            // SerialPort.Read may return fewer bytes than asked for, so this loops until Count
            // bytes have come.
            for (int Pos = 0; Pos < Count; )
            {
                Pos += Port.Read(Bytes, Pos, Count - Pos);
            }
            return Bytes;
        }

        private static void WriteWithCrc(SerialPort Port, byte[] Frame, UInt16 CrcXor)
        {
            // A CrcXor of 0 gives a correct CRC; any other value corrupts it, and 0x0101 flips the
            // lowest bit of both CRC bytes.
            UInt16 crc = (UInt16)(CRC16.ComputeCrc(Frame, Frame.Length) ^ CrcXor);
            Port.Write(Frame, 0, Frame.Length);
            // Low byte first, the Modbus RTU order.
            Port.Write(new byte[] { (byte)(crc % 256), (byte)(crc / 256) }, 0, 2);
        }

        public void Dispose()
        {
            foreach (ModBUS_Master Master in Masters)
            {
                Master.Close();
                Master.ThreadClose();
            }
            Devices.ForEach(Device => Device.Close());
            FarEnds.ForEach(Port => Port.Close());
            // socat is killed last, after every port on its pseudo-terminals has been closed.
            Lines.ForEach(Line => Line.Dispose());
        }

        [Fact]
        public void OpenReportsWhetherThePortIsOpen()
        {
            SocatPair Line = NewLine();
            ModBUS_Master Master = NewMaster(null);
            // A path in the pair's directory that socat never created, so this open must fail.
            Assert.False(Master.Open(Line.A + "-missing", 9600, 8, Parity.None, StopBits.One));
            Assert.True(Master.Open(Line.B, 9600, 8, Parity.None, StopBits.One));
            Assert.True(Master.IsOpen);
            Master.Close();
            Assert.False(Master.IsOpen);
        }

        [Theory]
        [InlineData(MBfunction.ReadHoldingRegister)]
        [InlineData(MBfunction.ReadUser41Register)]
        public void RegisterReadGivesTheDeviceRegisters(MBfunction Fnc)
        {
            SocatPair Line = NewLine();
            ModbusDevice Device = NewDevice(Line.A);
            Device.Registers[5] = 0x1234;
            Device.Registers[6] = 0xABCD;
            ModBUS_Master Master = NewMaster(Line.B);
            // Device registers 5 and 6 come back as four bytes, high byte first, for both read
            // function codes.
            Assert.False(Master.RegisterRead(1, Fnc, 5, 2));
            Assert.Equal(new byte[] { 0x12, 0x34, 0xAB, 0xCD }, Master.ReadedData);
        }

        [Theory]
        [InlineData(MBfunction.WriteMultipleRegister)]
        [InlineData(MBfunction.WriteUser42Register)]
        public void RegisterWriteSetsTheDeviceRegisters(MBfunction Fnc)
        {
            SocatPair Line = NewLine();
            ModbusDevice Device = NewDevice(Line.A);
            ModBUS_Master Master = NewMaster(Line.B);
            // Bytes 01 02 03 04 become registers 7 and 8 as 0x0102 and 0x0304.
            Assert.False(Master.RegisterWrite(1, Fnc, 7, 2, new byte[] { 0x01, 0x02, 0x03, 0x04 }));
            Assert.Equal(0x0102, Device.Registers[7]);
            Assert.Equal(0x0304, Device.Registers[8]);
        }

        [Fact]
        public void RegisterRead2ReturnsBeforeTheReply()
        {
            SocatPair Line = NewLine();
            SerialPort FarEnd = NewFarEnd(Line.A);
            ModBUS_Master Master = NewMaster(Line.B);
            // The far end hasn't answered yet, so the test expects RegisterRead2 to return false
            // with ReadedData still null.
            Assert.False(Master.RegisterRead2(1, MBfunction.ReadHoldingRegister, 0, 1));
            Assert.Null(Master.ReadedData);
            ReadBytes(FarEnd, 8);
            // A reply for one register: address 1, function 3, byte count 2, value 0x002A; the
            // helper appends its CRC.
            WriteWithCrc(FarEnd, new byte[] { 0x01, 0x03, 0x02, 0x00, 0x2A }, 0);
            Stopwatch sw = Stopwatch.StartNew();
            // Polls for up to two seconds for the reply to appear in ReadedData.
            while (Master.ReadedData == null && sw.ElapsedMilliseconds < 2000)
            {
                Thread.Sleep(10);
            }
            Assert.Equal(new byte[] { 0x00, 0x2A }, Master.ReadedData);
        }

        [Fact]
        public void UnansweredRequestsFailAfterTheirTimeoutWithOnlyTheErrorLine()
        {
            SocatPair Line = NewLine();
            NewDevice(Line.A);
            ModBUS_Master Master = NewMaster(Line.B);
            List<string> Messages = new List<string>();
            Master.MessageLevel = MBM_MessageLevel.Error;
            Master.Message_Handler += (Message, CC) => Messages.Add(Message);
            // A successful read first shows the line and device work, so the failures below come
            // from address 2 alone.
            Assert.False(Master.RegisterRead(1, MBfunction.ReadHoldingRegister, 0, 1));

            Stopwatch sw = Stopwatch.StartNew();
            // Nothing answers address 2, so the read must fail and take at least the 2000 ms
            // timeout.
            Assert.True(Master.RegisterRead(2, MBfunction.ReadHoldingRegister, 0, 1));
            Assert.True(sw.ElapsedMilliseconds >= 2000);
            Assert.Null(Master.ReadedData);
            sw.Restart();
            Assert.True(Master.RegisterWrite(2, MBfunction.WriteMultipleRegister, 0, 1, new byte[] { 0x00, 0x01 }));
            Assert.True(sw.ElapsedMilliseconds >= 2000);

            // Across the good read and both failures, exactly one message passes the Error level:
            // the failed read's.
            Assert.StartsWith("MBM RegisterRead End Error", Assert.Single(Messages));
        }

        [Fact]
        public async Task BurstGoesBeforeTheRequestFrame()
        {
            SocatPair Line = NewLine();
            SerialPort FarEnd = NewFarEnd(Line.A);
            ModBUS_Master Master = NewMaster(Line.B);
            Master.BurstCount = 3;
            Master.BurstByte = 0x55;
            Master.BurstDelay = 50;
            Task<bool> Read = Task.Run(() => Master.RegisterRead(1, MBfunction.ReadHoldingRegister, 0, 1));
            // Three 0x55 burst bytes, then 01 03 00 00 00 01 (address 1, read one register at 0)
            // and its CRC 84 0A.
            Assert.Equal(new byte[] { 0x55, 0x55, 0x55, 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A }, ReadBytes(FarEnd, 11));
            // The far end never answers, so the read fails after its timeout.
            Assert.True(await Read);
            // Nothing followed the CRC on the line.
            Assert.Equal(0, FarEnd.BytesToRead);
        }

        [Fact]
        public async Task ReplyWithBadCrcIsReportedAndFails()
        {
            SocatPair Line = NewLine();
            SerialPort FarEnd = NewFarEnd(Line.A);
            ModBUS_Master Master = NewMaster(Line.B);
            List<Color> Errors = new List<Color>();
            // Records the colour passed with each MBL2 message that starts with "MB2 RCV".
            Master.MBL2.eventMessage += (Message, CC) =>
            {
                if (Message.StartsWith("MB2 RCV"))
                {
                    Errors.Add(CC);
                }
            };
            Task<bool> Read = Task.Run(() => Master.RegisterRead(1, MBfunction.ReadHoldingRegister, 0, 1));
            ReadBytes(FarEnd, 8);
            // Both CRC bytes are corrupted, so the reply must be rejected.
            WriteWithCrc(FarEnd, new byte[] { 0x01, 0x03, 0x02, 0x00, 0x2A }, 0x0101);
            Assert.True(await Read);
            // Exactly one such message, coloured red.
            Assert.Equal(Color.Red, Assert.Single(Errors));
        }

        [Fact]
        public void StopAndStartTurnReceptionOffAndOn()
        {
            SocatPair Line = NewLine();
            NewDevice(Line.A);
            ModBUS_Master Master = NewMaster(Line.B);
            // After Stop the device's reply doesn't count and the read fails; after Start the same
            // read succeeds.
            Master.Stop();
            Assert.True(Master.RegisterRead(1, MBfunction.ReadHoldingRegister, 0, 1));
            Master.Start();
            Assert.False(Master.RegisterRead(1, MBfunction.ReadHoldingRegister, 0, 1));
        }

        [Fact]
        public void SendWritePacketRefusesAReadFunctionBeforeSending()
        {
            SocatPair Line = NewLine();
            SerialPort FarEnd = NewFarEnd(Line.A);
            ModBUS_Master Master = NewMaster(Line.B);
            // The read function code is refused by throwing, and the 200 ms pause then shows that
            // no byte reached the far end.
            Assert.Throws<Exception>(() => Master.MBL2.SendWritePacket(1, MBfunction.ReadHoldingRegister, 0, 1, new byte[] { 0x00, 0x01 }));
            Thread.Sleep(200);
            Assert.Equal(0, FarEnd.BytesToRead);
        }

        [Fact]
        public void TwoMastersEachTalkOnTheirOwnLine()
        {
            SocatPair Line1 = NewLine();
            SocatPair Line2 = NewLine();
            NewDevice(Line1.A).Registers[0] = 1;
            // Different register 0 values tell the two devices apart, so a reply crossing lines
            // would be caught.
            NewDevice(Line2.A).Registers[0] = 2;
            ModBUS_Master Master1 = NewMaster(Line1.B);
            ModBUS_Master Master2 = NewMaster(Line2.B);
            Assert.False(Master1.RegisterRead(1, MBfunction.ReadHoldingRegister, 0, 1));
            Assert.Equal(new byte[] { 0x00, 0x01 }, Master1.ReadedData);
            Assert.False(Master2.RegisterRead(1, MBfunction.ReadHoldingRegister, 0, 1));
            Assert.Equal(new byte[] { 0x00, 0x02 }, Master2.ReadedData);
        }

        [Fact]
        public async Task WriteReplyWithAnotherCountFails()
        {
            SocatPair Line = NewLine();
            SerialPort FarEnd = NewFarEnd(Line.A);
            ModBUS_Master Master = NewMaster(Line.B);
            Task<bool> Write = Task.Run(() => Master.RegisterWrite(1, MBfunction.WriteMultipleRegister, 0, 2, new byte[] { 0x00, 0x01, 0x00, 0x02 }));
            ReadBytes(FarEnd, 13);
            // The echo gives quantity 1 where 2 registers were written; the test expects the write
            // to fail.
            WriteWithCrc(FarEnd, new byte[] { 0x01, 0x10, 0x00, 0x00, 0x00, 0x01 }, 0);
            Assert.True(await Write);
        }

        [Fact]
        public void RegisterWriteOnAClosedPortFails()
        {
            ModBUS_Master Master = NewMaster(null);
            // No port was opened, and the write is expected to fail.
            Assert.True(Master.RegisterWrite(1, MBfunction.WriteMultipleRegister, 0, 1, new byte[] { 0x00, 0x01 }));
        }
    }
}
