/*
 * Runs each table through a read, an edit, a write and a second read on the manager behind
 * Register.Manager. The tests check that edited entries come back and that neighbouring entries
 * stay as they were.
 */
using System.Collections.Generic;
using System.Linq;
using Veltano.PluManager;
using Xunit;

namespace Veltano.PluManager.Tests
{
    /// <summary>
    /// Tax, department and recycle tables through CommunicationManager against the stand-in.
    /// </summary>
    public class TableTests
    {
        /// <summary>
        /// Every test works on the one manager Register exposes, so the lists it holds carry over
        /// from call to call within a test.
        /// </summary>
        static CommunicationManager Manager { get { return Register.Manager; } }

        [Fact]
        public void TaxRates_SetThenGetKeepsFractionalRates()
        {
            Register.Ok(COMMUNICATION_COMMAND.GET_TAX_RATES);
            Assert.Equal(7, Manager.TaxItemsList.Count);
            Assert.Equal(18, Manager.TaxItemsList[0].Rate);

            TaxItem tax = Manager.TaxItemsList[5];
            tax.InUse = true;
            tax.SpZw = 1;
            tax.Rate = 7.25;
            Register.Ok(COMMUNICATION_COMMAND.SET_TAX_RATES);

            // Clearing the list means the values asserted below cannot be the edited objects left
            // over from before the write.
            Manager.TaxItemsList = null;
            Register.Ok(COMMUNICATION_COMMAND.GET_TAX_RATES);
            Assert.True(Manager.TaxItemsList[5].InUse);
            Assert.Equal(1, Manager.TaxItemsList[5].SpZw);
            // 7.25 checks that a rate with a fractional part survives the write and read without
            // losing that fraction.
            Assert.Equal(7.25, Manager.TaxItemsList[5].Rate);
            // Index 6 was not touched, so it must still read as not in use.
            Assert.False(Manager.TaxItemsList[6].InUse);
            Assert.Equal(7.25, Manager.GetTaxRates()[5].Rate);
        }

        [Fact]
        public void Departments_SetThenGetKeepsNamesAfterTheNoGroupEntry()
        {
            Register.Ok(COMMUNICATION_COMMAND.GET_GROUPS);
            Assert.Equal(21, Manager.DepartmentItemsList.Count);
            Assert.Equal("No group", Manager.DepartmentItemsList[0].Name);
            Assert.Equal("Food", Manager.DepartmentItemsList[1].Name);

            // The name uses Polish letters outside ASCII, so the round trip checks that such
            // characters survive encoding.
            Manager.DepartmentItemsList[7].Name = "Piekarnia ŻÓŁW";
            Register.Ok(COMMUNICATION_COMMAND.SET_DEPARTMENTS);

            Manager.DepartmentItemsList = null;
            Register.Ok(COMMUNICATION_COMMAND.GET_GROUPS);
            Assert.Equal("Piekarnia ŻÓŁW", Manager.DepartmentItemsList[7].Name);
            // The Index read back must still match the entry's position in the list.
            Assert.Equal(7, Manager.DepartmentItemsList[7].Index);
            Assert.Equal("Food", Manager.DepartmentItemsList[1].Name);
        }

        [Fact]
        public void RecycleItems_SetThenGetKeepsNameAndPrice()
        {
            Register.Ok(COMMUNICATION_COMMAND.GET_RECYCLE_ITEMS);
            Assert.Equal(101, Manager.RecycleItemsList.Count);
            Assert.Equal("No recycle fee", Manager.RecycleItemsList[0].Name);
            Assert.Equal("Bottle", Manager.RecycleItemsList[1].Name);
            Assert.Equal(0.25, Manager.RecycleItemsList[1].UnitPrice);

            // Entry 3 gets a new name and a fractional price while entry 1 stays as read, which
            // the last assertion checks.
            Manager.RecycleItemsList[3].Name = "Can";
            Manager.RecycleItemsList[3].UnitPrice = 0.29;
            Register.Ok(COMMUNICATION_COMMAND.SET_RECYCLE_ITEMS);

            // Here the list is not cleared first, and the result of GetRecycleItems is checked
            // instead of the property.
            List<RecycleItem> back = Manager.GetRecycleItems();
            Assert.Equal("Can", back[3].Name);
            Assert.Equal(0.29, back[3].UnitPrice);
            Assert.Equal("Bottle", back[1].Name);
        }
    }
}
