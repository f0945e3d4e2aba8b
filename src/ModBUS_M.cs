/*
 * Runs blocking Modbus master requests on top of ModBUS_L2, using one background worker thread.
 * The constructor wires the L2 read and write events to MBL7_ReadFnc03Event and
 * MBL7_WriteFnc10Event, starts the worker and starts byte reception. RegisterRead and
 * RegisterWrite store a request in the Read_ or Write_ fields, raise a Need flag and then poll.
 * CommRun clears Need, sets Begin and sends the frame; Begin is then cleared by the reply handler
 * or by CommRun once the timeout passes. Each direction has a single set of shared fields, so only
 * one read and one write can be in flight at a time.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Drawing;
using System.IO.Ports;

using MiscLib;
using MiscLib.CRC;
using MiscLib.Encoding;
using SerConnLib;


namespace ModbusLib
{
    public enum MBM_MessageLevel
    {
        None = 0,
        Error = 1,
        Warning = 2,
        Progress = 3,
        Info = 4
    };
    public delegate void ModBUS_Message_Handler(string MessageString, System.Drawing.Color CC);

    public class ModBUS_Master
    {
        // Service functions:
        public SConn SC = new SConn();

        //  Events 
        public event ModBUS_Message_Handler Message_Handler;

        private Thread CommThread = null;

        public ModBUS_L2 MBL2 = null;

        /// <summary>
        /// Cleared by ThreadClose so the CommRun loop ends after its current pass.
        /// </summary>
        private volatile bool RunEnabled = true;
        public MBM_MessageLevel MessageLevel = MBM_MessageLevel.Info;


        /// <summary>
        /// Reply timeout in milliseconds, measured from just before the request is written. If it
        /// is left at its default of 0, CommRun times the read out in the same pass that sent it.
        /// </summary>
        public long Read_Timeout { get; set; }

        /// <summary>
        /// Optional bytes written before each request, followed by a pause of BurstDelay
        /// milliseconds. The pause is taken even when BurstCount is 0.
        /// </summary>
        public int BurstCount { get; set; }
        public byte BurstByte { get; set; }
        public int BurstDelay { get; set; }
        DateTime Read_DT;

        /// <summary>
        /// Handshake flags. Need is set by the caller and cleared by the worker, Begin marks a
        /// request in flight, and Error holds the outcome. They are volatile because the caller,
        /// worker and receive threads all use them.
        /// </summary>
        private volatile bool Read_Need = false;
        private volatile bool Read_Begin = false;
        private volatile bool Read_Error = false;

        private MBfunction Read_Fnc = MBfunction.ReadHoldingRegister;
        private byte Read_Addr = 0;
        private ushort Read_RegStart = 0;
        private ushort Read_RegCount = 1;
        private byte[] Read_Data = null;

        public long Write_Timeout { get; set; }
        DateTime Write_DT;

        private volatile bool Write_Begin = false;

        private MBfunction Write_Fnc = MBfunction.WriteMultipleRegister;
        private byte Write_Addr = 0;
        private ushort Write_RegStart = 0;
        private ushort Write_RegCount = 1;
        /// <summary>
        /// Register count echoed by the last write reply. It is kept even when it does not match,
        /// and is not reset between writes.
        /// </summary>
        private ushort Write_RegCountOK = 0;
        private volatile bool Write_Need = false;
        private byte[] Write_Data = null;
        private volatile bool Write_Error = false;

        public ModBUS_Master()
        {
            // The L2 events are hooked before the worker and reception start, so no reply can
            // arrive unhandled.
            MBL2 = new ModBUS_L2(SC);
            MBL2.eventFncRead += new ModBUS2_ReadRegisters_Handler(MBL7_ReadFnc03Event);
            MBL2.eventFncWrite += new ModBUS2_WriteRegisters_Handler(MBL7_WriteFnc10Event);

            ThreadStart();
            Start();
        }
        protected virtual void ModBUS_Message(MBM_MessageLevel ML, string MsgStr, Color CC)
        {
            if (Message_Handler == null)
                return;

            if (ML <= MessageLevel)
            {
                Message_Handler(MsgStr + "\n", CC);
            }
        }

        /// <summary>
        /// The data array from the last matching read reply, or null after a read timeout.
        /// </summary>
        public byte[] ReadedData
        {
            get { return Read_Data; }
        }

        public bool Open(string PortName, int PortBaudrate, int PortDataBits, Parity PortParity, StopBits PortStopBits)
        {
            // For example, COM3, 9600, 8, Parity.None and StopBits.One log "MBM Port Opening COM3
            // @9600,8NOne".
            string ss = string.Format("MBM Port Opening {0} @{1},{2}{3}{4}", PortName, PortBaudrate, PortDataBits, PortParity.ToString().Substring(0, 1), PortStopBits);
            ModBUS_Message(MBM_MessageLevel.Info, ss, Color.Black);
            return SC.Open(PortName, PortBaudrate, PortDataBits, PortParity, PortStopBits);
        }
        public bool IsOpen
        {
            get
            {
                return SC.IsOpen;
            }
        }
        public string PortName
        {
            get { return SC.PortName; }
            set { SC.PortName = value; }
        }
        public void Close()
        {
            ModBUS_Message(MBM_MessageLevel.Info, "MBM Close", Color.Black);
            SC.Close();
        }

        public void Start()
        {
            ModBUS_Message(MBM_MessageLevel.Info, "MBM Start", Color.Black);
            MBL2.Start();
        }

        public void Stop()
        {
            MBL2.Stop();
            ModBUS_Message(MBM_MessageLevel.Info, "MBmaster Stop", Color.Black);
        }


        void MBL7_ReadFnc03Event(MBfunction Function, ushort RegStart, ushort RegCount, byte[] Data)
        {
            // The range compared here is the one L2 copied from its own last request, not one read
            // from the reply. On a mismatch Read_Begin stays set, so the caller waits until the
            // timeout, which then nulls Read_Data.
            if (RegStart == Read_RegStart && RegCount == Read_RegCount)
            {
                Read_Data = Data;
                Read_Error = false;
                Read_Begin = false;
            }
            else
            {
                Read_Error = true;
            }
        }
        void MBL7_WriteFnc10Event(MBfunction Function, ushort RegStart, ushort RegCount)
        {
            Write_RegCountOK = RegCount;
            // Unlike the read handler, any write reply ends the wait. Write_Error only records
            // whether the echoed start and count match the request.
            if (RegStart == Write_RegStart && RegCount == Write_RegCount)
            {
                Write_Error = false;
            }
            else
            {
                Write_Error = true;
            }
            Write_Begin = false;
        }

        /// <summary>
        /// Each pass handles a pending read, then a read timeout, then a pending write and its
        /// timeout, then sleeps 100 ms. Timeouts are therefore noticed up to about 100 ms late.
        /// </summary>
        private void CommRun()
        {
            Debug.WriteLine("MBmaster CommRun thread start ...");
            do
            {
                if (Read_Need == true)
                {
                    // Begin is raised before Need is cleared. A caller that sees Need false
                    // therefore already sees Begin true and keeps waiting.
                    Read_Begin = true;
                    Read_Need = false;
                    if (BurstCount > 0)
                    {
                        MBL2.SendBurst(BurstCount, BurstByte);
                    }
                    Thread.Sleep(BurstDelay);
                    Read_DT = DateTime.Now;
                    MBL2.SendReadPacket(Read_Addr, Read_Fnc, Read_RegStart, Read_RegCount);
                }
                if (Read_Begin == true)
                {
                    if ((DateTime.Now - Read_DT).TotalMilliseconds >= Read_Timeout)
                    {
                        // Clearing the data on timeout keeps ReadedData from returning an earlier
                        // read's bytes.
                        Read_Data = null;
                        Read_Error = true;
                        Read_Begin = false;
                    }
                }
                if (Write_Need == true)
                {
                    Write_Begin = true;
                    Write_Need = false;
                    if (BurstCount > 0)
                    {
                        MBL2.SendBurst(BurstCount, BurstByte);
                    }
                    Thread.Sleep(BurstDelay);
                    Write_DT = DateTime.Now;
                    MBL2.SendWritePacket(Write_Addr, Write_Fnc, Write_RegStart, Write_RegCount, Write_Data);
                }
                if (Write_Begin == true)
                {
                    if ((DateTime.Now - Write_DT).TotalMilliseconds >= Write_Timeout)
                    {
                        Write_Error = true;
                        Write_Begin = false;
                    }
                }
                Thread.Sleep(100);
            }
            while (RunEnabled);



            Debug.WriteLine("MBmaster CommRun thread end ...");
        }

        void ThreadStart()
        {
            // Creates the thread only when none exists. ThreadClose sets CommThread back to null,
            // which would let it be created again.
            if (CommThread == null)
            {
                RunEnabled = true;
                CommThread = new Thread(new ThreadStart(CommRun));
                CommThread.Name = "CommThread";
                CommThread.Start();

                ModBUS_Message(MBM_MessageLevel.Info, "ModBUS thread starting", Color.Black);
            }
        }

        public void ThreadClose()
        {
            Stopwatch sw = new Stopwatch();

            sw.Start();
            ModBUS_Message(MBM_MessageLevel.Info, "ModBUS thread closing", Color.Black);
            RunEnabled = false;
            if (CommThread != null)
            {
                // Waits until CommRun finishes its current pass, which can include a burst delay,
                // a send and the 100 ms sleep.
                while (CommThread.IsAlive)
                {
                    Thread.Sleep(50);
                }
            }
            CommThread = null;
            sw.Stop();
            Debug.WriteLine(string.Format("MBmaster Dispose CommThread Stop Time={0}", sw.ElapsedMilliseconds));
        }

        /// <summary>
        /// Blocks until the reply arrives or the timeout passes, and returns true on error and
        /// false on success. Without an L2 layer it returns true at once.
        /// </summary>
        public bool RegisterRead(byte Addr, MBfunction Fnc, ushort RegStart, ushort RegCount)
        {
            string ss = string.Format("MBM RegisterRead A={0:X2} FNC={1} RegS={2} RegC={3}", Addr, Fnc, RegStart, RegCount);
            ModBUS_Message(MBM_MessageLevel.Progress, ss, Color.Blue);
            if (MBL2 == null)
            {
                return true;
            }
            Read_Addr = Addr;
            Read_Fnc = Fnc;
            Read_RegStart = RegStart;
            Read_RegCount = RegCount;
            Read_Need = true;


            // The first wait ends when the worker has taken the request; the second ends when the
            // reply or the timeout clears Read_Begin.
            while (Read_Need)
            {
                Thread.Sleep(10);
            }
            while (Read_Begin)
                Thread.Sleep(10);

            if (Read_Error)
            {
                // The error log dumps what is still in the L2 receive buffer. This shows whether
                // nothing, a mismatched frame or a corrupt frame arrived.
                ss = string.Format("MBM RegisterRead End Error Time={0} Bytes={1} Dump:{2}", (DateTime.Now - Read_DT).TotalMilliseconds.ToString("# ##0"),
                    MBL2.InBuffCount().ToString(), ByteArrayConvert.ByteArrayToHexString(MBL2.InBuffData()));
                ModBUS_Message(MBM_MessageLevel.Error, ss, Color.Red);
            }
            else
            {
                ss = string.Format("MBM RegisterRead End OK Time={0}msec", (DateTime.Now - Read_DT).TotalMilliseconds.ToString("# ##0"));
                ModBUS_Message(MBM_MessageLevel.Progress, ss, Color.Green);
            }
            Debug.WriteLine(ss);

            return Read_Error;
        }

        /// <summary>
        /// Hands the request to the worker and returns once it has been picked up, without waiting
        /// for a reply. It always returns false; the result appears later in ReadedData.
        /// </summary>
        public bool RegisterRead2(byte Addr, MBfunction Fnc, ushort RegStart, ushort RegCount)
        {
            string ss = string.Format("MBM RegisterRead2 A={0:X2} FNC={1} RegS={2} RegC={3}", Addr, Fnc, RegStart, RegCount);
            Debug.WriteLine(ss);
            if (MBL2 == null)
            {
                return false;
            }
            Read_Addr = Addr;
            Read_Fnc = Fnc;
            Read_RegStart = RegStart;
            Read_RegCount = RegCount;
            Read_Need = true;


            while (Read_Need)
            {
                Thread.Sleep(10);
            }

            return false;
        }

        /// <summary>
        /// Blocks like RegisterRead and returns Write_Error, which is true on failure. Data is
        /// passed unchanged as the register bytes of the write frame, and MBL2 is not checked here.
        /// </summary>
        public bool RegisterWrite(byte Addr, MBfunction Fnc, ushort RegStart, ushort RegCount, byte[] Data)
        {
            string ss = string.Format("MBM RegisterWrite Data={0} ...", HexEncoding.ToString(Data));
            Debug.WriteLine(ss);

            Write_Addr = Addr;
            Write_Fnc = Fnc;
            Write_RegStart = RegStart;
            Write_RegCount = RegCount;
            Write_Data = Data;
            Write_Need = true;

            while (Write_Need) Thread.Sleep(10);
            while (Write_Begin) Thread.Sleep(10);

            // Writed reports the count echoed by the reply, or the value from an earlier write if
            // no reply arrived.
            ss = string.Format("MBM RegisterWrite End {0} Time={1} Writed={2} ...", (Write_Error == false) ? "OK" : "Error", (DateTime.Now - Write_DT).TotalMilliseconds.ToString("# ##0"), Write_RegCountOK);
            Debug.WriteLine(ss);
            ModBUS_Message(MBM_MessageLevel.Progress, ss, (Write_Error == false) ? Color.Green : Color.Red);

            return Write_Error;
        }




    }
}
