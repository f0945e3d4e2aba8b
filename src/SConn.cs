/*
 * Wraps a SerialPort: Open applies the line settings and opens it, WriteBuffer sends raw bytes,
 * and each DataReceived event becomes one BytesReceived call with a new array of the bytes read.
 * DataReceived is raised on a secondary thread, so subscribers run there and must guard any state
 * they share. One arrival may hold part of a frame or several frames, so callers buffer until a
 * frame is whole.
 */
using System;
using System.IO.Ports;

namespace SerConnLib
{
    /// <summary>
    /// The serial connection: wraps a SerialPort and raises BytesReceived once for each arrival.
    /// </summary>
    public class SConn
    {
        public event SConn_Data_Handler BytesReceived;

        private SerialPort Port = new SerialPort();

        public SConn()
        {
            Port.DataReceived += new SerialDataReceivedEventHandler(Port_DataReceived);
        }

        public bool IsOpen
        {
            get { return Port.IsOpen; }
        }

        public string PortName
        {
            get { return Port.PortName; }
            set { Port.PortName = value; }
        }

        /// <summary>
        /// Returns whether the port is open; a port that can't be opened gives false.
        /// </summary>
        public bool Open(string PortName, int PortBaudrate, int PortDataBits, Parity PortParity, StopBits PortStopBits)
        {
            try
            {
                Port.PortName = PortName;
                Port.BaudRate = PortBaudrate;
                Port.DataBits = PortDataBits;
                Port.Parity = PortParity;
                Port.StopBits = PortStopBits;
                Port.Open();
            }
            catch (Exception ex)
            {
                // Failures are only written to debug output; the returned IsOpen is what tells the
                // caller.
                System.Diagnostics.Debug.WriteLine(String.Format("SConn Open {0}: {1}", PortName, ex.Message));
            }
            return Port.IsOpen;
        }

        public void Close()
        {
            Port.Close();
        }

        public void WriteBuffer(byte[] Buffer, int Offset, int Count)
        {
            Port.Write(Buffer, Offset, Count);
        }

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] Bytes = new byte[Port.BytesToRead];
            int Count = Port.Read(Bytes, 0, Bytes.Length);
            // No event is raised when nothing was read or nobody has subscribed.
            if (Count > 0 && BytesReceived != null)
            {
                // Read may give fewer bytes than BytesToRead reported, so the array is cut to the
                // count actually read.
                Array.Resize(ref Bytes, Count);
                BytesReceived(Bytes);
            }
        }
    }
}
