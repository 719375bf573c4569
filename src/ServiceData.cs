using System;
using System.Text;

namespace Veltano.PluManager
{
    /// <summary>
    /// Builds the 70-byte service record. It holds five ISO-8859-2 fields of 14 bytes each.
    /// </summary>
    public class ServiceData
    {
        public string FirmwareName { get; set; }
        public string PersonelName { get; set; }
        public string Surname { get; set; }
        public string TelNo { get; set; }
        public string TelNo2 { get; set; }

        public byte[] GetBytes()
        {
            // The offsets step by 14: 0, 14, 28, 42 and 56. So 56 + 14 = 70. An empty string
            // writes nothing and leaves its field all zeros.
            byte[] data = new byte[70];

            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(FirmwareName), 0, data, 0,Encoding.GetEncoding("ISO-8859-2").GetBytes(FirmwareName).Length);
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(PersonelName), 0, data, 14,Encoding.GetEncoding("ISO-8859-2").GetBytes(PersonelName).Length);
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(Surname), 0, data, 28, Encoding.GetEncoding("ISO-8859-2").GetBytes(Surname).Length);
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(TelNo), 0, data, 42, Encoding.GetEncoding("ISO-8859-2").GetBytes(TelNo).Length);
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(TelNo2), 0, data, 56, Encoding.GetEncoding("ISO-8859-2").GetBytes(TelNo2).Length);
            return data;
        }
    }
}
