// Stand-in for the electronic cash register at the far end of the serial line (a device, not
// rebuilt). It reads the library's request frames from standard input and writes its reply frames
// to standard output; stubs/with-register.sh joins both to the pseudo-terminal that the library
// opens as its serial port. Frames and commands follow shared/PROTOCOL.md.
using System;
using System.IO;

namespace EcrStandIn
{
    static class Program
    {
        const byte STX = 0x02;

        static Stream m_input;

        static int Main(string[] args)
        {
            m_input = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();
            Register register = new Register();
            Console.Error.WriteLine("ready");

            try
            {
                while (true)
                {
                    if (Read() != STX)
                        continue;
                    int len = Read() << 8 | Read();
                    if (len < 2)
                        continue;
                    byte[] body = new byte[len - 2];
                    for (int i = 0; i < body.Length; i++)
                        body[i] = (byte)Read();
                    byte lrc = (byte)Read();
                    Read(); // ETX

                    byte[] reply = register.Handle(body, lrc);
                    output.Write(reply, 0, reply.Length);
                    output.Flush();
                }
            }
            catch (EndOfStreamException)
            {
                return 0;
            }
        }

        static int Read()
        {
            int b = m_input.ReadByte();
            if (b < 0)
                throw new EndOfStreamException();
            return b;
        }
    }
}
