using System;
using System.Text;

namespace Veltano.PluManager
{
    /// <summary>
    /// Builds the 155-byte merchant address record. Every field is ISO-8859-2 text at a fixed
    /// offset, and unused bytes stay zero.
    /// </summary>
    public class MerchantAddressInfo
    {
        public string StreetName { get; set; }
        public string BuildingNumber { get; set; }
        public string ApartmentNumber { get; set; }
        public string PostalCode { get; set; }
        public string PlaceName { get; set; }
        public string PostOffice { get; set; }

        public byte[] GetBytes()
        {
            // Field widths come from the gaps between offsets: street 40, building 15, apartment
            // 15, postal code 5, place 40, post office 40. For example, 115 + 40 = 155.
            byte[] data = new byte[155];

            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(StreetName), 0, data, 0,  Encoding.GetEncoding("ISO-8859-2").GetBytes(StreetName).Length);
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(BuildingNumber), 0, data, 40,  Encoding.GetEncoding("ISO-8859-2").GetBytes(BuildingNumber).Length);
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(ApartmentNumber), 0, data, 55,  Encoding.GetEncoding("ISO-8859-2").GetBytes(ApartmentNumber).Length);
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(PostalCode), 0, data, 70,  Encoding.GetEncoding("ISO-8859-2").GetBytes(PostalCode).Length);
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(PlaceName), 0, data, 75,  Encoding.GetEncoding("ISO-8859-2").GetBytes(PlaceName).Length);
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(PostOffice), 0, data, 115, Encoding.GetEncoding("ISO-8859-2").GetBytes(PostOffice).Length);


            return data;
        }
    }
}
