/*
 * Checks the byte layout of RMP3 frames in both directions. The request test takes a frame built
 * by EncryptedKeyGen_Request apart by offsets. The response tests pass replies built by Reply to
 * the ParseByteArray methods, along with the sequence number and serial they expect. Both share
 * one body layout: a 13-byte serial, 0xFF, a tag byte, the message type and the TLV length, then
 * TLVs led by the 0xC1 sequence field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Veltano.PluManager;
using Veltano.PluManager.Exceptions;
using Xunit;

namespace Veltano.PluManager.Tests
{
    /// <summary>
    /// Pairing and echo frames as RMP3_Messages writes and reads them.
    /// </summary>
    public class Rmp3MessageTests
    {
        /// <summary>
        /// Thirteen ASCII bytes, the same width as the serial the request test reads from offset 0
        /// of the body.
        /// </summary>
        static readonly byte[] EcrSerial = Encoding.ASCII.GetBytes("ECR0000000042");

        /// <summary>
        /// A reply as ReceiveRawArray hands it on: length, body, LRC.
        /// </summary>
        static byte[] Reply(byte msg_type, byte[] serial, uint seq_no, params byte[][] fields)
        {
            // The sequence TLV always comes first, big-endian: seq_no 77 gives C1 04 00 00 00 4D,
            // and extra fields follow as already encoded tag, length and value bytes.
            List<byte> tlv = new List<byte> { 0xC1, 4, (byte)(seq_no >> 24), (byte)(seq_no >> 16), (byte)(seq_no >> 8), (byte)seq_no };
            foreach (byte[] field in fields)
                tlv.AddRange(field);
            // The TLV length is a single byte, so the fields must total less than 256 bytes or the
            // cast wraps.
            List<byte> body = new List<byte>(serial) { 0xFF, 0x8F, msg_type, (byte)tlv.Count };
            body.AddRange(tlv);
            // Unlike the request frame, this length counts the body alone, and no 0x02 or 0x03
            // bytes surround it.
            List<byte> frame = new List<byte> { (byte)(body.Count >> 8), (byte)body.Count };
            frame.AddRange(body);
            // The LRC is the XOR of every body byte, with the length prefix left out.
            frame.Add(body.Aggregate((byte)0, (a, b) => (byte)(a ^ b)));
            return frame.ToArray();
        }

        [Fact]
        public void Request_IsOneFrameWithSerialTagSequenceAndLrc()
        {
            // Sequence number 0x010203 must come out as the four big-endian bytes 00 01 02 03 in
            // the C1 field.
            byte[] frame = new RMP3_Messages.EncryptedKeyGen_Request(0x010203, "1234567890123", new byte[] { 9, 9 }, new byte[] { 7, 7, 7 }).ToByteArray();

            Assert.Equal(0x02, frame[0]);
            Assert.Equal(0x03, frame[frame.Length - 1]);
            // Skipping STX and the two length bytes, and dropping LRC and ETX, leaves the body, so
            // the length field counts the body plus two.
            byte[] body = frame.Skip(3).Take(frame.Length - 5).ToArray();
            Assert.Equal(body.Length + 2, frame[1] << 8 | frame[2]);
            Assert.Equal(body.Aggregate((byte)0, (a, b) => (byte)(a ^ b)), frame[frame.Length - 2]);
            Assert.Equal("1234567890123", Encoding.ASCII.GetString(body, 0, 13));
            // TLVs begin at body offset 17: 13 serial bytes plus four header bytes.
            Assert.Equal(new byte[] { 0xFF, 0x8B, 0x03, (byte)(body.Length - 17) }, body.Skip(13).Take(4).ToArray());
            Assert.Equal(new byte[] { 0xC1, 4, 0, 1, 2, 3, 0xC5, 2, 9, 9, 0xC6, 3, 7, 7, 7 }, body.Skip(17).ToArray());
        }

        [Fact]
        public void KeyExchangeResponse_GivesKeyAndSerial()
        {
            // C8 03 01 00 01 carries the exponent 0x010001, read big-endian as 65537.
            byte[] reply = Reply(0x02, EcrSerial, 77, new byte[] { 0xC7, 3, 0xA1, 0xB2, 0xC3 }, new byte[] { 0xC8, 3, 0x01, 0x00, 0x01 });
            RMP3_Messages.DevIntroKeyExch_Response response = RMP3_Messages.DevIntroKeyExch_Response.ParseByteArray(reply, 77);

            Assert.Equal(new byte[] { 0xA1, 0xB2, 0xC3 }, response.GetPublicKeyModulus());
            Assert.Equal(65537, response.GetPublicKeyExponent());
            Assert.Equal(EcrSerial, response.GetEcrSerialNo());
        }

        [Fact]
        public void Response_WithAnotherSequenceSerialOrTypeIsRefused()
        {
            Assert.NotNull(RMP3_Messages.Echo_Response.ParseByteArray(Reply(0x04, EcrSerial, 5), 5, EcrSerial));

            // Each refused call changes one thing from the accepted case: sequence 6 instead of 5,
            // a serial differing in its last digit, or an echo-type frame handed to the key
            // generation parser.
            Assert.Throws<EcrCommunicationException>(() => RMP3_Messages.Echo_Response.ParseByteArray(Reply(0x04, EcrSerial, 6), 5, EcrSerial));
            Assert.Throws<EcrCommunicationException>(() => RMP3_Messages.Echo_Response.ParseByteArray(Reply(0x04, Encoding.ASCII.GetBytes("ECR0000000043"), 5), 5, EcrSerial));
            Assert.Throws<EcrCommunicationException>(() => RMP3_Messages.EncryptedKeyGen_Response.ParseByteArray(Reply(0x04, EcrSerial, 5), 5, EcrSerial));
        }
    }
}
