using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Veltano.PluManager;
using Veltano.PluManager.Exceptions;
using Xunit;

namespace Veltano.PluManager.Tests
{
    /// <summary>
    /// The retry and cancel rules of LowLevelCommunication, against a line of the test's own: a
    /// pseudo-terminal whose far end reads each request and answers its status with one code, or
    /// not at all.
    /// </summary>
    public class LineTests
    {
        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        int m_requests;
        readonly SemaphoreSlim m_received = new SemaphoreSlim(0);

        /// <summary>
        /// Opens the line and answers at most max requests; returns the library's end.
        /// </summary>
        string OpenLine(byte? status, int max)
        {
            int fd = posix_openpt(0x102); // O_RDWR | O_NOCTTY
            grantpt(fd);
            unlockpt(fd);
            string port = Marshal.PtrToStringAnsi(ptsname(fd));
            byte[] body = Encoding.ASCII.GetBytes("SCRIPTED00001").Concat(new byte[] { 0xFF, 0x8F, 0x01, 7, 0xDF, 0xE0, 0xFF, 3, 1, 0, status ?? 0 }).ToArray();
            byte[] frame = new byte[] { 0, (byte)body.Length }.Concat(body).Concat(new[] { body.Aggregate((a, b) => (byte)(a ^ b)) }).ToArray();
            Thread far_end = new Thread(() =>
            {
                while (m_requests < max)
                {
                    byte[] head = Read(fd, 3);   // STX and the length of the rest
                    Read(fd, head[1] << 8 | head[2]);
                    Interlocked.Increment(ref m_requests);
                    m_received.Release();
                    if (status != null)
                        write(fd, frame, (IntPtr)frame.Length);
                }
            });
            far_end.IsBackground = true;
            far_end.Start();
            return port;
        }

        static byte[] Read(int fd, int count)
        {
            byte[] data = new byte[count], one = new byte[1];
            for (int n = 0; n < count; n++)
            {
                // read fails while the library's end is closed: it reopens the port for each command.
                while (read(fd, one, (IntPtr)1) != (IntPtr)1)
                    Thread.Sleep(10);
                data[n] = one[0];
            }
            return data;
        }

        [Fact]
        public void TransmissionErrorReplies_EndAfterTheRetries()
        {
            CommunicationManager manager = new CommunicationManager(OpenLine(1, 20));
            CommunicationManager.CommunicationManagerCompletedEventArgs result = Register.Run(manager, COMMUNICATION_COMMAND.GET_PRINTER_INTENSITY, null, null);

            Assert.Equal(COMMUNICATION_MESSAGE.EXCEPTION, result.Message);
            Assert.Equal(LowLevelCommunication.ErrorCode.TRANSMISSION_ERROR, Assert.IsType<EcrCommunicationException>(result.Exception).Error);
            Assert.Equal(4, m_requests);
        }

        [Fact]
        public void Cancel_WhileWaitingForTheReply_IsNotRetriedNorAnError()
        {
            CommunicationManager manager = new CommunicationManager(OpenLine(null, 5));
            CommunicationManager.CommunicationManagerCompletedEventArgs result = Register.Run(manager, COMMUNICATION_COMMAND.GET_FIRMWARE_INFO, null,
                m => { m_received.Wait(); m.Cancel(); });

            Assert.Equal(COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL, result.Message);
            Thread.Sleep(200);
            Assert.Equal(1, m_requests);
        }
    }
}
