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
            // Field widths are provider 10, name and surname 40, and licence id 8; longer text is
            // cut to its field's width. Any byte not written by a field stays zero.
            byte[] data = new byte[58];

            
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(ServiceProvider), 0, data, 0, Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(ServiceProvider).Length, 10));
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(PersonelNameSurname), 0, data, 10, Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(PersonelNameSurname).Length, 40));
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(PersonelLicenceId), 0, data, 50, Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(PersonelLicenceId).Length, 8));
            return data;
        }
    }
}
