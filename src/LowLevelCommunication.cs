/*
 * Frames commands for a terminal on a serial port and reads its replies. SendCommand pads the
 * payload and wraps it in a frame with the PC serial, tags, lengths and an LRC. SendCommandArray
 * then writes the frame and reads the device's status frame through ReceiveErrorSequence, retrying
 * on transmission errors. ReceiveCommand reads a data frame whose command byte must match the
 * expected one and returns its payload. Both readers go through ReceiveRawArray, which checks the
 * LRC, and ReadByte, which polls until a deadline passes or CancelPending is set.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using Veltano.PluManager.Exceptions;
using Veltano.PluManager.Communication;


namespace Veltano.PluManager
{
    
    /// <summary>
    /// Full Special Communication protocol - low level message send /receive
    /// </summary>
    public class LowLevelCommunication
    {
        #region Constants

        /// <summary>
        /// Repeat counter of communication
        /// </summary>
        private const int COMMUNICATION_RETRIES = 4;

        /// <summary>
        /// Command byte that ReceiveErrorSequence requires in every status reply; any other command
        /// byte there throws.
        /// </summary>
        const byte m_cmd_error = 0xFF;
        
        private const int m_error_code_length = 1;

        const Parity m_parity = Parity.None;
        const int m_data_bits = 8;
        const StopBits m_stop_bits = StopBits.One;
        const Handshake m_handshake = Handshake.None;
        /// <summary>
        /// Serial-level read and write timeout in ms, applied by InitPort; ReadByte polls with its
        /// own shorter deadline taken from m_time_out_offset.
        /// </summary>
        const int m_timeout = 100000;   // 100 seconds - safety timeout for transmission pull

        #endregion

        #region Private Members

        /// <summary>
        /// flag indicates cancel transaction
        /// </summary>
        private Boolean m_cancel_pending = false;
        
        /// <summary>
        /// Serial Port Handle
        /// </summary>
        private SerialPort m_port = null;

        /// <summary>
        /// Time Out
        /// </summary>
        private double m_time_out_offset;
        private double m_time_out_init;

        /// <summary>
        /// Repeat the failed communication for some tries
        /// </summary>
        private int m_retries;

        /// <summary>
        /// Three-byte message type that every received frame must carry right after the device
        /// serial; both ReceiveCommand and ReceiveErrorSequence compare it byte by byte.
        /// </summary>
        private byte[] m_res_msg_tag;

        /// <summary>
        /// Three-byte message type written after the PC serial in every frame SendCommand builds,
        /// and folded into its LRC.
        /// </summary>
        private byte[] m_req_msg_tag;

        /// <summary>
        /// Two-byte group element tag that follows the length field in both sent and received
        /// frames.
        /// </summary>
        private byte[] m_data_group_tag;

        /// <summary>
        /// PC serial number
        /// </summary>
        private string m_serial_number;

        /// <summary>
        /// terminal serial number
        /// </summary>
        private string m_dev_serial_number;

        /// <summary>
        /// Sequence of bytes sent to low-level layer
        /// </summary>
        private List<Byte> m_command_sequence_list;

        /// <summary>
        /// Defined baud rate will be assigned later on during SetBaudRate
        /// </summary>
        private int m_baud_rate = 9600;

        #endregion

        #region Events

        /// <summary>
        /// Defines event argument structure
        /// </summary>
        public class LowLevelEventArgs : EventArgs
        {
            /// <summary>
            /// Message type
            /// </summary>
            public COMMUNICATION_MESSAGE Message;

            /// <summary>
            /// Status string progres indication
            /// </summary>
            public string Status;

            /// <summary>
            /// Progress read value 0..100%
            /// </summary>
            public int Progress;
        }

        /// <summary>
        /// Declares event delegate
        /// </summary>
        public event EventHandler<LowLevelEventArgs> StatusChanged;      

        #endregion
    
        #region Constructor/Destructor

        /// <summary>
        /// Constructor if port will not be found exception will be thrown
        /// </summary>
        /// <param name="port"></param>
        public LowLevelCommunication(string port)
        {
            m_cancel_pending = false;
            // Default of 25000 ms; TimeOutOffset is the deadline ReadByte allows for each byte.
            m_time_out_offset = 25000;
            m_time_out_init = 25000;

            m_req_msg_tag = new byte[] { 0xFF, 0x8B, 0x01 };
            m_res_msg_tag = new byte[] { 0xFF, 0x8F, 0x01 };
            m_data_group_tag = new byte[] { 0xDF, 0xE0 };

            try
            {
                // The machine GUID becomes the PC serial sent in every frame, of which SendCommand
                // takes the first 13 encoded bytes.
                m_serial_number = CommunicationManager.GetMachineGuid();                

                string[] ports = System.IO.Ports.SerialPort.GetPortNames();

                // With no serial ports present, the constructor fails before any port is created.
                if (ports.Length <= 0)
                {
                    throw new EcrCommunicationException(true,
                        LowLevelCommunicationRes.SERIAL_PORT_ERROR,
                        LowLevelCommunicationRes.NO_COM_PORT,
                        "Function: LowLevelCommunication() Serial Port class returns no port names.");
                }

                // A null or empty name picks the first name GetPortNames returns; InitPort also
                // opens the port, so the instance can send once constructed.
                if (string.IsNullOrEmpty(port))
                    this.InitPort(ports[0]);
                else
                    this.InitPort(port);
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }
 
        #endregion

        #region Properties

        /// <summary>
        /// Active baud rate Default is 9600
        /// </summary>
        public int SetBaudRate
        {
            set
            {
                // The port is closed before the rate changes and reopened below, so a failed
                // reopen leaves it closed.
                if (m_port.IsOpen)
                    m_port.Close();

                // Index 0..4 selects 9600, 19200, 38400, 57600 or 115200; any other value keeps
                // the port's current rate and only reopens it.
                switch (value)
                {
                    case 0: m_port.BaudRate = 9600;
                        break;
                    case 1: m_port.BaudRate = 19200;
                        break;
                    case 2: m_port.BaudRate = 38400;
                        break;
                    case 3: m_port.BaudRate = 57600;
                        break;
                    case 4: m_port.BaudRate = 115200;
                        break;
                };

                // Saved so that InitPort, which builds a new SerialPort for Port and CheckComPort,
                // keeps the chosen rate.
                m_baud_rate = m_port.BaudRate;

                try
                {                    
                    m_port.Open();
                }
                catch (IOException exc)
                {
                    throw new EcrCommunicationException(true, LowLevelCommunicationRes.NO_COM_PORT, exc.Message, "Function: SetBaudRate() / COM Port not available.");
                }
            }
        }


        /// <summary>
        /// Safety timeout offset [in ms]
        /// </summary>
        public double TimeOutOffset
        {
            get { return m_time_out_offset; }
            // Takes effect at the next ReadByte call, which sets its per-byte deadline this many
            // ms ahead.
            set { m_time_out_offset = value; }
        }


        /// <summary>
        /// Port used, Serial Port name (not number)
        /// </summary>
        public string Port
        {
            get { return m_port.PortName; }
            set
            {
                // The port is closed before the lookup; a name not found in GetPortNames leaves
                // the old port closed and throws nothing.
                if (m_port.IsOpen)
                    m_port.Close();
                
                string[] ports = System.IO.Ports.SerialPort.GetPortNames();

                if (ports.Length <= 0)
                {
                    throw new EcrCommunicationException(true, 
                        LowLevelCommunicationRes.WRONG_PORT, 
                        LowLevelCommunicationRes.PORT_NOT_AVAILABLE, "Property: Port / Used port name is not available");
                }

                // Only an exact, case-sensitive match with a listed name reinitialises the port,
                // and InitPort then opens the new one.
                for (int i = 0; i < ports.Length; i++)
                {
                    if (ports[i] == value)
                    {
                        try
                        {
                            this.InitPort(value);
                        }
                        catch (Exception exc)
                        {
                            throw exc;
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Set cancel value true / false
        /// </summary>
        public bool CancelPending 
        {
            set 
            {                 
                // Stays set until a caller clears it. While it is true, ReadByte stops waiting and
                // a SendCommand in progress reports OK instead of a transmission error.
                m_cancel_pending = value; 
            }
        }


        /// <summary>
        /// Device serial number
        /// </summary>
        public string DeviceSerialNumber
        {
            // Filled from the first reply ReceiveCommand parses; null before that.
            get { return m_dev_serial_number; }
        }

        /// <summary>
        ///  Disposes LowLevelCommunication object
        /// </summary>
        public void Dispose()
        {
            // Destroy serial port instance
            if (m_port != null)
            {
                // Close it first
                if (m_port.IsOpen)
                    m_port.Close();

                // After this m_port is null, so the instance can no longer send or receive.
                m_port.Dispose();
                m_port = null;

                // Wait 100 ms 
                Thread.Sleep(100);
            }        
        }
        
        #endregion Properties

        #region Communication

        /// <summary>
        /// Global Error codes
        /// </summary>
        public enum ErrorCode
        {
            /// <summary>
            /// Values are numbered from 0 in order, so the status byte of a device reply maps
            /// directly: 0 is OK, 1 TRANSMISSION_ERROR, 2 WRONG_PASSWORD and so on. A byte above 9
            /// still casts to an unnamed value.
            /// </summary>
            OK = 0,
            TRANSMISSION_ERROR,
            WRONG_PASSWORD,
            UNKNOWN_COMMAND,
            INVALID_NUMBER_OF_BYTES,
            INVALID_ARGUMENT,
            REPLY_ERROR_OPEN_RECEIPT,
            REPLY_ERROR_DAILY_SALES_NOT_EMPTY,
            REPLY_ERROR_PLU_SALES_NOT_EMPTY,
            REPLY_ERROR_TERM_DATA_NOT_EMPTY
        }

        /// <summary>
        /// Send command
        /// !! During the write operation the internal lrc is calculated for low level structure
        /// </summary>
        /// <param name="cmd">Command type</param>
        /// <param name="data">Command parameters</param>
        /// <param name="do_retries">Retries if failed</param>
        /// <returns></returns>
        public ErrorCode SendCommand(Byte cmd, Byte[] data, Boolean do_retries)
        {
            // The LRC is accumulated over each block as it is appended, from the PC serial through
            // the padded data; STX, the two frame length bytes and ETX are left out.
            Byte lrc = 0;

            Byte[] command_seq;
            UInt32 len, total_len;
            Byte[] len_array, fld_len_array;
            Byte[] pc_serial = System.Text.Encoding.Default.GetBytes(this.m_serial_number);

            m_time_out_init = m_time_out_offset;
         
            // Error code of the message
            ErrorCode ec;

            // The payload plus its 2-byte length prefix is padded with zero bytes to a multiple of
            // 8. For example, 5 data bytes give 7, so padding is 1 and arr is 8 bytes; 6 data
            // bytes need no padding.
            int padding = 0;
            if (((data.Length + 2) % 8) != 0)
                padding = 8 - ((data.Length + 2) % 8);

            // Create command and fill command into data
            Byte[] arr = new Byte[data.Length + 2 + padding];
            // The data length is stored low byte first; only its lower 16 bits fit, so data over
            // 65535 bytes gets a truncated length.
            arr[0] = (Byte)(data.Length);
            arr[1] = (Byte)(data.Length >> 8);

            for (int i = 0; i < data.Length; i++)
                arr[2 + i] = data[i];

            for (int i = 0; i < padding; i++)
                arr[data.Length + 2 + i] = 0x0;

            // fld_len_array encodes the padded field size, and len_array encodes the size of the
            // group tag (2), the command byte (1), that field length and the field itself.
            DataConvertor.SetLength(out fld_len_array, (uint)arr.Length);

            total_len = (uint)(3 + fld_len_array.Length + arr.Length);
            DataConvertor.SetLength(out len_array, total_len);

            // Frame length after the two length bytes: 0x10 covers the 13-byte serial and the
            // 3-byte message tag, and the final 2 cover LRC and ETX. If both encoded lengths take
            // one byte, 5 data bytes give total_len 3+1+8=12 and len 16+1+12+2=31.
            len = (uint)(0x10 + len_array.Length + total_len + 0x02);

            m_command_sequence_list = new List<Byte>();

            m_command_sequence_list.Add((Byte)LL_OBJECT_TAGS.STX);
            // The frame length goes out high byte first, unlike the data length inside arr.
            m_command_sequence_list.Add((Byte)(len >> 8));
            m_command_sequence_list.Add((Byte)(len & 0xFF));

            // PC serial number
            for (int i = 0; i < 13; i++)
            {
                // If the serial encodes to fewer than 13 bytes, this throws
                // IndexOutOfRangeException.
                m_command_sequence_list.Add(pc_serial[i]);
            }
            // The LRC is run over the whole pc_serial array, not just the 13 bytes sent. Sender
            // and receiver agree only while the encoded serial is exactly 13 bytes long.
            Lrc.Calculate(pc_serial, ref lrc);
            
            // Msg Type
            for (int i = 0; i < 3; i++)
            {
                m_command_sequence_list.Add(m_req_msg_tag[i]);
            }
            Lrc.Calculate(m_req_msg_tag, ref lrc);

            // Msg data length
            for (int i = 0; i < len_array.Length; i++)
            {
                m_command_sequence_list.Add(len_array[i]);
            }
            Lrc.Calculate(len_array, ref lrc);

            // Msg group element type
            for (int i = 0; i < 2; i++)
            {
                m_command_sequence_list.Add(m_data_group_tag[i]);
            }
            Lrc.Calculate(m_data_group_tag, ref lrc);

            // Msg command type
            m_command_sequence_list.Add(cmd);
            Lrc.Calculate(cmd, ref lrc);

            // Msg field length
            for (int i = 0; i < fld_len_array.Length; i++)
            {
                m_command_sequence_list.Add(fld_len_array[i]);
            }
            Lrc.Calculate(fld_len_array, ref lrc);

            // Msg command data
            for (int i = 0; i < arr.Length; i++)
            {
                m_command_sequence_list.Add(arr[i]);
            }
            Lrc.Calculate(arr, ref lrc);

            // Add command LRC
            m_command_sequence_list.Add(lrc);

            m_command_sequence_list.Add((Byte)LL_OBJECT_TAGS.ETX);
            
            command_seq = m_command_sequence_list.ToArray();

            // An already open port is closed and rebuilt through InitPort before sending, so the
            // frame goes out on a freshly opened port.
            CheckComPort();

            // The counter is shared with SendCommandArray, which decrements it on failed attempts.
            // The loop ends on OK, on any device error code other than TRANSMISSION_ERROR, when
            // retries are off, or when the counter reaches zero.
            m_retries = COMMUNICATION_RETRIES;
            do
            {
                ec = this.SendCommandArray(command_seq);

                switch (ec)
                {
                    case ErrorCode.OK:
                        break;
                    case ErrorCode.TRANSMISSION_ERROR:
                        m_time_out_init += m_time_out_offset;
                        break;
                }
            }
            while (ec == ErrorCode.TRANSMISSION_ERROR && do_retries == true && m_retries > 0);

            return ec;
        }


        /// <summary>
        /// Send command with retries
        /// </summary>
        /// <param name="cmd">Command type</param>
        /// <param name="data">Command parameters</param>
        /// <returns></returns>
        public ErrorCode SendCommand(Byte cmd, Byte[] data)
        {
            return SendCommand(cmd, data, true);
        }


        /// <summary>
        /// Send command (2)
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="data_list"></param>
        /// <param name="do_retries"></param>
        /// <returns></returns>
        public ErrorCode SendCommand(Byte cmd, List<Byte> data_list, Boolean do_retries)
        {
            return SendCommand(cmd, data_list.ToArray(), do_retries);
        }

        

        
        /// <summary>
        /// Send raw data
        /// </summary>
        /// <param name="raw_array"></param>
        public void SendRawArray(Byte[] raw_array)
        {
            // Unlike SendCommand, this does no framing, LRC or reply parsing; the bytes go out as
            // given on a freshly reopened port.
            CheckComPort();
            ClearWriteBuffer();
            ClearReadBuffer();

            m_port.Write(raw_array, 0, raw_array.Length);

            // Busy-waits at most 5 seconds until the output buffer drains or the first reply byte
            // arrives, whichever comes first.
            DateTime tout = DateTime.Now.AddSeconds(5);
            do
            { }
            while (m_port.BytesToWrite != 0 && DateTime.Now < tout && m_port.BytesToRead == 0);
        }


        /// <summary>
        /// Receive Raw Structure from Low level
        /// </summary>
        /// <returns></returns>
        public byte[] ReceiveRawArray()
        {
            UInt32 protocol_len;
            Byte[] len = new Byte[2];
            Byte[] result;
            UInt32 index;
            Byte lrc = 0, received_lrc = 0;

            if (!m_port.IsOpen)
            {
                m_port.Open();
            }

            try
            {
                // The first two bytes read are taken as the frame length.
                for (int i = 0; i < 2; i++)
                {
                    len[i] = ReadByte();
                }

                // Big-endian: i=0 is shifted by 8 and i=1 by 0. For example, 0x00 0x1F gives 31,
                // so result holds 2 + 31 + 1 = 34 bytes: length, body and received LRC.
                protocol_len = 0;
                for (int i = 0; i < 2; i++)
                {
                    protocol_len += (UInt32)(len[i] << (8 * (1 - i)));
                }
               
                result = new Byte[protocol_len + 3];
                
                // Length
                for (int i = 0; i < 2; i++)
                {
                    result[i] = len[i];
                }

                // Message byte data, lrc is calculated over it
                for (index = 2; index < protocol_len + 2; index++)
                {
                    // The LRC covers only the body bytes, not the length bytes.
                    result[index] = ReadByte();
                    Lrc.Calculate(result[index], ref lrc);
                }

                received_lrc = ReadByte();   // Received lrc

                // A mismatch throws EcrCommunicationException rather than TimeoutException, so
                // SendCommandArray handles it in its general catch.
                if (received_lrc != lrc)
                {
                    Debug.WriteLine(string.Format("Received lrc: {0}, Calculated lrc: {1}", received_lrc, lrc));
                    throw new EcrCommunicationException(true,
                        LowLevelCommunicationRes.TRANSMISSION_ERROR,
                        LowLevelCommunicationRes.WRONG_CRC,
                        "Function: ReceiveRawArray() / Wrong LRC (" + received_lrc + "/" + lrc + ")");
                }

                // The received LRC is kept as the last element, so the array mirrors the frame
                // from the length bytes through the LRC.
                result[protocol_len + 2] = received_lrc;
                
            }
            catch (TimeoutException t_exc)
            {
                // A cancelled read goes on as the TimeoutException ReadByte threw, so that
                // SendCommandArray and the callers can tell it from a failure.
                if (m_cancel_pending)
                    throw;
                throw new EcrCommunicationException(true,
                    LowLevelCommunicationRes.TRANSMISSION_ERROR,
                    LowLevelCommunicationRes.TIME_OUT,
                    "Function: ReceiveRawArray() / TimeoutException " + t_exc.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Receive data (only in messages that contains data)
        /// </summary>
        /// <returns></returns>
        public List<Byte> ReceiveCommand(Byte expected_cmd)
        {

            Byte cmd;
            UInt32 len;
            uint index = 0;
            uint protocol_len;
            int i = 0;
            UInt32 total_len, cmd_length;
            Byte[] result_array;
            
            List<byte> cmd_response_list = new List<Byte>();

            m_time_out_init = m_time_out_offset;

            Byte[] dev_serial = new Byte[13];

            if (!m_port.IsOpen)
            {
                try
                {
                    m_port.Open();                    
                }
                catch (IOException exc)
                {
                    throw new EcrCommunicationException(true, LowLevelCommunicationRes.NO_COM_PORT, exc.Message, "Function: ReceiveCommand() / COM Port not available.");
                }
            }

            try
            {
               
                // The reply holds 2 length bytes, a 13-byte device serial, a 3-byte message tag,
                // an encoded length, a 2-byte group tag, the command byte, an encoded field length
                // and the field; the checks below walk index through these in that order.
                Byte[] byte_array = ReceiveRawArray();

                // 18 bytes is the least that holds length, serial and message tag; shorter arrays
                // would make the indexed reads below fail.
                if (byte_array.Length < 2 + 13 + 3)
                {
                    throw new EcrCommunicationException(true, "Parsing message failed", "Inconsistent message size", "Function: ReceiveCommand()");
                }

                protocol_len = (uint)(byte_array[0] << 8 | byte_array[1]);
                index += 2;
                
                for (i = 0; i < 13; i++, index++)
                    dev_serial[i] = byte_array[index];

                // The first parsed reply fixes the device serial for this instance; later replies
                // carrying different serial bytes are rejected.
                if (string.IsNullOrEmpty(this.m_dev_serial_number))
                    this.m_dev_serial_number = System.Text.Encoding.Default.GetString(dev_serial);

                if (!string.IsNullOrEmpty(this.m_dev_serial_number) && this.m_dev_serial_number != System.Text.Encoding.Default.GetString(dev_serial))
                {
                    throw new EcrCommunicationException(true, "Parsing message failed", "Wrong serial number", "Function: ReceiveCommand()");
                }

                for (i = 0; i < 3; i++)
                {
                    if (m_res_msg_tag[i] != byte_array[index + i])
                    {
                        throw new EcrCommunicationException(true, "Parsing message failed", "Wrong message type", "Function: ReceiveCommand()");
                    }
                }

                // Reads the length field after the 3-byte message tag and moves index past tag and
                // field. index - 2 then counts serial, tag and length field, and adding total_len
                // must give protocol_len exactly.
                total_len = DataConvertor.GetFieldLenSizeAndNextPos(byte_array, 3, ref index, false);

                if (index - 2 + total_len != protocol_len)
                {
                    throw new EcrCommunicationException(true, "Parsing message failed", "Inconsistent message size", "Function: ReceiveCommand()");
                }

                for (i = 0; i < 2; i++)
                {
                    if (m_data_group_tag[i] != byte_array[index + i])
                    {
                        throw new EcrCommunicationException(true, "Parsing message failed", "Wrong group element type", "Function: ReceiveCommand()");
                    }
                }
                
                // The group tag sits at index and index+1, so the command byte is at index+2.
                cmd = byte_array[index + 3 - 1];

                // A reply for another command is treated as a transmission error that names both
                // bytes in hex.
                if (cmd != expected_cmd)
                {
                    throw new EcrCommunicationException(true, 
                        LowLevelCommunicationRes.TRANSMISSION_ERROR, 
                        LowLevelCommunicationRes.TRANSMISSION_ERROR, 
                        "Function: ReceiveCommand() / Wrong message tag received (" + cmd.ToString("X2") + "/" + expected_cmd.ToString("X2") + ")");
                }

                // Here the 3 bytes before the field length are the group tag and the command byte;
                // index ends at the first field byte.
                cmd_length = DataConvertor.GetFieldLenSizeAndNextPos(byte_array, 3, ref index, false);

                // The field must hold at least its own 2-byte length prefix and must lie inside
                // the received array.
                if (cmd_length < 2 || (ulong)index + cmd_length > (ulong)byte_array.Length)
                {
                    throw new EcrCommunicationException(true, "Parsing message failed", "Inconsistent message size", "Function: ReceiveCommand()");
                }

                result_array = new byte[(int)cmd_length];

                for (i = 0; i < cmd_length; i++)
                    result_array[i] = byte_array[index + i];
                
                // The inner length is little-endian, matching how SendCommand writes arr, and any
                // padding after the data is dropped. For example, a field 05 00 11 22 33 44 55 00
                // returns 11 22 33 44 55.
                len = (uint)result_array[0] & 0xFF ;
                len |= (uint)(result_array[1] << 8);

                // A declared length longer than the field minus its prefix is rejected instead of
                // being read past.
                if ((ulong)len + 2 > cmd_length)
                {
                    throw new EcrCommunicationException(true, "Parsing message failed", "Inconsistent message size", "Function: ReceiveCommand()");
                }

                for (i = 0; i < len; i++)
                {
                    cmd_response_list.Add(result_array[i + 2]);                    
                }
                
            }
            catch (TimeoutException t_exc)
            {
                if (m_cancel_pending)
                    throw;
                throw new EcrCommunicationException(LowLevelCommunicationRes.TRANSMISSION_ERROR, 
                    LowLevelCommunicationRes.TIME_OUT, 
                    "Function: ReceiveCommand() / TimeoutException " + t_exc.StackTrace);
            }
            return cmd_response_list;
        }


        /// <summary>
        /// Stress test (continuous send)
        /// </summary>
        public void StressSend()
        {
            byte[] res;
            List<byte> bytes = new List<byte>();

            try
            {
                ClearWriteBuffer();
                ClearReadBuffer();

                // 10 runs of 0..255 give a 2560-byte block.
                for (int i = 0; i < 10; i++)
                {
                    for(int j = 0; j < 256; j++)
                        bytes.Add((byte)j);
                }

                res = bytes.ToArray();

                // The loop has no exit condition; only an exception ends it.
                while (true)
                {                  
                    m_port.Write(res, 0, res.Length);

                    // Spins until the output buffer has room for another block, i.e. until at most
                    // 8192 - 2560 = 5632 bytes are pending with the buffer size InitPort sets.
                    do
                    { }
                    while (m_port.BytesToWrite > (m_port.WriteBufferSize - res.Length)) ;
                }                
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }

        
       
        #endregion

        #region Private Methods

        /// <summary>
        /// Check Com Port
        /// </summary>
        private void CheckComPort()
        {
            // Check if the port is free
            try
            {
                // Close already open port
                if (m_port.IsOpen)
                {
                    // An open port is replaced by a new SerialPort of the same name that picks up
                    // the stored baud rate; InitPort opens it, so the check below only opens a
                    // port that was closed.
                    string port_name = m_port.PortName;
                    m_port.Close();
                    this.InitPort(port_name);
                }

                // Open port
                if (!m_port.IsOpen)
                {
                    m_port.Open();
                }
            }
            catch (IOException exc)
            {
                // Only IOException is mapped here; exceptions thrown by InitPort pass through
                // unchanged.
                throw new EcrCommunicationException(true, LowLevelCommunicationRes.NO_COM_PORT, exc.Message, "Function: SendCommand() / COM Port not available.");
            }
        }


        /// <summary>
        /// Send command array
        /// </summary>
        /// <param name="command_sequence"></param>
        /// <returns></returns>
        private ErrorCode SendCommandArray(Byte[] command_sequence)
        {
            ErrorCode r = ErrorCode.OK;

            try
            {
                // Both buffers are cleared so stale bytes are neither sent nor taken for the
                // reply.
                ClearWriteBuffer();
                ClearReadBuffer();

                m_port.Write(command_sequence, 0, command_sequence.Length);

                // Waits up to 5 seconds for the write to drain or a reply to start, then reads the
                // status frame, whose ReadByte calls have their own deadline.
                DateTime tout = DateTime.Now.AddSeconds(5);
                do
                { }
                while (m_port.BytesToWrite != 0 && DateTime.Now < tout && m_port.BytesToRead == 0);

                // A TRANSMISSION_ERROR code from the device counts against the retries like a
                // local failure; other codes do not.
                r = ReceiveErrorSequence();
                if (r == ErrorCode.TRANSMISSION_ERROR)
                    --m_retries;
            }
            catch (TimeoutException)
            {
                // A cancelled read arrives here and is reported as OK, which ends the retry loop.
                // Any other timeout, such as a write exceeding the port's write timeout, counts as
                // a transmission error.
                if (m_cancel_pending)
                    return ErrorCode.OK;

                // Communication error
                --m_retries;
                r = ErrorCode.TRANSMISSION_ERROR;
            }
            catch (Exception exc)
            {
                // Decrement attempt counter
                --m_retries;
                // Any other failure, including LRC, size or tag errors, becomes a transmission
                // error until the counter drops to 1, and is then rethrown. Starting from 4, three
                // such failures in a row throw on the third.
                if (m_retries == 1)
                {
                    throw exc;
                }
                r = ErrorCode.TRANSMISSION_ERROR;
            }
            return r;
        }


        /// <summary>
        /// Clear receive (Red) Buffer
        /// </summary>
        private void ClearReadBuffer()
        {
            if (!m_port.IsOpen)
                return;

            // Counting to 0xFFFF is a CPU-bound delay before the check, so its length depends on
            // machine speed.
            int skip_cnt=0;

            // Wait to allow data validate
            while (skip_cnt < 0xFFFF) 
                skip_cnt++;

            // Discards repeatedly while bytes remain, as more can arrive between calls.
            while (m_port.BytesToRead != 0) // there might be some data in buffer
            {
                m_port.DiscardInBuffer();
            }
        }


        /// <summary>
        /// Clear write (Sent) Buffer
        /// </summary>
        private void ClearWriteBuffer()
        {
            if (!m_port.IsOpen)
                return;

            m_port.DiscardOutBuffer();

            // A second discard is made only if bytes are still pending after the first.
            if (m_port.BytesToWrite == 0)
                return;

            if (m_port.BytesToWrite > 0)
                m_port.DiscardOutBuffer();
        }

        /// <summary>
        /// Init used port
        /// </summary>
        /// <param name="port_name"></param>
        private void InitPort(string port_name)
        {
            // Always creates a new SerialPort and does not close the one in m_port, so callers
            // close it first, as Port and CheckComPort do.
            m_port = new SerialPort(port_name);
            m_port.BaudRate = m_baud_rate;
            m_port.Parity = m_parity;
            m_port.DataBits = m_data_bits;
            m_port.StopBits = m_stop_bits;
            m_port.Handshake = m_handshake;

            // Serial-level timeouts are 100 s; reads never block on them because ReadByte reads
            // only when BytesToRead is positive.
            m_port.ReadTimeout = m_timeout;
            m_port.WriteTimeout = m_timeout;
			
			m_port.WriteBufferSize = 8192;
            m_port.ReadBufferSize = 8192;
			
            // Open failures are mapped by cause (access denied, I/O error, anything else), each to
            // an EcrCommunicationException.
            try
            {
                m_port.Open();
            }
            catch (UnauthorizedAccessException exc)
            {
                throw new EcrCommunicationException(true, LowLevelCommunicationRes.ACCESS_ERROR, exc.Message, "Function: InitPort() / COM Port not accessible.");
            }
            catch (IOException exc)
            {
                throw new EcrCommunicationException(true, LowLevelCommunicationRes.NO_COM_PORT, exc.Message, "Function: InitPort() / COM Port not available.");
            }
            catch (Exception exc)
            {
                throw new EcrCommunicationException(true, LowLevelCommunicationRes.SERIAL_PORT_ERROR, exc.Message, "Function: InitPort() / COM Port not available.");
            }
        }



        /// <summary>
        /// Receive Error sequence from low level
        /// </summary>
        /// <returns></returns>
        private ErrorCode ReceiveErrorSequence()
        {
            Byte cmd;
            UInt64 len;

            uint index = 0;
            int i = 0;
            uint protocol_len;
            uint total_len, cmd_length;
            Byte[] result_array;
            ErrorCode error_code;

            m_time_out_init = m_time_out_offset;

            Byte[] dev_serial_number = new Byte[13];

            if (!m_port.IsOpen)
            {
                // Open port
                try
                {
                    m_port.Open();
                }
                catch (IOException exc)
                {
                    throw new EcrCommunicationException(true, LowLevelCommunicationRes.NO_COM_PORT, exc.Message, "Function: ReceiveErrorSequence() / COM Port not available.");
                }
            }

            // The same layout and checks as in ReceiveCommand apply, except that the device serial
            // is skipped, not compared or stored.
            Byte[] byte_array = ReceiveRawArray();

            if (byte_array.Length < 2 + 13 + 3)
            {
                throw new EcrCommunicationException(true, "Parsing message failed", "Inconsistent message size", "Function: ReceiveErrorSequence()");
            }

            protocol_len = (uint)(byte_array[0] << 8 | byte_array[1]);

            index += 2;

            for (i = 0; i < 13; i++, index++)
                dev_serial_number[i] = byte_array[index];

            for (i = 0; i < 3; i++)
            {
                if (m_res_msg_tag[i] != byte_array[index + i])
                {
                    throw new EcrCommunicationException(true, "Parsing message failed", "Wrong message type", "Function: ReceiveErrorSequence()");
                }
            }

            total_len = DataConvertor.GetFieldLenSizeAndNextPos(byte_array, 3, ref index, false);

            if (index - 2 + total_len != protocol_len)
            {
                throw new EcrCommunicationException(true, "Parsing message failed", "Inconsistent message size", "Function: ReceiveErrorSequence()");
            }

            for (i = 0; i < 2; i++)
            {
                if (m_data_group_tag[i] != byte_array[index + i])
                {
                    throw new EcrCommunicationException(true, "Parsing message failed", "Wrong group element type", "Function: ReceiveErrorSequence()");
                }
            }

            cmd = byte_array[index + 3 - 1];

            if (cmd != m_cmd_error)
            {
                throw new EcrCommunicationException(true, 
                    LowLevelCommunicationRes.TRANSMISSION_ERROR, 
                    LowLevelCommunicationRes.TRANSMISSION_ERROR, 
                    "Function: ReceiveErrorSequence() / Wrong cmd received (" + cmd.ToString("X2") + "/" + m_cmd_error.ToString("X2") + ")");
            }

            cmd_length = DataConvertor.GetFieldLenSizeAndNextPos(byte_array, 3, ref index, false);

            // At least 3 field bytes are needed: the 2-byte length prefix and the status byte at
            // offset 2.
            if (cmd_length < 3 || (ulong)index + cmd_length > (ulong)byte_array.Length)
            {
                throw new EcrCommunicationException(true, "Parsing message failed", "Inconsistent message size", "Function: ReceiveErrorSequence()");
            }

            result_array = new byte[cmd_length];

            for (i = 0; i < cmd_length; i++)
                result_array[i] = byte_array[index + i];

            len = (uint)result_array[0] & 0xFF;
            len |= (uint)(result_array[1] << 8);

            // The status byte is cast straight to ErrorCode, so 2 gives WRONG_PASSWORD.
            error_code = (ErrorCode)result_array[2];

            return error_code;
        }


        /// <summary>
        /// Read byte with timeout smashing
        /// </summary>
        /// <returns></returns>
        private Byte ReadByte()
        {
            TimeSpan sec;
            LowLevelEventArgs args;

            // The deadline is fresh for each byte: with the default 25000 ms, a frame may wait up
            // to 25 s between any two bytes, not 25 s in total.
            DateTime tout = DateTime.Now.AddMilliseconds(m_time_out_offset);

            do
            {
                // Polling instead of blocking lets cancel be noticed. A byte already buffered is
                // still returned while cancel is set, because the body runs before the loop test.
                if (m_port.BytesToRead > 0)
                {
                    return (byte)m_port.ReadByte();
                }

                // Compute remaining Time
                sec = tout.Subtract(DateTime.Now);
                
                if (StatusChanged != null)
                {
                    // Construct event arguments
                    args = new LowLevelEventArgs();
                    args.Message = COMMUNICATION_MESSAGE.UPDATE_STATUS;
                    args.Status = "ReadByte " + sec.Seconds;
                }
            }
            while (DateTime.Now < tout && !m_cancel_pending);
            
            // Check cancel
            if (m_cancel_pending)
            {                
                // Both outcomes throw TimeoutException; callers tell them apart only through
                // m_cancel_pending.
                throw new TimeoutException(LowLevelCommunicationRes.TRANSMISSION_CANCELLED);
            }

            throw new TimeoutException(LowLevelCommunicationRes.TIME_OUT);
        }
      
        #endregion
    }
}
