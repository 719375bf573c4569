/*
 * Packs five text properties into one fixed 70-byte record, each encoded as ISO-8859-2 and placed
 * in its own 14-byte slot in property order.
 */
using System;
using System.Text;

namespace Veltano.PluManager
{
    public class ServiceData
    {
        public string FirmwareName { get; set; }
        public string PersonelName { get; set; }
        public string Surname { get; set; }
        public string TelNo { get; set; }
        public string TelNo2 { get; set; }

        /// <summary>
        /// Each call builds a fresh array from the current property values. A null property makes
        /// the encoding call throw before any array is returned.
        /// </summary>
        public byte[] GetBytes()
        {
            // The offsets step by 14: 0, 14, 28, 42 and 56. So 56 + 14 = 70. An empty string
            // writes nothing and leaves its field all zeros, and longer text is cut to 14 bytes.
            byte[] data = new byte[70];

            // The copy length is capped at the slot width, so text of exactly 14 bytes fills the
            // slot with no zero byte after it.
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(FirmwareName), 0, data, 0,Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(FirmwareName).Length, 14));
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(PersonelName), 0, data, 14,Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(PersonelName).Length, 14));
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(Surname), 0, data, 28, Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(Surname).Length, 14));
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(TelNo), 0, data, 42, Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(TelNo).Length, 14));
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(TelNo2), 0, data, 56, Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(TelNo2).Length, 14));
            return data;
        }
    }
}
