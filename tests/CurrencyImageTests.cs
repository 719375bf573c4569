/*
 * Round-trips foreign currencies and the receipt image through the shared manager. Values go into
 * its config or ImageData, the set or upload command runs, and the local copy is cleared. The get
 * or download must then bring the values back, so they can only come from the register. One test
 * builds its own manager on a fresh pseudo-terminal, where nothing answers, to see a failing step
 * end the command with an exception.
 */
using System.Collections.Generic;
using System.Linq;
using Veltano.PluManager;
using Veltano.PluManager.Exceptions;
using Xunit;

namespace Veltano.PluManager.Tests
{
    /// <summary>
    /// Foreign currencies and the receipt image through CommunicationManager against the stand-in.
    /// </summary>
    public class CurrencyImageTests
    {
        static CommunicationManager Manager { get { return Register.Manager; } }

        static ForeignCurrencyItem Currency(int no, string name, string rate, short code, string sign)
        {
            ForeignCurrencyItem item = new ForeignCurrencyItem(4);
            item.No = no;
            item.Name = name;
            item.RawRate = ulong.Parse(rate);
            item.Code = code;
            item.Sign = sign;
            item.SignDirection = 'L';
            item.ThousandsSeparator = ' ';
            item.CentSeparator = ',';
            item.CentDigitNumber = 2;
            return item;
        }

        [Fact]
        public void ForeignCurrencies_SetThenGetGivesThemBack()
        {
            Manager.Config.ForeignCurrencyList = new List<ForeignCurrencyItem> { Currency(0, "EUR", "43215", 978, "E"), Currency(1, "CZK", "1712", 203, "Kč") };
            Register.Ok(COMMUNICATION_COMMAND.SET_FOREIGN_CURRENCIES);

            // A fresh ConfigurationData empties the list, so whatever the get fills in can only
            // come from the register.
            Manager.Config = new CommunicationManager.ConfigurationData();
            Register.Ok(COMMUNICATION_COMMAND.GET_FOREIGN_CURRENCIES);
            List<ForeignCurrencyItem> back = Manager.Config.ForeignCurrencyList;
            Assert.Equal(4, back.Count);
            Assert.Equal("EUR", back[0].Name);
            Assert.Equal(43215ul, back[0].RawRate);
            Assert.Equal(978, back[0].Code);
            Assert.Equal("E", back[0].Sign);
            Assert.Equal("CZK", back[1].Name);
            Assert.Equal("Kč", back[1].Sign);
            Assert.Equal('L', back[1].SignDirection);
            Assert.Equal(' ', back[1].ThousandsSeparator);
            Assert.Equal(',', back[1].CentSeparator);
            Assert.Equal(2, back[1].CentDigitNumber);
            Assert.Equal(1, back[1].No);
        }

        [Fact]
        public void ForeignCurrency_NameTooLongIsRefusedBeforeSending()
        {
            Manager.Config.ForeignCurrencyList = new List<ForeignCurrencyItem> { Currency(2, "USDX", "39000", 840, "$") };
            CommunicationManager.CommunicationManagerCompletedEventArgs result = Register.Run(COMMUNICATION_COMMAND.SET_FOREIGN_CURRENCIES);

            Assert.Equal(COMMUNICATION_MESSAGE.EXCEPTION, result.Message);
            Assert.Contains("Invalid Argument length", Assert.IsType<EcrCommunicationException>(result.Exception).DebugDescription);
            // Slot 2 still reads back with no name, so the refused currency never reached the
            // register; no other test writes slot 2.
            Register.Ok(COMMUNICATION_COMMAND.GET_FOREIGN_CURRENCIES);
            Assert.Equal("", Manager.Config.ForeignCurrencyList[2].Name);
        }

        [Fact]
        public void Image_UploadThenDownloadGivesTheSameBytes()
        {
            Register.Ok(COMMUNICATION_COMMAND.GET_IMAGE_INFO);
            // GET_IMAGE_INFO leaves ImageData at the register's size, 384 × 96 / 8 = 4608 bytes.
            Assert.Equal(384 * 96 / 8, Manager.ImageData.Length);

            // The pattern moves by one in each 512-byte block, so a swapped block shows up: byte
            // 513 is (513 × 7 + 1) mod 256 = 8.
            byte[] image = Enumerable.Range(0, Manager.ImageData.Length).Select(i => (byte)(i * 7 + i / 512)).ToArray();
            Manager.ImageData = (byte[])image.Clone();
            Register.Ok(COMMUNICATION_COMMAND.IMAGE_UPLOAD);

            // With ImageData null beforehand, a pass can only come from bytes the download wrote.
            Manager.ImageData = null;
            Register.Ok(COMMUNICATION_COMMAND.IMAGE_DOWNLOAD);
            Assert.Equal(image, Manager.ImageData);
        }

        [Fact]
        public void ImageDownload_StopsWithTheSizeStepsFailure()
        {
            // A fresh pseudo-terminal with nothing on its other end: the size step fails.
            CommunicationManager manager = new CommunicationManager("/dev/ptmx");
            CommunicationManager.CommunicationManagerCompletedEventArgs result = Register.Run(manager, COMMUNICATION_COMMAND.IMAGE_DOWNLOAD, null, null);

            Assert.Equal(COMMUNICATION_MESSAGE.EXCEPTION, result.Message);
            Assert.IsType<EcrCommunicationException>(result.Exception);
        }
    }
}
