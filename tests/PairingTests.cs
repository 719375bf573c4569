using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Veltano.PluManager;
using Xunit;

namespace Veltano.PluManager.Tests
{
    /// <summary>
    /// Pairing and echo through CommunicationManager against the stand-in.
    /// </summary>
    public class PairingTests
    {
        [Fact]
        public void Pairing_SavesTheRegisterWithTheKeyItNowHoldsAndEchoCompletes()
        {
            Register.Ok(COMMUNICATION_COMMAND.PAIRING_SESSION);

            CommunicationManager.PairedDevice device = CommunicationManager.GetPairedDevice();
            Assert.Equal("SIM4200000017", Encoding.ASCII.GetString(device.SerialNumber));
            Assert.Equal(16, device.Key.Length);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Environment.GetEnvironmentVariable("ECR_STATE"), "session.key")), device.Key);

            Register.Ok(COMMUNICATION_COMMAND.ECHO_MESSAGE);
        }

        [Fact]
        public void Echo_WithNothingPairedFails()
        {
            // Removes the saved device, wherever under Software the library keeps it.
            using (RegistryKey software = Registry.CurrentUser.CreateSubKey("Software"))
                foreach (string maker in software.GetSubKeyNames())
                    if (software.OpenSubKey(maker + @"\PluManager\Device") != null)
                        software.DeleteSubKeyTree(maker + @"\PluManager\Device");
            // The deletion covers every maker name under Software, so this holds whichever one the
            // library writes under; with no device saved, echo must stop with the library's own
            // message.
            Assert.Null(CommunicationManager.GetPairedDevice());

            CommunicationManager.CommunicationManagerCompletedEventArgs result = Register.Run(COMMUNICATION_COMMAND.ECHO_MESSAGE);
            Assert.Equal(COMMUNICATION_MESSAGE.EXCEPTION, result.Message);
            Assert.Equal("No cash register is paired yet. Run a pairing session first.", result.Exception.Message);
        }
    }
}
