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
    }
}
