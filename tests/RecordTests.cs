/*
 * Checks the byte and text formats that records are built from and read back with, with no
 * register involved. PLU items are written as full binary records, short records, CSV text and
 * byte lists, and `PluParser` reads them back. Fixed-width text records cut each field to its
 * width, and `DataConvertor` handles packed BCD numbers and BER-style lengths. Each test builds a
 * value, encodes it, and compares exact bytes or the decoded fields.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Veltano.PluManager;
using Xunit;

namespace Veltano.PluManager.Tests
{
    /// <summary>
    /// The records and encodings the register jobs rest on.
    /// </summary>
    public class RecordTests
    {
        /// <summary>
        /// Builds one item with every commonly encoded field set to a distinct, recognisable value,
        /// so misplaced fields show up in the asserts.
        /// </summary>
        static PluItem Sample()
        {
            PluItem item = new PluItem();
            item.Index = 5;
            item.Name = "Mleko łaciate";
            item.UnitPrice = 12.5;
            item.Barcode = 5901234123457;
            item.Stock = 120;
            item.StockDiff = 3;
            item.ProductGroup = 2;
            item.Tax = 2;
            item.RecyclePackage = 7;
            return item;
        }

        [Fact]
        public void PluRecord_GetBytesIsReadBackByParse()
        {
            byte[] record = Sample().GetBytes();

            // A full record is 73 bytes. It starts with the index 5 in four bytes and ends with
            // RecyclePackage 7 in its last four bytes.
            Assert.Equal(73, record.Length);
            Assert.Equal(new byte[] { 0, 0, 0, 5 }, record.Take(4).ToArray());
            Assert.Equal(0x40, record[0x2D]);
            Assert.Equal(2, record[0x44]);
            Assert.Equal(new byte[] { 0, 0, 0, 7 }, record.Skip(0x45).ToArray());

            // Two records followed by 10 zero bytes: the parser returns exactly two items, so a
            // tail shorter than one record produces nothing.
            List<byte> two = new List<byte>(record);
            two.AddRange(PluItem.GetBytes(new List<PluItem> { Sample() }));
            two.AddRange(new byte[10]);
            List<PluItem> items = PluParser.Parse(two);

            Assert.Equal(2, items.Count);
            PluItem back = items[1];
            Assert.Equal(5, back.Index);
            Assert.Equal("Mleko łaciate", back.Name);
            // The price, barcode and stock come back exactly as set, and the Polish name survives
            // the encode and decode.
            Assert.Equal(12.5, back.UnitPrice);
            Assert.Equal(5901234123457, back.Barcode);
            Assert.Equal(120, back.Stock);
            Assert.Equal(3, back.StockDiff);
            Assert.Equal(2, back.ProductGroup);
        }

        [Fact]
        public void PluCsv_CountsFromZeroAndStopsAtAShortLine()
        {
            // Columns are index, name, a misc code, price in hundredths, barcode, three numbers, a
            // placeholder, tax and recycle package. The fifth line has too few columns and ends
            // parsing, so item 20 is never read.
            string text = "0;Milk;13;129;5900000000001;10;1;3;x;2;4\n" +
                          "9;Bread;0;250;0;0;0;0;x;1;0\n" +
                          "10;Nine;8;1;0;0;0;0;x\n" +
                          "11;Ten;8;1;0;0;0;0;x;3\n" +
                          "short;line\n" +
                          "20;Never;0;1;0;0;0;0;x;1;0\n";
            // The text is encoded as ISO-8859-2 bytes, the form the parser receives.
            List<PluItem> items = PluParser.ParseCsv(new List<byte>(Encoding.GetEncoding("ISO-8859-2").GetBytes(text)));

            Assert.Equal(4, items.Count);
            // A CSV index of 0 becomes Index 1, and an index of 9 becomes 10.
            Assert.Equal(1, items[0].Index);
            Assert.Equal("Milk", items[0].Name);
            // A misc code of 13 is read as used with department 5; the Bread line's code 0 gives
            // an unused item.
            Assert.True(items[0].IsUsed);
            Assert.Equal(5, items[0].Department);
            // The price column "129" becomes 1.29.
            Assert.Equal(1.29, items[0].UnitPrice);
            Assert.Equal(5900000000001, items[0].Barcode);
            Assert.Equal(3, items[0].ProductGroup);
            Assert.Equal(2, items[0].Tax);
            Assert.Equal(4, items[0].RecyclePackage);
            Assert.Equal(10, items[1].Index);
            Assert.False(items[1].IsUsed);
            // A line that ends right after the placeholder leaves both tax and recycle package at
            // 0. A line with one more column sets only the tax.
            Assert.Equal(0, items[2].Tax);
            Assert.Equal(0, items[2].RecyclePackage);
            Assert.Equal(3, items[3].Tax);
            Assert.Equal(0, items[3].RecyclePackage);
        }

        [Fact]
        public void PriceText_AndShortRecord_RoundToTheNearestHundredth()
        {
            PluItem item = Sample();
            item.Name = "Żółty ser twardy";
            // 0.29 × 100 evaluates to slightly under 29 in double arithmetic, so the price must be
            // rounded to 29, not truncated to 28. This holds for the CSV text, the BCD price at
            // offset 0x0B of the short record (00 00 29), and RecycleItem's CSV.
            item.UnitPrice = 0.29;
            Assert.Equal("29", item.ToCsvString().Split(';')[3]);
            Assert.Equal(new byte[] { 0, 0, 0x29 }, item.GetShortBytes().Skip(0x0B).Take(3).ToArray());

            RecycleItem recycle = new RecycleItem();
            recycle.UnitPrice = 0.29;
            Assert.Equal("29", recycle.ToCsvString().Split(';')[1]);
        }

        [Fact]
        public void PluCopy_ShortRecordAndByteList_KeepWhatTheItemHolds()
        {
            PluItem read = Sample();
            read.Name = "Tea";
            read.Misc = 0x0D;
            read.Barcode = 123;
            read.UnitPrice = 1.234;
            // The copy constructor must carry over the name, the misc code, the barcode and the
            // price so the encodings below see them.
            PluItem copy = new PluItem(read);

            byte[] record = copy.GetShortBytes();
            // The short record puts the name in 10 NUL-padded bytes, the misc code at 0x0A, and
            // the barcode as ASCII digits in 6 NUL-padded bytes from 0x0E.
            Assert.Equal("Tea\0\0\0\0\0\0\0", Encoding.ASCII.GetString(record, 0, 10));
            Assert.Equal(0x0D, record[0x0A]);
            Assert.Equal("123\0\0\0", Encoding.ASCII.GetString(record, 0x0E, 6));
            // In the byte-list form the misc code is written in decimal (13), and the price 1.234
            // becomes 123 hundredths.
            string[] fields = Encoding.Default.GetString(copy.GetBytesList().ToArray()).Split(';');
            Assert.Equal("13", fields[2]);
            Assert.Equal("123", fields[3]);
        }

        [Fact]
        public void FixedTextRecords_CutEachFieldToItsWidthAndLeaveAMissingOneZero()
        {
            MerchantAddressInfo address = new MerchantAddressInfo { StreetName = new string('s', 50), BuildingNumber = new string('b', 20),
                PostalCode = "12345678", PlaceName = new string('p', 50), PostOffice = new string('o', 50) };
            // The street is cut to 40 and the building number to 15, followed by 15 zero bytes.
            // The postal code is cut to 5, and the place and post office to 40 each.
            Assert.Equal(new string('s', 40) + new string('b', 15) + new string('\0', 15) + "12345" + new string('p', 40) + new string('o', 40),
                Encoding.ASCII.GetString(address.GetBytes()));

            ServiceData service = new ServiceData { FirmwareName = new string('f', 20), PersonelName = new string('n', 20),
                Surname = new string('s', 20), TelNo = new string('1', 20), TelNo2 = new string('2', 20) };
            // Every service field is cut to 14 characters.
            Assert.Equal(new string('f', 14) + new string('n', 14) + new string('s', 14) + new string('1', 14) + new string('2', 14),
                Encoding.ASCII.GetString(service.GetBytes()));

            UserInfo user = new UserInfo { TaxIdentityNumber = "123-456-78-90", UserName = new string('u', 85), HeadofTaxOffice = new string('h', 12), CashNo = "123" };
            // The user record's field widths are 10, 80, 10 and 2; "123" as the cash number
            // becomes "12".
            Assert.Equal("123-456-78" + new string('u', 80) + new string('h', 10) + "12", Encoding.ASCII.GetString(user.GetBytes()));

            MerchantInfo merchant = new MerchantInfo { ServiceProvider = new string('p', 12), PersonelNameSurname = new string('n', 45), PersonelLicenceId = new string('l', 9) };
            Assert.Equal(new string('p', 10) + new string('n', 40) + new string('l', 8), Encoding.ASCII.GetString(merchant.GetBytes()));

            // The recycle name is cut to 21 bytes, and the price 0.5 follows as the single binary
            // byte 50 (hundredths).
            byte[] recycle = new RecycleItem { Name = new string('r', 30), UnitPrice = 0.5 }.GetBytes();
            Assert.Equal(new string('r', 21), Encoding.ASCII.GetString(recycle, 0, 21));
            Assert.Equal(50, recycle[21]);
        }

        [Fact]
        public void PluInfo_EachRecordStaysItsOwnAndOnlyFlagOneIsSold()
        {
            List<byte> data = new List<byte>();
            // Each info record is 13 bytes: a 4-byte BCD item number, an 8-byte BCD barcode and a
            // flag byte.
            data.AddRange(new byte[] { 0, 0, 0, 0x07, 0, 0, 0, 0, 0, 0, 0x12, 0x34, 1 });
            data.AddRange(new byte[] { 0, 0, 0x01, 0x00, 0, 0, 0, 0, 0, 0, 0, 0x99, 2 });
            List<PluItemInfo> infos = PluParser.ParsePluItemInfo(data);

            Assert.Equal(2, infos.Count);
            Assert.Equal(7, infos[0].ItemNumber);
            // Index is the item number plus one: 7 gives 8, and BCD 00 00 01 00 (100) gives 101.
            Assert.Equal(8, infos[0].Index);
            Assert.Equal(1234, infos[0].Barcode);
            // Flag 1 means sold; flag 2 does not.
            Assert.True(infos[0].IsSold);
            Assert.Equal(101, infos[1].Index);
            Assert.Equal(99, infos[1].Barcode);
            Assert.False(infos[1].IsSold);
        }

        [Fact]
        public void Bcd_WritesHighDigitsFirstAndDropsWhatDoesNotFit()
        {
            byte[] dest = new byte[4];
            DataConvertor.DecimalToBCD(1234, ref dest);
            // 1234 goes into the last two bytes as 0x12 0x34, and the leading bytes stay zero.
            Assert.Equal(new byte[] { 0, 0, 0x12, 0x34 }, dest);
            Assert.Equal(1234, DataConvertor.BCDToDecimal(dest));

            byte[] small = new byte[2];
            // 123456 does not fit in two bytes, so only the low four digits, 3456, are kept.
            DataConvertor.DecimalToBCD(123456L, ref small);
            Assert.Equal(new byte[] { 0x34, 0x56 }, small);
            byte[] barcode = new byte[8];
            DataConvertor.DecimalToBCD(5901234123457L, ref barcode);
            // The 13-digit barcode fills 8 bytes with a leading zero digit and still decodes to
            // the same long.
            Assert.Equal(new byte[] { 0, 0x05, 0x90, 0x12, 0x34, 0x12, 0x34, 0x57 }, barcode);
            Assert.Equal(5901234123457, DataConvertor.BCDToLong(barcode));
        }

        [Theory]
        [InlineData(127u, new byte[] { 0x7F })]
        [InlineData(200u, new byte[] { 0x81, 0xC8 })]
        [InlineData(300u, new byte[] { 0x82, 0x01, 0x2C })]
        public void BerLength_IsWrittenAndReadBack(uint length, byte[] expected)
        {
            byte[] buffer;
            // Lengths up to 127 take one byte. Longer ones start with 0x80 plus the count of
            // length bytes that follow: 200 becomes 81 C8, and 300 becomes 82 01 2C.
            DataConvertor.SetLength(out buffer, length);
            Assert.Equal(expected, buffer);

            // The length is placed after three leading bytes and read from offset 3. `next` must
            // then point just past the length bytes, which here is the end of the packet.
            byte[] packet = new byte[] { 0xDF, 0xE0, 0x22 }.Concat(buffer).ToArray();
            uint next = 0;
            Assert.Equal(length, DataConvertor.GetFieldLenSizeAndNextPos(packet, 3, ref next, false));
            Assert.Equal((uint)packet.Length, next);
        }

        [Fact]
        public void TaxRecord_IsInUseSpZwAndHundredthsLowByteFirst()
        {
            TaxItem tax = new TaxItem();
            tax.InUse = true;
            tax.SpZw = 3;
            tax.Rate = 18.5;
            // The bytes are the in-use flag, then SpZw, then the rate in hundredths with the low
            // byte first: 18.5 becomes 1850 = 0x073A, written 3A 07.
            Assert.Equal(new byte[] { 1, 3, 0x3A, 0x07 }, tax.GetBytes());
        }
    }
}
