namespace SOLNOTEC.Support
{
    public static class SOLNOTECCopy
    {
        #region BytesToString

        /// <summary>
        /// Converts a byte array to a string emulating the behavior of system.text.encoding.ascii.getstring(byte[])
        /// </summary>
        /// <param name="data">the data to convert, if omitted an empty string is returned</param>
        /// <returns>the new string based on the binary data</returns>
        public static string BytesToString(byte[] data)
        {
            if (data == null) return string.Empty;
            // Each byte becomes the char with the same code, 0 to 255, so StringToBytes gives back
            // the same bytes.
            char[] chars = new char[data.Length];
            for (int i = 0; i < data.Length; i++)
                chars[i] = (char)data[i];
            return new string(chars);
        }
        #endregion

        #region StringToBytes

        /// <summary>
        /// Converts a string to a byte array emulating the behavior of system.text.encoding.ascii.getbytes(string)
        /// </summary>
        /// <param name="data">the data to convert, if omitted an empty array is returned</param>
        /// <returns>the new byte array based on the string</returns>
        public static byte[] StringToBytes(string data)
        {
            if (data==null) return new byte[0];
            byte[] bytes = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
                bytes[i] = (byte)data[i];
            return bytes;
        }
        #endregion

        #region ToBinaryString

        /// <summary>
        /// Converts a string of \xXX hexadecimal ascii codes to a string of 8-bit binary values
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string ToBinaryString(string input)
        {
            // "A\x41B" gives "AAB". An escape needs two hex digits, so "\x4" at the end, or
            // "\xZZ", is copied as typed.
            if (string.IsNullOrEmpty(input)) return string.Empty;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == '\\' && i + 3 < input.Length && input[i + 1] == 'x')
                {
                    int high = HexDigitValue(input[i + 2]);
                    int low = HexDigitValue(input[i + 3]);
                    if (high >= 0 && low >= 0)
                    {
                        sb.Append((char)((high << 4) | low));
                        // Skips 'x' and both digits; the loop's i++ passes the last one.
                        i += 3;
                        continue;
                    }
                }
                sb.Append(input[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// -1 marks a character that is not a hex digit, which leaves the escape as typed.
        /// </summary>
        private static int HexDigitValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
        #endregion
    }
}
