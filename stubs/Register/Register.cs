// Stand-in for the electronic cash register: the state it keeps and its answers to the commands
// of shared/PROTOCOL.md. What is uploaded is what is downloaded afterwards.
using System;
using System.Collections.Generic;
using System.Text;

namespace EcrStandIn
{
    partial class Register
    {
        const byte OK = 0;
        const byte TRANSMISSION_ERROR = 1;
        const byte UNKNOWN_COMMAND = 3;
        const byte INVALID_NUMBER_OF_BYTES = 4;
        const byte INVALID_ARGUMENT = 5;
        const byte PLU_SALES_NOT_EMPTY = 8;

        const byte CMD_STATUS = 0xFF;

        static readonly byte[] Serial = Encoding.ASCII.GetBytes("SIM4200000017");
        static readonly Encoding Text = Encoding.GetEncoding("ISO-8859-2");

        const int HEADER_LINES = 6, FOOTER_LINES = 4, LINE_BYTES = 40, LINE_PRINTABLE = 32;
        const int BARCODE_START_CODES = 10;
        const int IMAGE_WIDTH = 384, IMAGE_HEIGHT = 96, IMAGE_CHUNK = 512;

        byte[][] m_header = new byte[HEADER_LINES][];
        byte[][] m_footer = new byte[FOOTER_LINES][];
        DateTime m_clock = DateTime.Now;
        byte m_intensity = 3;
        byte[] m_barcode_types = new byte[BARCODE_START_CODES];
        int m_minus_rate = 500, m_plus_rate = 1000;
        int m_master_password = 1234;
        int[] m_clerk_passwords = new int[8];
        byte m_speed;
        byte[] m_image = new byte[IMAGE_WIDTH * IMAGE_HEIGHT / 8];

        public Register()
        {
            for (int i = 0; i < HEADER_LINES; i++)
                m_header[i] = Text.GetBytes(i == 0 ? "\u0002STAND-IN SHOP\u0001" : "");
            for (int i = 0; i < FOOTER_LINES; i++)
                m_footer[i] = Text.GetBytes(i == 0 ? "THANK YOU" : "");
            for (int i = 0; i < BARCODE_START_CODES; i++)
                m_barcode_types[i] = (byte)(i % 3);
            InitTables();
            InitPairing();
        }

        /// <summary>
        /// Answers one request body: a status frame, then the data frame where the command has one.
        /// </summary>
        public byte[] Handle(byte[] body, byte lrc)
        {
            byte sum = 0;
            foreach (byte b in body)
                sum ^= b;
            if (sum != lrc || body.Length < 17 || body[13] != 0xFF || body[14] != 0x8B)
                return Frame(CMD_STATUS, new byte[] { TRANSMISSION_ERROR });

            int pos = 16;
            int group_len = ReadLength(body, ref pos);
            if (body[15] != 0x01)
                return Pairing(body[15], body, pos, group_len);

            byte cmd = body[pos + 2];
            pos += 3;
            int field_len = ReadLength(body, ref pos);
            int data_len = body[pos] | body[pos + 1] << 8;
            if (data_len + 2 > field_len)
                return Frame(CMD_STATUS, new byte[] { INVALID_NUMBER_OF_BYTES });
            byte[] data = new byte[data_len];
            Array.Copy(body, pos + 2, data, 0, data_len);

            byte[] reply = null;
            byte code;
            try
            {
                code = Execute(cmd, data, ref reply);
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException)
            {
                code = INVALID_NUMBER_OF_BYTES;
            }
            Console.Error.WriteLine("cmd {0} ({1} bytes) -> {2}", cmd, data.Length, code);

            List<byte> frames = new List<byte>(Frame(CMD_STATUS, new byte[] { code }));
            if (code == OK && reply != null)
                frames.AddRange(Frame(cmd, reply));
            else if (cmd == 36)
                frames.AddRange(Frame(cmd, new byte[2]));
            return frames.ToArray();
        }

        byte Execute(byte cmd, byte[] data, ref byte[] reply)
        {
            switch (cmd)
            {
                case 6:
                    if (data[0] >= m_clerk_passwords.Length || Word(data, 1) > 9999)
                        return INVALID_ARGUMENT;
                    m_clerk_passwords[data[0]] = Word(data, 1);
                    return OK;
                case 39:
                    if (data[0] >= m_clerk_passwords.Length)
                        return INVALID_ARGUMENT;
                    reply = Bcd(m_clerk_passwords[data[0]], 2);
                    return OK;
                case 7:
                    if (Word(data, 0) > 9999)
                        return INVALID_ARGUMENT;
                    m_master_password = Word(data, 0);
                    return OK;
                case 38:
                    reply = Bcd(m_master_password, 2);
                    return OK;
                case 8:
                    reply = new byte[] { HEADER_LINES, LINE_BYTES, LINE_PRINTABLE, FOOTER_LINES, LINE_BYTES, LINE_PRINTABLE };
                    return OK;
                case 9:
                    return StoreLine(m_header, data);
                case 11:
                    return StoreLine(m_footer, data);
                case 10:
                case 12:
                    byte[][] lines = cmd == 10 ? m_header : m_footer;
                    if (data[0] >= lines.Length)
                        return INVALID_ARGUMENT;
                    reply = lines[data[0]];
                    return OK;
                case 13:
                    try
                    {
                        m_clock = new DateTime(2000 + data[0], data[1], data[2], data[3], data[4], data[5]);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        return INVALID_ARGUMENT;
                    }
                    return OK;
                case 14:
                    if (data[0] < 1 || data[0] > 5)
                        return INVALID_ARGUMENT;
                    m_intensity = data[0];
                    return OK;
                case 15:
                    reply = new byte[] { m_intensity };
                    return OK;
                case 16:
                    if (data[0] >= BARCODE_START_CODES || data[1] > 9)
                        return INVALID_ARGUMENT;
                    m_barcode_types[data[0]] = data[1];
                    return OK;
                case 17:
                    if (data[0] >= BARCODE_START_CODES)
                        return INVALID_ARGUMENT;
                    reply = new byte[] { m_barcode_types[data[0]] };
                    return OK;
                case 18:
                case 20:
                    if (Word(data, 0) > 9999)
                        return INVALID_ARGUMENT;
                    if (cmd == 18)
                        m_minus_rate = Word(data, 0);
                    else
                        m_plus_rate = Word(data, 0);
                    return OK;
                case 19:
                    reply = Le(m_minus_rate, 2);
                    return OK;
                case 21:
                    reply = Le(m_plus_rate, 2);
                    return OK;
                case 25:
                    reply = Le(1250, 4);
                    return OK;
                case 26:
                    reply = new byte[4];
                    Array.Copy(Le(IMAGE_WIDTH, 2), 0, reply, 0, 2);
                    Array.Copy(Le(IMAGE_HEIGHT, 2), 0, reply, 2, 2);
                    return OK;
                case 27:
                    if (data[0] * IMAGE_CHUNK >= m_image.Length)
                        return INVALID_ARGUMENT;
                    Array.Copy(data, 1, m_image, data[0] * IMAGE_CHUNK, Math.Min(data.Length - 1, m_image.Length - data[0] * IMAGE_CHUNK));
                    return OK;
                case 28:
                    if (data[0] * IMAGE_CHUNK >= m_image.Length)
                        return INVALID_ARGUMENT;
                    reply = new byte[Math.Min(IMAGE_CHUNK, m_image.Length - data[0] * IMAGE_CHUNK)];
                    Array.Copy(m_image, data[0] * IMAGE_CHUNK, reply, 0, reply.Length);
                    return OK;
                case 32:
                    reply = new byte[34];
                    Text.GetBytes("STAND-IN REGISTER").CopyTo(reply, 0);
                    Text.GetBytes("0107").CopyTo(reply, 30);
                    return OK;
                case 33:
                    if (data[0] > 4)
                        return INVALID_ARGUMENT;
                    m_speed = data[0];
                    return OK;
                default:
                    return ExecuteTables(cmd, data, ref reply);
            }
        }

        static byte StoreLine(byte[][] lines, byte[] data)
        {
            int end = Array.IndexOf(data, (byte)0, 1);
            if (end < 0)
                end = data.Length;
            if (data[0] >= lines.Length || end - 1 > LINE_BYTES)
                return INVALID_ARGUMENT;
            lines[data[0]] = new byte[end - 1];
            Array.Copy(data, 1, lines[data[0]], 0, end - 1);
            return OK;
        }

        /// <summary>
        /// A reply frame: length, body (serial, FF 8F 01, group DF E0 cmd with the data), LRC.
        /// </summary>
        static byte[] Frame(byte cmd, byte[] data)
        {
            List<byte> field = new List<byte> { (byte)data.Length, (byte)(data.Length >> 8) };
            field.AddRange(data);
            List<byte> group = new List<byte> { 0xDF, 0xE0, cmd };
            WriteLength(group, field.Count);
            group.AddRange(field);
            return Message(0x01, group);
        }

        static byte[] Message(byte msg_type, List<byte> content)
        {
            List<byte> body = new List<byte>(Serial) { 0xFF, 0x8F, msg_type };
            WriteLength(body, content.Count);
            body.AddRange(content);
            List<byte> frame = new List<byte> { (byte)(body.Count >> 8), (byte)body.Count };
            frame.AddRange(body);
            byte lrc = 0;
            foreach (byte b in body)
                lrc ^= b;
            frame.Add(lrc);
            return frame.ToArray();
        }

        static int ReadLength(byte[] buffer, ref int pos)
        {
            int len = buffer[pos++];
            if (len == 0x81)
                len = buffer[pos++];
            else if (len == 0x82)
            {
                len = buffer[pos] << 8 | buffer[pos + 1];
                pos += 2;
            }
            return len;
        }

        static void WriteLength(List<byte> buffer, int len)
        {
            if (len > 0xFF)
                buffer.AddRange(new byte[] { 0x82, (byte)(len >> 8), (byte)len });
            else if (len > 0x7F)
                buffer.AddRange(new byte[] { 0x81, (byte)len });
            else
                buffer.Add((byte)len);
        }

        static int Word(byte[] data, int pos)
        {
            return data[pos] | data[pos + 1] << 8;
        }

        static byte[] Le(long value, int length)
        {
            byte[] result = new byte[length];
            for (int i = 0; i < length; i++)
                result[i] = (byte)(value >> (8 * i));
            return result;
        }

        static long FromLe(byte[] data, int pos, int length)
        {
            long value = 0;
            for (int i = length - 1; i >= 0; i--)
                value = value << 8 | data[pos + i];
            return value;
        }

        /// <summary>
        /// Packed BCD, high digits first.
        /// </summary>
        static byte[] Bcd(long value, int length)
        {
            byte[] result = new byte[length];
            for (int i = length - 1; i >= 0; i--, value /= 100)
                result[i] = (byte)((value % 100 / 10) << 4 | value % 10);
            return result;
        }

        static long FromBcd(byte[] data, int pos, int length)
        {
            long value = 0;
            for (int i = 0; i < length; i++)
                value = value * 100 + (data[pos + i] >> 4) * 10 + (data[pos + i] & 0x0F);
            return value;
        }
    }
}
