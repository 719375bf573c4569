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
            // 15, postal code 5, place 40, post office 40. For example, 115 + 40 = 155. Longer
            // text is cut to its field's width, and a missing apartment number leaves its field
            // zero.
            byte[] data = new byte[155];

            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(StreetName), 0, data, 0,  Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(StreetName).Length, 40));
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(BuildingNumber), 0, data, 40,  Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(BuildingNumber).Length, 15));
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(ApartmentNumber ?? ""), 0, data, 55,  Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(ApartmentNumber ?? "").Length, 15));
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(PostalCode), 0, data, 70,  Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(PostalCode).Length, 5));
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(PlaceName), 0, data, 75,  Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(PlaceName).Length, 40));
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(PostOffice), 0, data, 115, Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(PostOffice).Length, 40));


            return data;
        }
    }
}
