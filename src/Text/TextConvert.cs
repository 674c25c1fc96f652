/*
 * Converts strings for Japanese mail. Text is encoded as ISO-2022-JP, and the bytes are carried as
 * a string with one char per byte, which can then be Base64-encoded and wrapped as a MIME encoded
 * word for headers. Null input to any public method throws ArgumentNullException.
 */
using System;
using System.Text;

namespace Jaldavan.Text
{
    public static class TextConvert
    {
        static TextConvert()
        {
            // shift_jis and ISO-2022-JP come from the code page encodings, which .NET only knows
            // once they are registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public static byte[] ToSjis(string value)
        {

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            Encoding sjisEnc = Encoding.GetEncoding("shift_jis");

            byte[] bytes = sjisEnc.GetBytes(value.ToCharArray());


            return bytes;

        }

        public static string UnicodeStringToJisBase64(string value)
        {

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            return StringToBase64(UnicodeStringToJIS(value));

        }

        public static string UnicodeStringToJIS(string value)
        {

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            Encoding jisEnc = Encoding.GetEncoding("ISO-2022-JP");

            byte[] bytes = jisEnc.GetBytes(value);


            // Each byte becomes the char with the same code, so later steps can treat the string
            // as bytes again.
            return BytesToString(bytes);

        }

        public static string StringToBase64(string value)
        {

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // ASCII encoding gives back the original bytes only because ISO-2022-JP output stays
            // within 7 bits; a char above 0x7F would be replaced.
            Byte[] bytes = Encoding.ASCII.GetBytes(value);
            return Convert.ToBase64String(bytes);

        }

        public static string BytesToString(byte[] value)
        {

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            char[] chars = Array.ConvertAll(value, delegate(byte vt) { return Convert.ToChar(vt); });
            return new string(chars);

        }

        public static string UnicodeStringToJisBase64BEncodingString(string value)
        {

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // Example: "A" encodes to the single byte 0x41, which is "QQ==" in Base64, giving
            // "=?ISO-2022-JP?B?QQ==?=".
            return string.Format("=?ISO-2022-JP?B?{0}?=",UnicodeStringToJisBase64(value));

        }
    }
}
