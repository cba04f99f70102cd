using System;
using System.Linq;
using System.Text;

namespace BelreVel
{
    /// <summary>
    /// Paths passed between the app and the utility as hex of their UTF-16 bytes, so that no
    /// character of a path can break the line-based protocol.
    /// </summary>
    public static class UnicodeFunctions
    {
        public static string UnicodeStringToByteArrayString(this string text)
        {
            return string.Concat(Encoding.Unicode.GetBytes(text).Select(b => b.ToString("X2")));
        }

        public static string ByteArrayStringToString(this string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return Encoding.Unicode.GetString(bytes);
        }
    }
}
