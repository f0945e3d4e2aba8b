/*
 * Formats bytes as hex text for log lines: each byte becomes two upper-case digits, with one space
 * between bytes and none at either end. The whole-array form passes Offset 0 and the full length
 * to the range form.
 */
using System;
using System.Text;

namespace MiscLib.Encoding
{
    /// <summary>
    /// Writes bytes as two-digit upper-case hex separated by spaces, such as "01 03 02".
    /// </summary>
    public static class HexEncoding
    {
        public static string ToString(byte[] Bytes)
        {
            return ToString(Bytes, 0, Bytes.Length);
        }

        public static string ToString(byte[] Bytes, int Offset, int Count)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = Offset; i < Offset + Count; i++)
            {
                if (i > Offset)
                {
                    sb.Append(' ');
                }
                sb.AppendFormat("{0:X2}", Bytes[i]);
            }
            return sb.ToString();
        }
    }
}
