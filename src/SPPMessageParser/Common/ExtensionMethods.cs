using System;

namespace SPPMessageParser.Common
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// The end index is exclusive; end below start makes a negative length and throws.
        /// </summary>
        public static T[] SubArray<T>(this T[] data, int startIndex, int endIndex)
        {
            int len = endIndex - startIndex;
            T[] dest = new T[len];
            Array.Copy(data, startIndex, dest, 0, len);
            return dest;
        }

        /// <summary>
        /// CRC-16/XMODEM (polynomial 0x1021, initial value 0, no reflection, no final XOR),
        /// returned as two bytes, low byte first, as the frame carries it.
        /// </summary>
        public static byte[] CalculateCRC16(this byte[] data)
        {
            ushort crc = 0;
            foreach (byte item in data)
            {
                crc ^= (ushort)(item << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return new byte[] { (byte)(crc & 0xff), (byte)(crc >> 8) };
        }
    }
}
