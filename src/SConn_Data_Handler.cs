namespace SerConnLib
{
    /// <summary>
    /// Carries the bytes of one arrival on the serial line.
    /// </summary>
    public delegate void SConn_Data_Handler(byte[] Bytes);
}
