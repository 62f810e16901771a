/*
 * Formats bytes as uppercase two-digit hex after a caller-given lead, separated by spaces and
 * broken into rows of 20.
 */
using System.Text;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECDump
    {
        #region Hex

        public static string Hex(string lead, string data)
        {
            // Each character is reduced to its low byte by StringToBytes before formatting.
            return Hex(lead, SOLNOTECCopy.StringToBytes(data));
        }

        public static string Hex(string lead, byte[] data)
        {
            if (lead == null) lead = string.Empty;
            // A null lead becomes empty; null or empty data returns the lead alone.
            if (data == null || data.Length == 0) return lead;
            const int wrap = 20; // wraps every 20
            int rowCount = (data.Length + wrap - 1) / wrap;
            StringBuilder b = new StringBuilder(lead.Length + data.Length * 3 + rowCount * 2);
            b.Append(lead);
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0)
                {
                    // Before indices 20, 40 and so on, the verbatim string appends the escape text
                    // itself, which SOLNOTECCopy.ToBinaryString turns into CR LF. Example: 25
                    // bytes give 20 on the first row and 5 on the second.
                    if (i % wrap == 0)
                        b.Append(@"\x0D\x0A"); // \r\n when wrapping
                    else
                        b.Append(' ');
                }
                b.Append(data[i].ToString(@"X2"));
            }
            return b.ToString();
        }
        #endregion
    }
}
