/*
 * Frames Modbus RTU requests for a serial link and rebuilds the replies one byte at a time. Start
 * hooks Conn_BytesReceived to the connection, and that handler feeds each byte to Prot2_Parse. The
 * parser grows InBuff until PacketLenComp says a whole frame is present, then checks its CRC and
 * raises eventFncRead or eventFncWrite. SendReadPacket and SendWritePacket build and write a frame
 * and store the target address and register range in the Snd fields; the parser uses these to
 * filter and label the reply. Both senders reset InPos after writing, which discards any partly
 * parsed bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;

using SerConnLib;
using MiscLib.CRC;

namespace ModbusLib
{
    /// <summary>
    /// Function codes this layer frames. 0x41 is handled like 0x03 and 0x42 like 0x10, both in
    /// PacketLenComp and in the parser's dispatch.
    /// </summary>
    public enum MBfunction
    {
        ReadHoldingRegister = 0x03,
        WriteMultipleRegister = 0x10,
        ReadUser41Register = 0x41,
        WriteUser42Register = 0x42,
    }
    /// <summary>
    /// A lower value is more severe. A message passes the filter when its level is at or below the
    /// configured MessageLevel.
    /// </summary>
    public enum MB2_MessageLevel
    {
        None = 0,
        Error = 1,
        Warning = 2,
        Progress = 3,
        Info = 4
    };
    public delegate void ModBUS2_Message_Handler(string Message, System.Drawing.Color CC);
    /// <summary>
    /// Data holds only the register bytes of the reply, without the address, function, byte count
    /// or CRC.
    /// </summary>
    public delegate void ModBUS2_ReadRegisters_Handler(MBfunction Function, ushort RegStart, ushort RegCount, byte[] Data);
    public delegate void ModBUS2_WriteRegisters_Handler(MBfunction Function, ushort RegStart, ushort RegCount);


    public class ModBUS_L2
    {
        //  Events 
        public event ModBUS2_Message_Handler eventMessage;
        public event ModBUS2_ReadRegisters_Handler eventFncRead;
        public event ModBUS2_WriteRegisters_Handler eventFncWrite;


        private SConn _Connection;

        /// <summary>
        /// Buffer for the frame being received. InPos counts the bytes stored so far and is also
        /// the index of the next byte. Prot2_Parse resets it at 255, so this byte-sized counter
        /// never wraps.
        /// </summary>
        private byte[] InBuff = new byte[256];
        private byte InPos = 0x00;


        /// <summary>
        /// Address of the last request. A reply whose first byte differs is dropped, unless this is
        /// 0, which accepts any address.
        /// </summary>
        byte SndAddr;
        MBfunction SndFunction;
        /// <summary>
        /// Register range of the last request. It is handed to eventFncRead because a read reply
        /// does not repeat it.
        /// </summary>
        ushort SndRegStart;
        ushort SndRegCount;
        /// <summary>
        /// This is only set here, so with the base ModBUS2_Message only Error and Warning messages
        /// are raised. Progress and Info messages are filtered out.
        /// </summary>
        private MB2_MessageLevel MessageLevel = MB2_MessageLevel.Warning;
        public ModBUS_L2(SConn Conn)
        {
            _Connection = Conn;
            InPos = 0;
        }
        //==========================================
        // Запуск приёма данных
        //==========================================
        internal void Start()
        {
            System.Diagnostics.Debug.Write("MB2 Start ...\n");
            // Each call adds one more subscription. Calling Start twice without Stop would make
            // every byte be parsed twice.
            _Connection.BytesReceived += new SConn_Data_Handler(Conn_BytesReceived);
        }
        //==========================================
        // Остановка приёма данных
        //==========================================
        internal void Stop()
        {
            // Removing a new delegate instance works because delegate equality compares the target
            // and the method.
            _Connection.BytesReceived -= new SConn_Data_Handler(Conn_BytesReceived);
            System.Diagnostics.Debug.Write("MB2 Stop ...\n");
        }




        //==========================================
        // Проверка приёмного буфера на неразобранные данные
        //==========================================
        public void ProtFlush()
        {
            // Reports leftover bytes of an unfinished or rejected frame as a Warning. It does not
            // clear them; SendReadPacket resets InPos after writing.
            StringBuilder sb = new StringBuilder();
            // Если есть неразобранные данные, сообщить 
            if (InPos > 0)
            {
                // Expected length of a 03 reply: address, function, byte count, data and two CRC
                // bytes. It is read even with fewer than three bytes buffered, but only printed
                // when InPos > 2.
                int len = 5 + InBuff[2];
                sb.Clear();
                sb.Append("MB2 Flush:");
                for (int i = 0; i < InPos; i++)
                {
                    sb.AppendFormat(" {0:X2}", InBuff[i]);
                }

                if (InPos > 2)// Информация об ожидаемой длине
                {
                    switch ((MBfunction)InBuff[1])
                    {
                        case MBfunction.ReadHoldingRegister:
                            sb.AppendFormat("   InPos={0} NeedBytes={1}\n", InPos, len);
                            break;
                    }
                }
                sb.Append("\n");
                ModBUS2_Message(MB2_MessageLevel.Warning, sb.ToString(), System.Drawing.Color.Blue);
            }
        }

        public int InBuffCount()
        {
            return InPos;
        }
        /// <summary>
        /// Returns a copy of the buffered bytes, as used by ModBUS_Master.RegisterRead for its
        /// error dump.
        /// </summary>
        public byte[] InBuffData()
        {
            byte[] Res = new byte[InPos];
            Buffer.BlockCopy(InBuff, 0, Res, 0, InPos);
            return Res;
        }

        /// <summary>
        /// Total frame length expected for the function in Buffer[1]. For example, a 03 reply with
        /// byte count 4 gives 3+4+2 = 9. Any other code gives 0, so the parser then runs its CRC
        /// test on every byte from the fourth onward.
        /// </summary>
        private int PacketLenComp(byte[] Buffer)
        {
            int res;
            switch ((MBfunction)Buffer[1])
            {
                case MBfunction.ReadHoldingRegister:
                    res = 3 + Buffer[2] + 2;// MBfnc03 Addr(1B)+Function(1B)+Length(1B)+Data(NB)+CRC(2B)
                    break;
                case MBfunction.ReadUser41Register:
                    res = 3 + Buffer[2] + 2;// MBfnc41 Addr(1B)+Function(1B)+Length(1B)+Data(NB)+CRC(2B)
                    break;
                case MBfunction.WriteMultipleRegister:
                    // Write replies echo only the start and count, so their length is fixed at 8.
                    res = 8;// MBfnc10 Addr(1B)+Function(1B)+Start(2B)+Registers(2B)+CRC(2B) 
                    break;
                case MBfunction.WriteUser42Register:
                    res = 8;// MBfnc42 Addr(1B)+Function(1B)+Start(2B)+Registers(2B)+CRC(2B) 
                    break;
                default:
                    res = 0;
                    break;
            }
            return res;
        }

        //==========================================
        // Разбор поступившего пакета
        //==========================================
        private void Prot2_Parse(byte BB)
        {
            StringBuilder sb = new StringBuilder();

            // Resets before the byte-sized InPos could pass 255 and wrap. The whole partial frame
            // is discarded and the new byte starts a fresh one.
            if (InPos >= InBuff.Length - 1)
            {
                ModBUS2_Message(MB2_MessageLevel.Error, String.Format("MB2 Parse buffer full, {0}B dropped", InPos), System.Drawing.Color.Red);
                InPos = 0;
            }

            InBuff[InPos++] = BB;


            // Dispatches on the position of the byte just stored. Position 1 is the address, 2 the
            // function, 3 the byte count or start high byte, and later positions test for a
            // complete frame.
            switch (InPos)
            {
                case 1:
                    // On a mismatch the byte is discarded at once, so the parser resynchronises on
                    // the next byte that equals the requested address.
                    if ((SndAddr != BB) && (SndAddr != 0))
                    {
                        sb.Clear();
                        sb.Append(String.Format("MB2 Parse SndAddr={0} RCV={1}", SndAddr, BB));
                        ModBUS2_Message(MB2_MessageLevel.Error, sb.ToString(), System.Drawing.Color.Red);
                        InPos = 0;
                        return;
                    }
                    break;
                case 2:
                    // A function byte with bit 7 set marks a Modbus exception reply. It stays in
                    // the buffer, and no check or event follows for it at this position.
                    if ((BB & 0x80) > 0)
                    {
                        return;
                    }
                    break;
                case 3:
                    break;
                default:
                    // Checked on each byte from the fourth on, so a frame completes when InPos
                    // reaches the computed length. The CRC is taken over the whole frame including
                    // its two CRC bytes, and a result of 0 is treated as valid.
                    if (InPos >= PacketLenComp(InBuff))
                    {
                        UInt16 crc;
                        //=================================================================
                        crc = CRC16.ComputeCrc(InBuff, InPos);
                        sb.Clear();
                        sb.Append(String.Format("MB2 RCV: {0}", MiscLib.Encoding.HexEncoding.ToString(InBuff, 0, InPos)));
                        if (crc == 0)
                        {
                            sb.Append(String.Format(" [{0}B CRC OK]", InPos));
                        }
                        else
                        {
                            sb.Append(String.Format(" [{0}B]", InPos));
                        }
                        sb.Append("\n");
                        ModBUS2_Message(MB2_MessageLevel.Progress, sb.ToString(), System.Drawing.Color.Blue);

                        if (crc == 0)
                        {
                            // Repeats the same receive line in green to mark a frame that passed
                            // the CRC.
                            ModBUS2_Message(MB2_MessageLevel.Progress, sb.ToString(), System.Drawing.Color.Green);
                            switch ((MBfunction)InBuff[1])
                            {
                                case MBfunction.ReadHoldingRegister:
                                case MBfunction.ReadUser41Register:
                                    // The byte count at InBuff[2] sizes the data copy, which
                                    // starts right after the three header bytes.
                                    byte[] Data = new byte[InBuff[2]];
                                    Buffer.BlockCopy(InBuff, 3, Data, 0, InBuff[2]);
                                    // The register range comes from the stored request, because
                                    // the reply does not carry it.
                                    OnFncRead((MBfunction)InBuff[1], SndRegStart, SndRegCount, Data);
                                    break;
                                case MBfunction.WriteMultipleRegister:
                                case MBfunction.WriteUser42Register:
                                    // A write reply reports the start and count, high byte first.
                                    OnFncWrite((MBfunction)InBuff[1], (ushort)(InBuff[2] * 256 + InBuff[3]), (ushort)(InBuff[4] * 256 + InBuff[5]));
                                    break;
                                default:
                                    break;
                            }
                            // The frame is consumed; the next byte starts a new one.
                            InPos = 0;
                        }
                        else
                        {
                            // On CRC failure InPos is kept, so later bytes are appended and the
                            // CRC test repeats on each one. This lasts until a send resets the
                            // buffer or it fills up.
                            ModBUS2_Message(MB2_MessageLevel.Error, sb.ToString(), System.Drawing.Color.Red);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs on whichever thread raises BytesReceived, so the parser and the events it raises
        /// run on that same thread.
        /// </summary>
        private void Conn_BytesReceived(Byte[] Bytes)
        {
            foreach (var b in Bytes)
            {
                Prot2_Parse(b);
            }
        }

        //==========================================
        // Отправка серии байтов перед пакетом
        //==========================================
        internal void SendBurst(int BurstCount, byte BurstByte)
        {
            // Fills BurstCount copies of BurstByte. ModBUS_Master writes these ahead of a request
            // when its BurstCount is above 0.
            byte[] BurstArray = new byte[BurstCount];
            for (int i = 0; i < BurstCount; i++)
            {
                BurstArray[i] = BurstByte;
            }
            if (_Connection.IsOpen)
            {
                try
                {
                    // Write failures are logged as Error messages and not rethrown.
                    _Connection.WriteBuffer(BurstArray, 0, BurstArray.Count());
                }
                catch (Exception ex)
                {
                    ModBUS2_Message(MB2_MessageLevel.Error, ex.Message, System.Drawing.Color.Blue);
                }
            }
        }
        //==========================================
        // Отправка пакета чтения
        //==========================================
        public bool SendReadPacket(byte Addr, MBfunction Function, ushort RegStart, ushort RegCount)
        {
            ProtFlush();

            UInt16 crc;
            byte[] Buffer = new byte[8];
            StringBuilder sb = new StringBuilder();
            //------------------------------------------------------------------
            Buffer[0] = SndAddr = Addr;
            Buffer[1] = (byte)Function;
            Buffer[2] = (byte)(RegStart / 256);
            Buffer[3] = (byte)(RegStart % 256);
            Buffer[4] = (byte)(RegCount / 256);
            Buffer[5] = (byte)(RegCount % 256);

            // The CRC over the first six bytes is appended low byte first, unlike the register
            // fields.
            crc = CRC16.ComputeCrc(Buffer, 6);
            Buffer[6] = (byte)(crc % 256);
            Buffer[7] = (byte)(crc / 256);
            //------------------------------------------------------------------
            SndFunction = Function;
            SndRegStart = RegStart;
            SndRegCount = RegCount;

            sb.Append("MB2 SND:");
            foreach (var by in Buffer)
            {
                sb.AppendFormat(" {0:X2}", by);
            }
            sb.Append("\n");
            ModBUS2_Message(MB2_MessageLevel.Progress, sb.ToString(), System.Drawing.Color.Blue);


            // True only when the frame was written.
            bool Sent = false;
            if (_Connection.IsOpen)
            {
                try
                {
                    _Connection.WriteBuffer(Buffer, 0, Buffer.Count());
                    Sent = true;
                }
                catch (Exception ex)
                {
                    ModBUS2_Message(MB2_MessageLevel.Error, ex.Message, System.Drawing.Color.Blue);
                }
            }

            // Clears the receive buffer after writing, so anything left from an earlier reply
            // cannot be joined to this one.
            InPos = 0;
            return Sent;
        }

        //==========================================
        // Отправка пакета записи
        //==========================================
        public void SendWritePacket(byte Addr, MBfunction Function, ushort RegStart, ushort RegCount, byte[] BytesData)
        {
            // Only the two write functions are framed; any other function throws.
            switch (Function)
            {
                case MBfunction.WriteMultipleRegister:
                case MBfunction.WriteUser42Register:
                    UInt16 crc;
                    // Layout is 7 header bytes (address, function, start, count, byte count), then
                    // N data bytes, then 2 CRC bytes. For example, 4 registers with 8 data bytes
                    // give 17 bytes.
                    byte[] Buffer = new byte[9 + BytesData.Count()];
                    StringBuilder sb = new StringBuilder();
                    //------------------------------------------------------------------
                    Buffer[0] = SndAddr = Addr;
                    Buffer[1] = (byte)Function;
                    Buffer[2] = (byte)(RegStart / 256);
                    Buffer[3] = (byte)(RegStart % 256);
                    Buffer[4] = (byte)(RegCount / 256);
                    Buffer[5] = (byte)(RegCount % 256);
                    Buffer[6] = (byte)(BytesData.Count());
                    BytesData.CopyTo(Buffer, 7);
                    // The CRC covers the header and data and is stored low byte first right after
                    // the data.
                    crc = CRC16.ComputeCrc(Buffer, (byte)(7 + BytesData.Count()));
                    Buffer[7 + (byte)BytesData.Count()] = (byte)(crc % 256);
                    Buffer[8 + (byte)BytesData.Count()] = (byte)(crc / 256);
                    //------------------------------------------------------------------
                    SndFunction = Function;
                    SndRegStart = RegStart;
                    SndRegCount = RegCount;

                    sb.Append("MB2 SND:");
                    foreach (var by in Buffer)
                    {
                        // Prints lowercase hex padded to two digits plus a space; for example,
                        // 0x0A prints as "0a ".
                        sb.Append(Convert.ToString(by, 16).PadLeft(2, '0').PadRight(3, ' '));
                    }
                    sb.Append("\n");
                    ModBUS2_Message(MB2_MessageLevel.Progress, sb.ToString(), System.Drawing.Color.Blue);

                    if (_Connection.IsOpen)
                    {
                        try
                        {
                            _Connection.WriteBuffer(Buffer, 0, Buffer.Count());
                        }
                        catch (Exception ex)
                        {
                            ModBUS2_Message(MB2_MessageLevel.Error, ex.Message, System.Drawing.Color.Blue);
                        }
                    }
                    break;
                default:
                    throw (new System.Exception(String.Format("MB2 SendReadPacket unsuported function {0}", Function)));

            }

            // Reached only for the supported functions, since the default case throws before it.
            InPos = 0;

        }

        /// <summary>
        /// Drops the message when no handler is attached or when ML is above MessageLevel.
        /// </summary>
        protected virtual void ModBUS2_Message(MB2_MessageLevel ML, string MessageString, System.Drawing.Color color)
        {
            if (eventMessage == null)
                return;

            if (ML <= MessageLevel)
            {
                eventMessage(MessageString, color);
            }
        }
        /// <summary>
        /// Virtual so that a subclass can see decoded replies before the public event does.
        /// </summary>
        protected virtual void OnFncRead(MBfunction Function, ushort RegStart, ushort RegCount, byte[] Data)
        {
            if (eventFncRead != null)
                eventFncRead(Function, RegStart, RegCount, Data);
        }
        protected virtual void OnFncWrite(MBfunction Function, ushort RegStart, ushort RegCount)
        {
            if (eventFncWrite != null)
                eventFncWrite(Function, RegStart, RegCount);
        }
    }
}
