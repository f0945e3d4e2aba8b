namespace MiscLib
{
    public static class ByteArrayConvert
    {
        /// <summary>
        /// For example, { 1, 171 } gives "01 AB".
        /// </summary>
        public static string ByteArrayToHexString(byte[] Bytes)
        {
            return Encoding.HexEncoding.ToString(Bytes);
        }
    }
}
