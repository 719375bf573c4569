using System;
using System.Text;

namespace Veltano.PluManager
{
    /// <summary>
    /// Builds the 58-byte service provider record from ISO-8859-2 text at fixed offsets.
    /// </summary>
    public class MerchantInfo
    {
        public string ServiceProvider { get; set; }
        public string PersonelNameSurname { get; set; }
        public string PersonelLicenceId { get; set; }

        public byte[] GetBytes()
        {
            // Field widths are provider 10, name and surname 40, and licence id 8. Any byte not
            // written by a field stays zero.
            byte[] data = new byte[58];

            
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(ServiceProvider), 0, data, 0, Encoding.GetEncoding("ISO-8859-2").GetBytes(ServiceProvider).Length);
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(PersonelNameSurname), 0, data, 10, Encoding.GetEncoding("ISO-8859-2").GetBytes(PersonelNameSurname).Length);
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(PersonelLicenceId), 0, data, 50, Encoding.GetEncoding("ISO-8859-2").GetBytes(PersonelLicenceId).Length);
            return data;
        }
    }
}
