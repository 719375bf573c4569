/*
 * Builds pairing and echo request frames and parses and checks their responses. A Request subclass
 * adds its fields in its constructor after the sequence number, which the base constructor always
 * adds first, and ToByteArray then wraps them in the serial, the message tag, the field length,
 * the LRC and the frame delimiters. A Response subclass is created through its static
 * ParseByteArray, which runs Parse to check the serial where one is given, the message tag and the
 * sizes, collect the fields by tag and, last, match the sequence number against the one the caller
 * passes. The accessors then read fields through GetField, which throws when a tag is absent.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Veltano.PluManager.Exceptions;

namespace Veltano.PluManager
{
    /// <summary>
    /// Pairing and echo messages, sent and received as whole frames past the command layer.
    /// A request is STX, length (2 bytes, high byte first, body + 2 as in SendCommand), body, LRC
    /// over the body, ETX. A response is what ReceiveRawArray returns: length, body, LRC.
    /// Body: PC or register serial (13 bytes), message tag (3 bytes), BER length of the fields,
    /// then the fields as tag (1 byte), BER length and value.
    /// </summary>
    public class RMP3_Messages
    {
        /// <summary>
        /// A request's message tag is 0xFF, 0x8B and the type byte, and a response's is 0xFF, 0x8F
        /// and the type byte. Parse rejects any other response tag.
        /// </summary>
        const byte m_req_msg_class = 0x8B;
        const byte m_res_msg_class = 0x8F;

        /// <summary>
        /// Each request and its response carry the same type byte, which is the third byte of the
        /// message tag.
        /// </summary>
        const byte m_msg_dev_intro_key_exch = 0x02;
        const byte m_msg_encrypted_key_gen = 0x03;
        const byte m_msg_echo = 0x04;

        /// <summary>
        /// Every request carries the sequence number field, and Parse requires it in every
        /// response.
        /// </summary>
        const byte m_tag_sequence_no = 0xC1;
        const byte m_tag_program_name = 0xC2;
        const byte m_tag_program_version = 0xC3;
        const byte m_tag_operator_name = 0xC4;
        const byte m_tag_key_encrypted = 0xC5;
        const byte m_tag_key_check_value = 0xC6;
        const byte m_tag_key_modulus = 0xC7;
        const byte m_tag_key_exponent = 0xC8;

        const int m_serial_length = 13;

        /// <summary>
        /// Request frame builder
        /// </summary>
        public abstract class Request
        {
            private byte m_msg_type;
            private byte[] m_serial;
            private List<byte> m_fields = new List<byte>();

            protected Request(byte msg_type, uint seq_no, string serial_no)
            {
                m_msg_type = msg_type;
                m_serial = Encoding.Default.GetBytes(serial_no);
                // The sequence number is stored as 4 bytes, high byte first. For example, 258
                // becomes 00 00 01 02.
                AddField(m_tag_sequence_no, new byte[] { (byte)(seq_no >> 24), (byte)(seq_no >> 16), (byte)(seq_no >> 8), (byte)seq_no });
            }

            protected void AddField(byte tag, byte[] value)
            {
                byte[] len_array;
                // A field is written as the tag, then the length from SetLength, then the value.
                // Fields appear in the frame in the order AddField is called.
                DataConvertor.SetLength(out len_array, (uint)value.Length);
                m_fields.Add(tag);
                m_fields.AddRange(len_array);
                m_fields.AddRange(value);
            }

            protected void AddField(byte tag, string value)
            {
                AddField(tag, Encoding.GetEncoding("ISO-8859-2").GetBytes(value));
            }

            public byte[] ToByteArray()
            {
                byte[] len_array;
                List<byte> body = new List<byte>();

                // Exactly 13 serial bytes are copied. A serial that encodes to fewer bytes makes
                // this loop throw, and bytes beyond the 13th are dropped.
                for (int i = 0; i < m_serial_length; i++)
                    body.Add(m_serial[i]);
                body.Add(0xFF);
                body.Add(m_req_msg_class);
                body.Add(m_msg_type);
                // This length covers all fields together, including every field's tag and length
                // bytes.
                DataConvertor.SetLength(out len_array, (uint)m_fields.Count);
                body.AddRange(len_array);
                body.AddRange(m_fields);

                // The length counts the body plus 2. For example, a 30-byte body gives 32, which
                // is sent as 00 20.
                int len = body.Count + 2;
                List<byte> frame = new List<byte>();
                frame.Add((byte)LL_OBJECT_TAGS.STX);
                frame.Add((byte)(len >> 8));
                frame.Add((byte)(len & 0xFF));
                frame.AddRange(body);
                // The LRC covers only the body, not the STX or the length bytes.
                frame.Add(Lrc.Calculate(body.ToArray()));
                frame.Add((byte)LL_OBJECT_TAGS.ETX);
                return frame.ToArray();
            }
        }

        /// <summary>
        /// Response frame parser
        /// </summary>
        public abstract class Response
        {
            /// <summary>
            /// When a tag occurs twice, the later value replaces the earlier one.
            /// </summary>
            protected Dictionary<byte, byte[]> m_fields = new Dictionary<byte, byte[]>();
            protected byte[] m_ecr_serial_no = new byte[m_serial_length];

            /// <summary>
            /// Checks the message tag, the sequence number and, when ecr_serial_no is given, the
            /// register serial, and collects the fields.
            /// </summary>
            protected void Parse(byte msg_type, byte[] data, uint seq_no, byte[] ecr_serial_no)
            {
                // The response data starts with 2 length bytes, so the 13 serial bytes are at
                // positions 2 to 14 and the message tag begins at 15.
                uint index = 2 + m_serial_length;

                // Parse needs the 3 message-tag bytes plus at least one length byte after the
                // serial, so the shortest data it accepts is 19 bytes.
                if (data == null || data.Length < index + 4)
                    throw Error("Inconsistent message size");

                // A given serial must match in all 13 bytes. If it is shorter than 13 bytes, Parse
                // throws "Wrong serial number", and bytes after the 13th are ignored.
                Array.Copy(data, 2, m_ecr_serial_no, 0, m_serial_length);
                if (ecr_serial_no != null)
                {
                    for (int i = 0; i < m_serial_length; i++)
                    {
                        if (i >= ecr_serial_no.Length || ecr_serial_no[i] != m_ecr_serial_no[i])
                            throw Error("Wrong serial number");
                    }
                }

                if (data[index] != 0xFF || data[index + 1] != m_res_msg_class || data[index + 2] != msg_type)
                    throw Error("Wrong message type");

                // After this call, index points at the first field, since the loop below reads a
                // tag there.
                uint fields_len = DataConvertor.GetFieldLenSizeAndNextPos(data, 3, ref index, false);
                uint end = index + fields_len;
                // At least one byte must remain after the fields for the LRC. For example, with 40
                // bytes of data the fields may end at index 39 at the latest. The LRC value itself
                // is not checked here.
                if (end > data.Length - 1)
                    throw Error("Inconsistent message size");

                while (index < end)
                {
                    byte tag = data[index];
                    uint len = DataConvertor.GetFieldLenSizeAndNextPos(data, 1, ref index, false);
                    // A field whose value would run past the end of the fields throws instead of
                    // being cut off.
                    if (index + len > end)
                        throw Error("Inconsistent message size");
                    byte[] value = new byte[len];
                    Array.Copy(data, index, value, 0, len);
                    m_fields[tag] = value;
                    index += len;
                }

                byte[] seq;
                // The sequence number is checked only after all fields have been collected. A
                // missing or different sequence number throws.
                if (!m_fields.TryGetValue(m_tag_sequence_no, out seq) || ToUInt(seq) != seq_no)
                    throw Error("Wrong sequence number");
            }

            protected byte[] GetField(byte tag)
            {
                byte[] value;
                if (!m_fields.TryGetValue(tag, out value))
                    throw Error("Missing field " + tag.ToString("X2"));
                return value;
            }

            protected static uint ToUInt(byte[] value)
            {
                uint result = 0;
                // The bytes are read high byte first. For example, 01 00 01 gives 65537. With more
                // than 4 bytes, only the last 4 affect the result, because higher bits are shifted
                // out.
                for (int i = 0; i < value.Length; i++)
                    result = (result << 8) | value[i];
                return result;
            }

            static EcrCommunicationException Error(string reason)
            {
                return new EcrCommunicationException(true, "Parsing message failed", reason, "Function: RMP3_Messages.Response.Parse()");
            }
        }

        public class DevIntroKeyExch_Request : Request
        {
            public DevIntroKeyExch_Request(uint seq_no, string serial_no, string program_name, string program_version, string operator_name)
                : base(m_msg_dev_intro_key_exch, seq_no, serial_no)
            {
                AddField(m_tag_program_name, program_name);
                AddField(m_tag_program_version, program_version);
                AddField(m_tag_operator_name, operator_name);
            }
        }

        public class DevIntroKeyExch_Response : Response
        {
            public static DevIntroKeyExch_Response ParseByteArray(byte[] data, uint seq_no)
            {
                DevIntroKeyExch_Response response = new DevIntroKeyExch_Response();
                // No serial is passed, so the serial of this response is not checked. It can be
                // read afterwards through GetEcrSerialNo.
                response.Parse(m_msg_dev_intro_key_exch, data, seq_no, null);
                return response;
            }

            public byte[] GetPublicKeyModulus()
            {
                return GetField(m_tag_key_modulus);
            }

            public int GetPublicKeyExponent()
            {
                // The exponent is read high byte first and cast to int.
                return (int)ToUInt(GetField(m_tag_key_exponent));
            }

            public byte[] GetEcrSerialNo()
            {
                // This returns the response's own array rather than a copy, so changes by the
                // caller show in the response.
                return m_ecr_serial_no;
            }
        }

        public class EncryptedKeyGen_Request : Request
        {
            public EncryptedKeyGen_Request(uint seq_no, string serial_no, byte[] key_encrypted, byte[] key_check_val)
                : base(m_msg_encrypted_key_gen, seq_no, serial_no)
            {
                AddField(m_tag_key_encrypted, key_encrypted);
                AddField(m_tag_key_check_value, key_check_val);
            }
        }

        public class EncryptedKeyGen_Response : Response
        {
            public static EncryptedKeyGen_Response ParseByteArray(byte[] data, uint seq_no, byte[] ecr_serial_no)
            {
                EncryptedKeyGen_Response response = new EncryptedKeyGen_Response();
                // Unlike the intro response, this response is rejected when its serial does not
                // match ecr_serial_no.
                response.Parse(m_msg_encrypted_key_gen, data, seq_no, ecr_serial_no);
                return response;
            }
        }

        public class Echo_Request : Request
        {
            /// <summary>
            /// An echo request carries only the sequence number field.
            /// </summary>
            public Echo_Request(uint seq_no, string serial_no)
                : base(m_msg_echo, seq_no, serial_no)
            {
            }
        }

        public class Echo_Response : Response
        {
            public static Echo_Response ParseByteArray(byte[] data, uint seq_no, byte[] ecr_serial_no)
            {
                Echo_Response response = new Echo_Response();
                response.Parse(m_msg_echo, data, seq_no, ecr_serial_no);
                return response;
            }
        }
    }
}
