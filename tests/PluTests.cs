using System.Collections.Generic;
using System.Linq;
using Veltano.PluManager;
using Veltano.PluManager.Exceptions;
using Xunit;

namespace Veltano.PluManager.Tests
{
    /// <summary>
    /// The PLU jobs through CommunicationManager against the stand-in, whose PLU number 5
    /// (Index 6, "Water") has sales recorded.
    /// </summary>
    public class PluTests
    {
        static CommunicationManager Manager { get { return Register.Manager; } }

        /// <summary>
        /// Stock 40, group 1 and tax 2 are what the read-back checks expect; IsModified is set
        /// because only modified items are sent, as the unchanged item in the upload test shows.
        /// </summary>
        static PluItem Item(int index, string name, double price, long barcode)
        {
            PluItem item = new PluItem();
            item.Index = index;
            item.Name = name;
            item.UnitPrice = price;
            item.Barcode = barcode;
            item.Stock = 40;
            item.ProductGroup = 1;
            item.Tax = 2;
            item.IsModified = true;
            return item;
        }

        static PluItem Find(List<PluItem> items, int index)
        {
            // Single throws when no item, or more than one, has the index, so a missing or
            // duplicated record fails the test here.
            return items.Single(i => i.Index == index);
        }

        [Fact]
        public void PluStats_FillListsInfo()
        {
            Register.Ok(COMMUNICATION_COMMAND.GET_PLU_STATS);
            CommunicationManager.ListInfos info = Manager.ListsInfo;
            Assert.Equal(300, info.PluEntries);
            Assert.Equal(0, info.PluFirstUsedEntry);
            // The check is at least 120 because Coffee sits at PLU 120, and the upload test may
            // already have programmed PLU 199 (Index 200).
            Assert.True(info.PluLastUsedEntry >= 120);
            Assert.Equal(7, info.TaxEntries);
            Assert.Equal(20, info.DepartmentEntries);
        }

        [Fact]
        public void AllPluItems_FillEverySlotAndPlaceEachItemAtItsIndex()
        {
            Register.Ok(COMMUNICATION_COMMAND.GET_ALL_PLU_ITEMS);
            List<PluItem> items = Manager.PluItemsList;
            Assert.Equal(300, items.Count);
            Assert.Equal("Bread", items[0].Name);
            Assert.Equal(2.5, items[0].UnitPrice);
            Assert.True(items[0].IsUsed);
            Assert.Equal(1, items[0].Department);
            Assert.Equal("Water", items[5].Name);
            Assert.Equal(5900000000028, items[5].Barcode);
            // PLU 2 is never programmed, and such a slot reads back with Tax −1.
            Assert.Equal(-1, items[2].Tax);

            Assert.Equal("Water", Manager.GetPlus()[5].Name);
        }

        [Fact]
        public void PluRangeAndPage_AreReadAsBinaryRecords()
        {
            // The range and page downloads are called directly on a SerialCommunication for the
            // same port, without the manager.
            SerialCommunication serial = new SerialCommunication(Register.Port);
            List<PluItem> range = serial.DownloadPluRange(0, 5);
            Assert.Equal("Bread", Find(range, 1).Name);
            Assert.Equal(0.99, Find(range, 6).UnitPrice);
            Assert.Equal(5900000000028, Find(range, 6).Barcode);
            Assert.True(Find(range, 6).IsUsed);

            List<byte> page = serial.PluPageDownload(0);
            // Page 0 is PLU 0 to 7: eight 73-byte records, 584 bytes, with unprogrammed slots
            // included, so the parser places Water at position 5.
            Assert.Equal(8 * 73, page.Count);
            Assert.Equal("Water", PluParser.Parse(page)[5].Name);
        }

        [Fact]
        public void SetAllPluItems_ModifiedItemsReachTheRegister()
        {
            PluItem unchanged = Item(13, "Not sent", 1, 5900000000103);
            unchanged.IsModified = false;
            // Index 11 and 200 go to PLU 10 and 199; item 13 stays unmodified, so it is not sent
            // and its slot reads back with an empty name.
            Manager.PluItemsList = new List<PluItem> { Item(11, "Rolls", 0.29, 5900000000080), unchanged, Item(200, "Tea", 4.1, 5900000000097) };
            Register.Ok(COMMUNICATION_COMMAND.SET_ALL_PLU_ITEMS);

            Register.Ok(COMMUNICATION_COMMAND.GET_ALL_PLU_ITEMS);
            PluItem rolls = Find(Manager.PluItemsList, 11);
            Assert.Equal("Rolls", rolls.Name);
            Assert.Equal(0.29, rolls.UnitPrice);
            Assert.Equal(5900000000080, rolls.Barcode);
            Assert.Equal(40, rolls.Stock);
            Assert.Equal(2, rolls.Tax);
            Assert.Equal("Tea", Find(Manager.PluItemsList, 200).Name);
            Assert.Equal("", Find(Manager.PluItemsList, 13).Name);
        }

        [Fact]
        public void SetAllPluItems_TouchingASoldPluIsRefusedAndWritesNothing()
        {
            // Juice is a new PLU whose only tie to a sold item is Water's barcode, 5900000000028,
            // and that alone gets the upload refused.
            Manager.PluItemsList = new List<PluItem> { Item(30, "Juice", 3, 5900000000028) };
            CommunicationManager.CommunicationManagerCompletedEventArgs result = Register.Run(COMMUNICATION_COMMAND.SET_ALL_PLU_ITEMS);
            Assert.Equal(COMMUNICATION_MESSAGE.EXCEPTION, result.Message);
            Assert.Equal("The register holds sales for some of these PLU items. Print the PLU sales report first.", result.Exception.Message);

            // Here the sold item is Water itself at Index 6, listed after a harmless new item.
            Manager.PluItemsList = new List<PluItem> { Item(31, "Juice", 3, 5900000000110), Item(6, "Water", 9, 5900000000028) };
            Assert.Equal(COMMUNICATION_MESSAGE.EXCEPTION, Register.Run(COMMUNICATION_COMMAND.SET_ALL_PLU_ITEMS).Message);

            // Index 30 and 31 stay empty and Water keeps 0.99, so neither refusal stored any item,
            // not even the one listed ahead of the sold one.
            Register.Ok(COMMUNICATION_COMMAND.GET_ALL_PLU_ITEMS);
            Assert.Equal("", Find(Manager.PluItemsList, 30).Name);
            Assert.Equal("", Find(Manager.PluItemsList, 31).Name);
            Assert.Equal(0.99, Find(Manager.PluItemsList, 6).UnitPrice);
        }

        [Fact]
        public void UpdatePriceStock_ChangesProgrammedItems()
        {
            Register.Ok(COMMUNICATION_COMMAND.GET_ALL_PLU_ITEMS);
            // Index 121 is Coffee at PLU 120; only its price and stock change on the downloaded
            // list, and the name, left alone, must survive the update.
            PluItem coffee = Find(Manager.PluItemsList, 121);
            coffee.UnitPrice = 13.29;
            coffee.Stock = 7;
            Register.Ok(COMMUNICATION_COMMAND.UPDATE_PLU_PRICE_STOCK);

            Register.Ok(COMMUNICATION_COMMAND.GET_ALL_PLU_ITEMS);
            coffee = Find(Manager.PluItemsList, 121);
            Assert.Equal(13.29, coffee.UnitPrice);
            Assert.Equal(7, coffee.Stock);
            Assert.Equal("Coffee", coffee.Name);
        }

        [Fact]
        public void DeleteAllPluItems_IsRefusedWhileSalesExist()
        {
            CommunicationManager.CommunicationManagerCompletedEventArgs result = Register.Run(COMMUNICATION_COMMAND.DELETE_ALL_PLU_ITEMS);

            Assert.Equal(COMMUNICATION_MESSAGE.EXCEPTION, result.Message);
            EcrCommunicationException error = Assert.IsType<EcrCommunicationException>(result.Exception);
            // Water's recorded sales stop the deletion, and Bread still being present shows that
            // nothing was cleared.
            Assert.Equal(LowLevelCommunication.ErrorCode.REPLY_ERROR_PLU_SALES_NOT_EMPTY, error.Error);
            Assert.Equal("PLU sales exist on the cash register. Print the PLU sales report first.", error.Message);
            Assert.Equal("Bread", Manager.GetPlus()[0].Name);
        }

        [Fact]
        public void AllPluDepTaxItems_DownloadChangeUploadDownloadKeepsTheChanges()
        {
            Register.Ok(COMMUNICATION_COMMAND.GET_ALL_PLU_DEP_TAX_ITEMS);
            // The changes span all four lists, so one upload must write the tax, department and
            // recycle tables as well as the modified PLU items.
            Manager.TaxItemsList[4].InUse = true;
            Manager.TaxItemsList[4].Rate = 5.5;
            Manager.DepartmentItemsList[9].Name = "Garden";
            Manager.RecycleItemsList[9].Name = "Crate";
            Manager.RecycleItemsList[9].UnitPrice = 1.15;
            PluItem milk = Manager.PluItemsList[1];
            milk.Name = "Milk 2%";
            milk.UnitPrice = 1.19;
            milk.IsModified = true;
            Register.Ok(COMMUNICATION_COMMAND.SET_ALL_PLU_DEP_TAX_ITEMS);

            // Nulling every list makes the second download the only source of what the asserts
            // see.
            Manager.TaxItemsList = null;
            Manager.DepartmentItemsList = null;
            Manager.RecycleItemsList = null;
            Manager.PluItemsList = null;
            Register.Ok(COMMUNICATION_COMMAND.GET_ALL_PLU_DEP_TAX_ITEMS);
            Assert.Equal(5.5, Manager.TaxItemsList[4].Rate);
            Assert.Equal("Garden", Manager.DepartmentItemsList[9].Name);
            Assert.Equal("Crate", Manager.RecycleItemsList[9].Name);
            Assert.Equal(1.15, Manager.RecycleItemsList[9].UnitPrice);
            Assert.Equal("Milk 2%", Manager.PluItemsList[1].Name);
            Assert.Equal(1.19, Manager.PluItemsList[1].UnitPrice);
            Assert.Equal("Water", Manager.PluItemsList[5].Name);
        }
    }
}
