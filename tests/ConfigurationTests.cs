/*
 * Exercises the register and configuration commands end to end and checks what each one leaves in
 * the manager's state. Most tests share one manager through `Register`, set a field on
 * `Manager.Config` or the manager itself, and run a SET command. They then clear that field, run
 * the matching GET, and assert the value came back from the register rather than surviving in
 * memory. Failures are checked on the completion result, through its `Message` and `Exception`,
 * and nothing is thrown to the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veltano.PluManager;
using Veltano.PluManager.Exceptions;
using Xunit;

namespace Veltano.PluManager.Tests
{
    /// <summary>
    /// The register and configuration jobs, through CommunicationManager against the stand-in.
    /// </summary>
    public class ConfigurationTests
    {
        /// <summary>
        /// Every test except the first goes through this one shared manager. Config, passwords and
        /// the current command therefore carry over between tests, so each test sets or downloads
        /// what it reads before asserting.
        /// </summary>
        static CommunicationManager Manager { get { return Register.Manager; } }

        [Fact]
        public void OpenRegister_KnowsItsSerialAfterTheFirstReplyAndRefusesAMissingPort()
        {
            // A fresh manager is built here so the test can observe the serial number being filled
            // in by its first reply.
            CommunicationManager manager = new CommunicationManager(Register.Port);
            Assert.Equal(Register.Port, manager.Port);
            Register.Run(manager, COMMUNICATION_COMMAND.GET_FIRMWARE_INFO, null, null);
            Assert.Equal("SIM4200000017", manager.CashRegisterSerialNumber);

            // Assigning the same port again must leave the manager usable; the next command is
            // still expected to succeed.
            manager.Port = Register.Port;
            Assert.Equal(COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL, Register.Run(manager, COMMUNICATION_COMMAND.GET_PRINTER_INTENSITY, null, null).Message);

            // Constructing against a port that does not exist fails in the constructor itself, not
            // later on the first command.
            Assert.Throws<EcrCommunicationException>(() => new CommunicationManager("/dev/ttyS_missing"));
        }

        [Fact]
        public void FirmwareInfo_GivesNameAndVersion()
        {
            Register.Ok(COMMUNICATION_COMMAND.GET_FIRMWARE_INFO);
            Assert.Equal("STAND-IN REGISTER", Manager.CashRegisterName);
            Assert.Equal("01.07", Manager.CashRegisterVersion);
        }

        [Fact]
        public void SyncTimeDate_IsAccepted()
        {
            Register.Ok(COMMUNICATION_COMMAND.SYNC_TIME_DATE);
        }

        [Fact]
        public void HeaderAndFooter_UploadThenDownloadKeepsTextAndBoldMarks()
        {
            // The header and footer line counts come from this query, and the download below pads
            // its arrays to exactly these lengths: 6 for the header, 4 for the footer.
            Register.Ok(COMMUNICATION_COMMAND.GET_HD_FD_MSG_INFO);
            Assert.Equal(6, Manager.Config.HeaderMaxLines);
            Assert.Equal(4, Manager.Config.FooterMaxLines);

            Manager.Config.HeaderLinesArray = new[] { "●ŁÓDŹ MARKET●", "Main street 1" };
            Manager.Config.FooterLinesArray = new[] { "Thank ●you●" };
            Register.Ok(COMMUNICATION_COMMAND.SET_HEADER_INFO);
            Register.Ok(COMMUNICATION_COMMAND.SET_FOOTER_INFO);

            // The arrays are cleared so the asserts can only pass if the downloads refill them
            // from the register.
            Manager.Config.HeaderLinesArray = null;
            Manager.Config.FooterLinesArray = null;
            Register.Ok(COMMUNICATION_COMMAND.HEADER_DOWNLOAD);
            Register.Ok(COMMUNICATION_COMMAND.FOOTER_DOWNLOAD);
            // Two header lines were sent and six come back; the four unset lines arrive as empty
            // strings. The bold marks and the Polish letters survive the round trip unchanged.
            Assert.Equal(new[] { "●ŁÓDŹ MARKET●", "Main street 1", "", "", "", "" }, Manager.Config.HeaderLinesArray);
            Assert.Equal(new[] { "Thank ●you●", "", "", "" }, Manager.Config.FooterLinesArray);
        }

        [Fact]
        public void HeaderLine_LongerThanTheRegisterAllowsIsRefusedBeforeSending()
        {
            Register.Ok(COMMUNICATION_COMMAND.GET_HD_FD_MSG_INFO);
            // The 41-character second line is over the limit the query above reports.
            Manager.Config.HeaderLinesArray = new[] { "kept", new string('x', 41) };
            // Run returns the completion result instead of failing the test, so the refusal can be
            // inspected.
            CommunicationManager.CommunicationManagerCompletedEventArgs result = Register.Run(COMMUNICATION_COMMAND.SET_HEADER_INFO);

            Assert.Equal(COMMUNICATION_MESSAGE.EXCEPTION, result.Message);
            EcrCommunicationException error = Assert.IsType<EcrCommunicationException>(result.Exception);
            Assert.Contains("Invalid Argument chars", error.DebugDescription);
            // After the refusal the first line is still on the register and the oversized second
            // line is not. This shows the lines are checked one at a time, in order.
            Register.Ok(COMMUNICATION_COMMAND.HEADER_DOWNLOAD);
            Assert.Equal("kept", Manager.Config.HeaderLinesArray[0]);
            Assert.NotEqual(new string('x', 41), Manager.Config.HeaderLinesArray[1]);
        }

        [Fact]
        public void PercentRates_AreSetAndReadBack()
        {
            // The rates are plain integers here; the test only checks that the same numbers come
            // back.
            Manager.Config.MinusPercentRate = 250;
            Manager.Config.PlusPercentRate = 1275;
            Register.Ok(COMMUNICATION_COMMAND.SET_PERCENT_RATES);
            Manager.Config.MinusPercentRate = 0;
            Manager.Config.PlusPercentRate = 0;
            Register.Ok(COMMUNICATION_COMMAND.GET_PERCENT_RATES);
            Assert.Equal(250, Manager.Config.MinusPercentRate);
            Assert.Equal(1275, Manager.Config.PlusPercentRate);

            // The second half uses the single-rate commands, and each one must round-trip
            // independently of the combined SET/GET pair above.
            Manager.Config.MinusPercentRate = 300;
            Manager.Config.PlusPercentRate = 400;
            Register.Ok(COMMUNICATION_COMMAND.SET_MINUS_PERCENT_RATE);
            Register.Ok(COMMUNICATION_COMMAND.SET_PLUS_PERCENT_RATE);
            Manager.Config.MinusPercentRate = 0;
            Manager.Config.PlusPercentRate = 0;
            Register.Ok(COMMUNICATION_COMMAND.GET_MINUS_PERCENT_RATE);
            Register.Ok(COMMUNICATION_COMMAND.GET_PLUS_PERCENT_RATE);
            Assert.Equal(300, Manager.Config.MinusPercentRate);
            Assert.Equal(400, Manager.Config.PlusPercentRate);
        }

        [Fact]
        public void PrinterIntensity_IsSetAndReadBack()
        {
            Manager.Config.PrinterIntensity = 4;
            Register.Ok(COMMUNICATION_COMMAND.SET_PRINTER_INTENSITY);
            // Zeroing the field first means the assert below can only pass if the GET overwrote
            // it.
            Manager.Config.PrinterIntensity = 0;
            Register.Ok(COMMUNICATION_COMMAND.GET_PRINTER_INTENSITY);
            Assert.Equal(4, Manager.Config.PrinterIntensity);
        }

        [Fact]
        public void RegisterError_ReachesTheCompletionEventAsCheckErrorPutsIt()
        {
            // 99 is a value the register refuses. The refusal comes back through the completion
            // event with the register's error code and a readable message.
            Manager.Config.PrinterIntensity = 99;
            CommunicationManager.CommunicationManagerCompletedEventArgs result = Register.Run(COMMUNICATION_COMMAND.SET_PRINTER_INTENSITY);

            Assert.Equal(COMMUNICATION_MESSAGE.EXCEPTION, result.Message);
            EcrCommunicationException error = Assert.IsType<EcrCommunicationException>(result.Exception);
            Assert.Equal(LowLevelCommunication.ErrorCode.INVALID_ARGUMENT, error.Error);
            Assert.Equal("The cash register refused a value as invalid", error.Message);
        }

        [Fact]
        public void BarcodeTypes_AreSetAndReadBack()
        {
            byte[] types = { 3, 1, 4, 1, 5, 9, 2, 6, 5, 3 };
            // A clone is handed over so the expected array stays untouched whatever the manager
            // does with the one it holds.
            Manager.Config.BarcodeTypes = (byte[])types.Clone();
            Register.Ok(COMMUNICATION_COMMAND.SET_BARCODE_TYPES);
            // A zero-filled array of the full count gives the GET a target to fill without keeping
            // the uploaded values.
            Manager.Config.BarcodeTypes = new byte[CommunicationManager.BARCODE_TYPE_COUNT];
            Register.Ok(COMMUNICATION_COMMAND.GET_BARCODE_TYPE);
            Assert.Equal(types, Manager.Config.BarcodeTypes);
        }

        [Fact]
        public void AllConfig_SetThenGetKeepsTheChanges()
        {
            // Running GET first fills every array, so the indexed writes below do not hit null or
            // short arrays.
            Register.Ok(COMMUNICATION_COMMAND.GET_ALL_CONFIG);
            CommunicationManager.ConfigurationData config = Manager.Config;
            config.HeaderLinesArray[2] = "All config";
            config.FooterLinesArray[3] = "●Bye●";
            config.PrinterIntensity = 2;
            config.BarcodeTypes[9] = 7;
            Register.Ok(COMMUNICATION_COMMAND.SET_ALL_CONFIG);

            // A brand-new ConfigurationData proves the values below were read back from the
            // register. The same GET also reports the foreign currency name length (4) and sets
            // the manager's code page (1250).
            Manager.Config = new CommunicationManager.ConfigurationData();
            Register.Ok(COMMUNICATION_COMMAND.GET_ALL_CONFIG);
            Assert.Equal("All config", Manager.Config.HeaderLinesArray[2]);
            Assert.Equal("●Bye●", Manager.Config.FooterLinesArray[3]);
            Assert.Equal(2, Manager.Config.PrinterIntensity);
            Assert.Equal(7, Manager.Config.BarcodeTypes[9]);
            Assert.Equal(4, Manager.Config.ForeignCurrencyNameLength);
            Assert.Equal(1250u, Manager.CodePage);
        }

        [Fact]
        public void Passwords_AreSetAsBinaryAndReadBack()
        {
            // The master password is set, cleared locally, then read back.
            Manager.MasterPassword = 4321;
            Register.Ok(COMMUNICATION_COMMAND.SET_MASTER_PASSWORD);
            Manager.MasterPassword = 0;
            Register.Ok(COMMUNICATION_COMMAND.GET_MASTER_PASSWORD);
            Assert.Equal(4321, Manager.MasterPassword);

            Manager.ClerkPass = new CommunicationManager.ClerkPassword { ClerkNumber = 2, Password = 777 };
            Register.Ok(COMMUNICATION_COMMAND.SET_CLERK_PASSWORD);
            // Only the password is cleared; ClerkNumber stays 2, so the GET reads back the same
            // clerk that was set.
            Manager.ClerkPass.Password = 0;
            Register.Ok(COMMUNICATION_COMMAND.GET_CLERK_PASSWORD);
            Assert.Equal(777, Manager.ClerkPass.Password);
        }

        [Fact]
        public void Events_ReportStatusProgressAndCompletion()
        {
            // Status and progress events are collected here while the command runs.
            List<CommunicationManager.CommunicationManagerEventArgs> changes = new List<CommunicationManager.CommunicationManagerEventArgs>();
            Manager.Config.BarcodeTypes = new byte[CommunicationManager.BARCODE_TYPE_COUNT];
            CommunicationManager.CommunicationManagerCompletedEventArgs result = Register.Run(Manager, COMMUNICATION_COMMAND.GET_BARCODE_TYPE, changes, null);

            Assert.Equal(COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL, result.Message);
            Assert.Null(result.Exception);
            // Once the command completes, the manager's current command is back to NONE.
            Assert.Equal(COMMUNICATION_COMMAND.NONE, Manager.CurrentCmd);
            // Events can arrive after the completion result, so the test waits and then reads the
            // list under the same lock that guards additions.
            System.Threading.Thread.Sleep(200);
            lock (changes)
            {
                // Barcode start codes are walked up to 9, and the status text names the one being
                // read.
                Assert.Contains(changes, c => c.Message == COMMUNICATION_MESSAGE.UPDATE_STATUS && c.Status == "Reading barcode type of start code 9");
                Assert.Contains(changes, c => c.Message == COMMUNICATION_MESSAGE.UPDATE_PROGRESSBAR);
            }
        }

        [Fact]
        public void None_CompletesAsSuccessful()
        {
            // NONE sends nothing and still completes as a success.
            Assert.Equal(COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL, Register.Run(COMMUNICATION_COMMAND.NONE).Message);
        }

        [Fact]
        public void Cancel_EndsTheCommandAndTheLineStaysUsable()
        {
            List<CommunicationManager.CommunicationManagerEventArgs> changes = new List<CommunicationManager.CommunicationManagerEventArgs>();
            // The last argument is called with the manager, here to cancel the command it started.
            CommunicationManager.CommunicationManagerCompletedEventArgs result =
                Register.Run(Manager, COMMUNICATION_COMMAND.GET_ALL_CONFIG, changes, m => m.Cancel());

            Assert.Equal(COMMUNICATION_MESSAGE.EXCEPTION, result.Message);
            Assert.IsType<EcrCommunicationException>(result.Exception);
            // The register still answers the request sent before the cancel took hold; a caller's
            // next command comes after that reply has landed.
            System.Threading.Thread.Sleep(500);
            // The line is expected to work again after a cancel, without reopening the manager.
            Register.Ok(COMMUNICATION_COMMAND.GET_FIRMWARE_INFO);
        }
    }
}
