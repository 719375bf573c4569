/*
 * Turns bytes received from a register into lists of item records. Input is either fixed-length
 * binary blocks, whose numeric fields are decoded by DataConvertor, or ISO-8859-2 text with
 * semicolon-separated fields. Each parser reads its input once, front to back, and returns the
 * items in input order. Two helpers read runs of bytes as decimal digits.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Veltano.PluManager
{
    class PluParser
    {
        /// <summary>
        /// Reads consecutive 73-byte records. Bytes 0-3 are the index, 4-44 the name, 45 misc,
        /// 46-49 the price in hundredths, 50-57 the barcode, 58-61 stock, 62-65 stock difference
        /// and 66-67 the group; bytes 68-72 are not read.
        /// </summary>
        public static List<PluItem> Parse(List<byte> data)
        {
            List<PluItem> items = new List<PluItem>();
            Console.WriteLine("Plu Parser ");
            // Only whole records are taken. With 150 bytes, 2*73=146 fits but 219 does not, so two
            // items result and the last 4 bytes are dropped.
            while ((items.Count + 1) * 73 <= data.Count)
            {
                PluItem item = new PluItem();
                item.Index = DataConvertor.BCDToDecimal(
                    data.GetRange(items.Count * 73, 4).ToArray()
                    );
                item.Name = Encoding.GetEncoding("ISO-8859-2").GetString(
                    data.GetRange(items.Count * 73 + 4, 41).ToArray()
                    ).TrimEnd(new char[] { '\0' });
                item.Misc = data[items.Count * 73 + 45];
                item.UnitPrice = DataConvertor.BCDToDecimal(
                    data.GetRange(items.Count * 73 + 46, 4).ToArray()
                    ) / 100.0;
                item.Barcode = DataConvertor.BCDToLong(
                    data.GetRange(items.Count * 73 + 50, 8).ToArray()
                    );
                item.Stock = DataConvertor.BCDToDecimal(
                    data.GetRange(items.Count * 73 + 58, 4).ToArray()
                    );
                item.StockDiff = DataConvertor.BCDToDecimal(
                    data.GetRange(items.Count * 73 + 62, 4).ToArray()
                    );
                item.ProductGroup = DataConvertor.BCDToDecimal(
                    data.GetRange(items.Count * 73 + 66, 2).ToArray()
                    );

                items.Add(item);
            }

            return items;
        }

        /// <summary>
        /// Treats each byte as one decimal digit, most significant first, so bytes 1, 2, 3 give
        /// 123; a count of zero returns 0.
        /// </summary>
        public static int GetIntFromData(List<byte> data, int start, int count)
        {
            int value = 0;

            for (int i = 0; i < count; i++)
                value = value * 10 + data[start + i];

            return value;
        }

        public static long GetLongFromData(List<byte> data, int start, int count)
        {
            long value = 0;

            for (int i = 0; i < count; i++)
                value = value * 10 + data[start + i];

            return value;
        }

        internal static List<PluItem> ParseCsv(List<byte> receive_list)
        {
            string receive_string = Encoding.GetEncoding("ISO-8859-2").GetString(receive_list.ToArray());
            string[] lines = receive_string.Split(new char[] { '\n' });
            List<PluItem> items = new List<PluItem>();

            foreach (string line in lines)
            {
                string[] parts = line.Split(new char[] { ';' });
                PluItem item = new PluItem();
                // Parsing stops entirely at the first line with fewer than 9 fields. That includes
                // the empty piece after a final newline, so no later lines are read.
                if (parts.Length < 9)
                    break;

                int int_val = 0;
                long long_val = 0;
                byte byte_val = 0;
                double double_val = 0.0;

                // A field that fails to parse yields 0, because TryParse sets its output to zero
                // on failure, so the reused variables carry nothing over. The stored index is the
                // text value plus one.
                int.TryParse(parts[0], out int_val);
                item.Index = int_val + 1;
                item.Name = parts[1].TrimEnd(new char[] { '\0' });
                byte.TryParse(parts[2], out byte_val);
                item.Misc = byte_val;
                // Price text is in hundredths, so 1250 becomes 12.5.
                double.TryParse(parts[3], out double_val);
                item.UnitPrice = double_val / 100.0;
                long.TryParse(parts[4], out long_val);
                item.Barcode = long_val;
                int.TryParse(parts[5], out int_val);
                item.Stock = int_val;
                int.TryParse(parts[6], out int_val);
                item.StockDiff = int_val;
                // Field 8, between group and tax, is skipped.
                int.TryParse(parts[7], out int_val);
                item.ProductGroup = int_val;
                // Tax and recycle package are fields 9 and 10; a shorter line gives 0 for them.
                byte.TryParse(parts.Length > 9 ? parts[9] : "", out byte_val);
                item.Tax = byte_val;
                int.TryParse(parts.Length > 10 ? parts[10] : "", out int_val);
                item.RecyclePackage = int_val;
                items.Add(item);
            }

            return items;
        }

        internal static List<PluItemInfo> ParsePluItemInfo(List<byte> receive_list)
        {
            List<PluItemInfo> items = new List<PluItemInfo>();
            PluItemInfo item = new PluItemInfo();
            Console.WriteLine("Plu Parser 3");
            // Records are 13 bytes: 0-3 item number, 4-11 barcode, and 12 a sold flag where only
            // the value 1 counts as sold. Trailing partial bytes are ignored, and Index is the
            // item number plus one.
            while ((items.Count + 1) * 13 <= receive_list.Count)
            {
                item.ItemNumber = DataConvertor.BCDToDecimal(
                    receive_list.GetRange(items.Count * 13, 4).ToArray()
                    );
                item.Index = item.ItemNumber + 1;
                item.Barcode = DataConvertor.BCDToLong(
                    receive_list.GetRange(items.Count * 13 + 4, 8).ToArray()
                    );
                item.IsSold = receive_list[items.Count * 13 + 12] == 1;

                items.Add(item);
            }

            return items;
        }
    }
}
