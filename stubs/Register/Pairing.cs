// Stand-in for the electronic cash register: the pairing and echo messages of RMP3_Messages.
// It keeps an RSA key pair, sends its public key and serial, takes the session key it is sent
// when the key check value fits (and writes it to $ECR_STATE/session.key for the tests to
// compare), and answers the echo; each reply carries the request's sequence number.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace EcrStandIn
{
    partial class Register
    {
        const byte TAG_SEQUENCE_NO = 0xC1, TAG_KEY_ENCRYPTED = 0xC5, TAG_KEY_CHECK_VALUE = 0xC6;
        const byte TAG_KEY_MODULUS = 0xC7, TAG_KEY_EXPONENT = 0xC8;

        RSACryptoServiceProvider m_rsa = new RSACryptoServiceProvider(1024);
        byte[] m_session_key;

        /// <summary>
        /// Runs the pairing arithmetic once at start, so that the first answer comes as fast as a
        /// device's does (the library waits 250 ms for a byte after some commands).
        /// </summary>
        void InitPairing()
        {
            KeyCheckValue(m_rsa.Decrypt(m_rsa.Encrypt(Enumerable.Range(1, 16).Select(i => (byte)i).ToArray(), false), false));
        }

        static byte[] KeyCheckValue(byte[] key)
        {
            using (TripleDES tdes = TripleDES.Create())
            {
                tdes.Key = key;
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.None;
                return tdes.CreateEncryptor().TransformFinalBlock(new byte[8], 0, 8).Take(3).ToArray();
            }
        }

        byte[] Pairing(byte msg_type, byte[] body, int pos, int len)
        {
            Dictionary<byte, byte[]> fields = new Dictionary<byte, byte[]>();
            int end = pos + len;
            while (pos < end)
            {
                byte tag = body[pos++];
                int field_len = ReadLength(body, ref pos);
                fields[tag] = body.Skip(pos).Take(field_len).ToArray();
                pos += field_len;
            }
            if (!fields.ContainsKey(TAG_SEQUENCE_NO))
                return Frame(CMD_STATUS, new byte[] { INVALID_ARGUMENT });

            List<byte> reply = new List<byte>();
            Field(reply, TAG_SEQUENCE_NO, fields[TAG_SEQUENCE_NO]);
            switch (msg_type)
            {
                case 0x02:
                    RSAParameters key = m_rsa.ExportParameters(false);
                    Field(reply, TAG_KEY_MODULUS, key.Modulus);
                    Field(reply, TAG_KEY_EXPONENT, key.Exponent);
                    break;
                case 0x03:
                    byte[] session_key;
                    try
                    {
                        session_key = m_rsa.Decrypt(fields[TAG_KEY_ENCRYPTED], false);
                    }
                    catch (Exception e) when (e is CryptographicException || e is KeyNotFoundException)
                    {
                        return Frame(CMD_STATUS, new byte[] { INVALID_ARGUMENT });
                    }
                    if (!fields.ContainsKey(TAG_KEY_CHECK_VALUE) || !KeyCheckValue(session_key).SequenceEqual(fields[TAG_KEY_CHECK_VALUE]))
                        return Frame(CMD_STATUS, new byte[] { INVALID_ARGUMENT });
                    m_session_key = session_key;
                    string state = Environment.GetEnvironmentVariable("ECR_STATE");
                    if (!string.IsNullOrEmpty(state))
                        File.WriteAllBytes(Path.Combine(state, "session.key"), m_session_key);
                    break;
                case 0x04:
                    break;
                default:
                    return Frame(CMD_STATUS, new byte[] { UNKNOWN_COMMAND });
            }
            Console.Error.WriteLine("message {0} -> answered", msg_type);
            return Message(msg_type, reply);
        }

        static void Field(List<byte> buffer, byte tag, byte[] value)
        {
            buffer.Add(tag);
            WriteLength(buffer, value.Length);
            buffer.AddRange(value);
        }
    }
}
