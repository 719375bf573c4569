/*
 * Packs four text properties into one fixed 102-byte record, each encoded as ISO-8859-2 into its
 * own slot, with the tax number written first rather than in property order.
 */
using System;
using System.Text;

namespace Veltano.PluManager
{
    public class UserInfo
    {
        public string UserName { get; set; }
        public string TaxIdentityNumber { get; set; }
        public string HeadofTaxOffice { get; set; }
        public string CashNo { get; set; }

        public byte[] GetBytes()
        {
            // Field widths are tax number 10, user name 80, tax office head 10 and cash number 2.
            // For example, 100 + 2 = 102. Longer text is cut to its field's width.
            byte[] data = new byte[102];
            // ISO-8859-2 uses one byte per character, so a 12-character tax number gives 12 bytes
            // and only the first 10 are copied.
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(TaxIdentityNumber),  0, data, 0,Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(TaxIdentityNumber).Length, 10));
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(UserName), 0, data, 10, Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(UserName).Length, 80));            
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(HeadofTaxOffice), 0, data,90, Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(HeadofTaxOffice).Length, 10));
            // Only two bytes are kept, so a cash number of "123" is stored as "12".
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(CashNo), 0, data, 100, Math.Min(Encoding.GetEncoding("ISO-8859-2").GetBytes(CashNo).Length, 2));

            return data;
        }
    }
}
