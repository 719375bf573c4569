/*
 * Talks to a cash register over a serial line: each method packs its arguments into a payload,
 * sends it with a one-byte command code through LowLevelCommunication, and for reads unpacks the
 * reply received under the same code. Non-OK reply codes pass through CheckError and then become
 * EcrCommunicationException, as timeouts do. Progress and status flow out through
 * SerialStateChanged, whose handlers may cancel by setting Cancel. Device limits are cached in
 * fields and refetched while any is zero, and the reply timeout and cancel flag live on the shared
 * low-level object, so methods that skip setting them inherit the last values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using Veltano.PluManager.Communication;

namespace Veltano.PluManager
{
    public class SerialCommunication
    {
        /// <summary>
        /// Raised for status text, percentage progress, forwarded low-level exceptions and
        /// completed exchanges. Handlers run synchronously inside the call that raises it, and the
        /// progress, status and exception senders read Cancel back afterwards, so setting it aborts
        /// the running operation with an exception.
        /// </summary>
        public event EventHandler<SerialEventArgs> SerialStateChanged;
        /// <summary>
        /// One payload type for every notification; which fields are filled depends on Message:
        /// Status for UPDATE_STATUS, Progress for UPDATE_PROGRESSBAR, and Status plus Progress
        /// copied across for forwarded low-level messages.
        /// </summary>
        public class SerialEventArgs : EventArgs
        {
            /// <summary>
            /// Tells the handler which kind of notification this is and so which of the other
            /// fields carry data.
            /// </summary>
            public COMMUNICATION_MESSAGE Message;
            /// <summary>
            /// Set by a handler to ask for cancellation; OnProgressChanged and OnExceptionOccurred
            /// throw TRANSMISSION_CANCELLED when they find it true after raising the event. Success
            /// events ignore it.
            /// </summary>
            public bool Cancel;
            /// <summary>
            /// The progress and status senders set this to null, and OnExceptionOccurred does not
            /// copy an exception into it, so forwarded low-level exceptions arrive with only
            /// Message, Status and Progress filled.
            /// </summary>
            public Exception Exception;
            public string Status;
            /// <summary>
            /// Whole percentage from the two-number OnProgressChanged; block 2 of 4 gives 50.
            /// </summary>
            public int Progress;
        }

        /// <summary>
        /// Result of GetFirmwareInfo: the name with null padding and surrounding spaces removed,
        /// and two version numbers parsed from two-character text fields, left at 0 when the text
        /// is not numeric.
        /// </summary>
        public struct FirmwareInfo
        {
            public string Name;
            public int VersionMajor;
            public int VersionMinor;
        }

        /// <summary>
        /// Character that stands for a bold toggle inside header and footer text; uploads turn each
        /// occurrence into the on or off escape alternately, and downloads turn either escape back
        /// into this character.
        /// </summary>
        private const string BOLD = "●";

        /// <summary>
        /// Escape bytes written in place of BOLD characters: the first marker in a line becomes 2,
        /// the next 1, then 2 again, and so on.
        /// </summary>
        private const byte m_escapes_bold_on = 2;
        private const byte m_escapes_bold_off = 1;

        /// <summary>
        /// Speed selectors sent as the one-byte argument of the set-uart-speed command and then
        /// applied locally through SetBaudRate; DownloadAllPlus and GetPluInfo switch to HIGH_SPEED
        /// for their bulk reads.
        /// </summary>
        private const byte LOW_SPEED = 0;
        private const byte HIGH_SPEED = 4;

        /// <summary>
        /// Command codes passed as the first argument of SendCommand; reads pass the same code to
        /// ReceiveCommand for the reply. Within each feature, the info code asks for sizes, upload
        /// writes to the register and download reads from it.
        /// </summary>
        private const byte m_cmd_plu_info = 0;
        private const byte m_cmd_plu_page_upload = 1;
        private const byte m_cmd_plu_page_download = 2;

        private const byte m_cmd_dep_info = 215;
        private const byte m_cmd_dep_list_upload = 214;
        private const byte m_cmd_dep_list_download = 213;

        private const byte m_cmd_set_clerk_password = 6;
        private const byte m_cmd_set_master_password = 7;

        private const byte m_cmd_head_footer_info = 8;
        private const byte m_cmd_header_upload = 9;
        private const byte m_cmd_header_download = 10;
        private const byte m_cmd_footer_upload = 11;
        private const byte m_cmd_footer_download = 12;

        private const byte m_cmd_date_time = 13;

        private const byte m_cmd_set_printer_intensity = 14;
        private const byte m_cmd_get_printer_intensity = 15;

        private const byte m_cmd_set_barcode_type = 16;
        private const byte m_cmd_get_barcode_type = 17;

        private const byte m_cmd_set_minus_percent_rate = 18;
        private const byte m_cmd_get_minus_percent_rate = 19;

        private const byte m_cmd_set_plus_percent_rate = 20;
        private const byte m_cmd_get_plus_percent_rate = 21;

        private const byte m_cmd_foreign_currency_info = 22;
        private const byte m_cmd_foreign_currency_upload = 23;
        private const byte m_cmd_foreign_currency_download = 24;

        private const byte m_cmd_codepage_info = 25;

        private const byte m_cmd_receipt_image_info = 26;
        private const byte m_cmd_receipt_image_upload = 27;
        private const byte m_cmd_receipt_image_download = 28;

        private const byte m_cmd_tax_list_info = 29;
        private const byte m_cmd_tax_list_upload = 30;
        private const byte m_cmd_tax_list_download = 31;

        private const byte m_cmd_get_fw_info = 32;

        private const byte m_cmd_set_uart_speed = 33;

        private const byte m_cmd_plu_csv = 34;
        private const byte m_cmd_plu_many = 35;
        private const byte m_cmd_plu_insert_many = 36;

        private const byte m_cmd_plu_stats = 37;
        private const byte m_cmd_get_master_password = 38;
        private const byte m_cmd_get_clerk_password = 39;

        private const byte m_cmd_update_price_stock = 40;
        private const byte m_cmd_get_plu_info = 41;
        private const byte m_cmd_delete_all_plu_items = 42;

        private const byte m_cmd_recycle_list_info = 48;
        private const byte m_cmd_recycle_list_upload = 49;
        private const byte m_cmd_recycle_list_download = 50;

        /// <summary>
        /// Used by SetPassword alone, which sends the PIN value as the two-byte argument of this
        /// command.
        /// </summary>
        private const byte m_cmd_set_password = 128;

        /// <summary>
        /// Last speed requested through ChangeUartSpeed; it is recorded before the command is sent.
        /// </summary>
        private byte m_communication_speed;

        /// <summary>
        /// Header and footer limits as reported by GetHeaderFooterMsgInfo. Zero means not fetched
        /// yet: HeaderUpload and FooterUpload refetch all six whenever any one of them is zero.
        /// </summary>
        private int m_head_max_lines;
        private int m_head_max_bytes;
        private int m_head_max_printable_chars;
        private int m_footer_max_lines;
        private int m_footer_max_bytes;
        private int m_footer_max_printable_chars;
        /// <summary>
        /// Number of currency slots and the name buffer length from ForeignCurrencyInfo, cached the
        /// same way: ForeignCurrencyUpload refetches both while either is zero.
        /// </summary>
        private byte m_no_of_currencies;
        private byte m_currency_name_length;
        /// <summary>
        /// Value behind the PIN property, sent as two bytes by SetPassword.
        /// </summary>
        private int m_password;
        /// <summary>
        /// Last percentage raised; the two-number OnProgressChanged skips a value equal to it, so
        /// handlers hear only when the whole percentage changes.
        /// </summary>
        private int m_old_progress;
        /// <summary>
        /// Local copy of the flag set through CancelPending; GetFirmwareInfo reads it to decide
        /// whether a timeout is reported as an error.
        /// </summary>
        private bool m_cancel_pending;
        /// <summary>
        /// Encoding for every string sent to or read from the register. Uploads keep only the first
        /// encoded byte of each character and downloads decode byte by byte, so it is expected to
        /// map one character to one byte. It starts as ISO-8859-2 and SetCodePage replaces it.
        /// </summary>
        private Encoding m_encoding;

        /// <summary>
        /// Owns the port, the command framing, the baud rate and the reply timeout; its
        /// TimeOutOffset and CancelPending settings persist between calls and are shared by every
        /// method here.
        /// </summary>
        private LowLevelCommunication m_low_level_communication;

        /// <summary>
        /// Last status text raised; an identical text is not raised again until it changes or
        /// ClearStatus resets this.
        /// </summary>
        private string m_old_com_status;

        /// <summary>
        /// Holds the latest firmware result; GetFirmwareInfo hands out copies because FirmwareInfo
        /// is a struct.
        /// </summary>
        private FirmwareInfo m_fw_info_struct;

        /// <summary>
        /// Starts at low speed with ISO-8859-2 and PIN 0, empties the cached limits, creates the
        /// low-level channel for the given port and subscribes to its status events so they reach
        /// SerialStateChanged.
        /// </summary>
        public SerialCommunication(string port)
        {
            m_cancel_pending = false;
            // Sessions begin at the low speed; ChangeUartSpeed moves between the two values.
            m_communication_speed = LOW_SPEED;
            // Default until SetCodePage picks another; header, footer, currency and firmware text
            // all pass through this encoding.
            m_encoding = Encoding.GetEncoding("ISO-8859-2");
            m_password = 0;
            this.ClearInfos();
            m_low_level_communication = new LowLevelCommunication(port);
            // Initial reply timeout; methods that don't set their own keep using this until some
            // other method changes it.
            m_low_level_communication.TimeOutOffset = 1000;
            // With this subscription, low-level exceptions and status texts surface as
            // SerialStateChanged events for the life of this object.
            m_low_level_communication.StatusChanged += new EventHandler<LowLevelCommunication.LowLevelEventArgs>(m_communication_StatusChanged);
        }

        /// <summary>
        /// Forwards low-level notifications: exceptions are rebuilt into SerialEventArgs, status
        /// updates go through the deduplicating status path, and other message kinds are dropped.
        /// </summary>
        private void m_communication_StatusChanged(object sender, LowLevelCommunication.LowLevelEventArgs e)
        {
            // Low-level UPDATE_STATUS texts share m_old_com_status with local statuses, so a text
            // equal to the last one raised here is not raised again.
            switch (e.Message)
            {
                case COMMUNICATION_MESSAGE.EXCEPTION:
                    OnExceptionOccurred(e);
                    break;

                case COMMUNICATION_MESSAGE.UPDATE_STATUS:
                    OnProgressChanged(e.Status);
                    break;
            }
        }

        /// <summary>
        /// The port name lives on the low-level object; this property only forwards to it.
        /// </summary>
        public string Port
        {
            set { m_low_level_communication.Port = value; }
            get { return m_low_level_communication.Port; }
        }

        /// <summary>
        /// Stored locally and sent only when SetPassword runs; setting it does not contact the
        /// register.
        /// </summary>
        public int PIN
        {
            set { m_password = value; }
            get { return m_password; }
        }

        /// <summary>
        /// Write-only: sets both the local copy and the low-level flag. Most exchange methods clear
        /// the low-level flag again at their start so an earlier cancel does not abort a new
        /// exchange.
        /// </summary>
        public bool CancelPending
        {
            set { m_cancel_pending = value;
                  m_low_level_communication.CancelPending = value;
                }
        }
        // Helper functions
        public void ClearInfos()
        {
            // Zeroing the six header and footer limits and the two currency values makes the next
            // HeaderUpload, FooterUpload or ForeignCurrencyUpload query the register again, for
            // example after the port is pointed at another device.
            m_head_max_lines = 0;
            m_head_max_bytes = 0;
            m_head_max_printable_chars = 0;
            m_footer_max_lines = 0;
            m_footer_max_bytes = 0;
            m_footer_max_printable_chars = 0;
            m_no_of_currencies = 0;
            m_currency_name_length = 0;
        }

        public void ClearStatus()
        {
            // Resetting both memories lets the next status text and percentage be raised even when
            // they equal the last ones seen.
            m_old_com_status = "";
            m_old_progress = 0;
        }

        /// <summary>
        /// Sends a clerk number and password in a three-byte payload. A non-OK code throws, a
        /// timeout becomes a COMMUNICATION_TIME_OUT error, and otherwise a success event follows.
        /// No timeout is set here, so the last TimeOutOffset stays in force.
        /// </summary>
        public void SetClerkPassword(UInt32 clerk, UInt16 password)
        {
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.SET_CLERK_PW);
                // Clearing the flag first stops a cancel left over from an earlier transfer from
                // aborting this one.
                m_low_level_communication.CancelPending = false;
                byte[] data = new byte[3];
                // Only the low byte of clerk is sent, so clerk 300 arrives as 44; clerk numbers
                // are expected under 256.
                data[0] = (byte)clerk;
                // Password fills bytes 1 and 2, in whatever byte order DataConvertor uses.
                DataConvertor.InsertUInt16IntoByteArray(data, 1, password);

                // SendCommand reports device refusals as a returned code instead of throwing, so
                // the code is tested explicitly.
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_set_clerk_password, data);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    // CheckError throws a more specific exception for known register states such
                    // as an open receipt; for any other code it returns and the generic failure
                    // below is thrown instead.
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.SET_CLERK_PW_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: SetClerkPassword() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }
            }
            catch (TimeoutException exc)
            {
                // Only TimeoutException is rewrapped here; other exceptions from the low-level
                // layer pass out unchanged.
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetClerkPassword() / TimeoutException: " + exc.StackTrace);
            }

            // Reached only when the exchange finished without an exception, so handlers hear one
            // success per completed call.
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Same flow as SetClerkPassword with a payload holding only the password.
        /// </summary>
        public void SetMasterPassword(UInt16 password)
        {
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.SET_MASTER_PW);
                m_low_level_communication.CancelPending = false;
                // Two-byte payload built by DataConvertor, which decides the byte order.
                byte[] data = DataConvertor.ConvertData2ByteArray(password, 2);

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_set_master_password, data);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.SET_MASTER_PW_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: SetMasterPassword() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetMasterPassword() / TimeoutException: " + exc.StackTrace);
            }

            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Writes one header line. It first makes sure header and footer limits are known, rejects
        /// a line number at or past the header line count, and rejects text longer than the byte
        /// limit, counting each BOLD character as one; then it encodes the text and sends it.
        /// </summary>
        public void HeaderUpload(byte line, string message)
        {
            // Cleared before the limit query as well, since GetHeaderFooterMsgInfo also talks to
            // the register.
            m_low_level_communication.CancelPending = false;
            // The out arguments write straight into the cached fields, so one query fills all six
            // limits; if the register reports 0 for any of them, this query repeats on every call.
            if (m_head_max_lines == 0 || m_head_max_bytes == 0 || m_head_max_printable_chars == 0 || m_footer_max_lines == 0 || m_footer_max_bytes == 0 || m_footer_max_printable_chars == 0)
                this.GetHeaderFooterMsgInfo(out m_head_max_lines, out m_head_max_bytes, out m_head_max_printable_chars, out m_footer_max_lines, out m_footer_max_bytes, out m_footer_max_printable_chars);

            // Lines are numbered from 0, so with 4 header lines the valid values are 0 to 3.
            if (line >= m_head_max_lines)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.INVALID_ARGUMENT,
                                                                     SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                     "Function: HeaderUpload() / Invalid Argument line (" + line + "/" + m_head_max_lines + ")"
                                                                     );
            }

            // The length limit becomes the larger of max bytes and max printable characters, and
            // the cache keeps the raised value; 32 bytes with 40 printable characters allows 40.
            if (m_head_max_printable_chars > m_head_max_bytes)
                m_head_max_bytes = m_head_max_printable_chars;

            // Measured in characters before BOLD markers turn into escapes; since every character
            // becomes one byte, this equals the encoded text length.
            if (message.Length > m_head_max_bytes)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.INVALID_ARGUMENT,
                                                                     SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                     "Function: HeaderUpload() / Invalid Argument chars (" + message.Length + "/" + m_head_max_bytes + ")"
                                                                     );
            }


            List<byte> all_params = new List<byte>();
            bool bold_on = false;
            // Markers alternate: the first becomes the on escape, the second the off escape.
            // "●AB●C" encodes as 2, 'A', 'B', 1, 'C'; an odd number of markers leaves bold on at
            // the end of the line.
            for (int x = 0; x < message.Length; ++x)
            {
                if (message[x].ToString() == BOLD)
                {
                    if (!bold_on)
                        all_params.Add(m_escapes_bold_on);
                    else
                        all_params.Add(m_escapes_bold_off);
                    bold_on = !bold_on;
                }
                else
                {
                    // Only the first encoded byte of each character is kept, so the payload holds
                    // exactly one byte per character.
                    all_params.Add(m_encoding.GetBytes(message[x].ToString())[0]);
                }
            }

            byte[] params_array = all_params.ToArray();
            byte[] data = new byte[params_array.Length + 2];
            data[0] = line;
            int y;
            for (y = 0; y < params_array.Length; ++y)
                data[1 + y] = params_array[y];
            // After the loop y equals the text length, so this fills the last slot; empty text
            // yields just the line number and the terminator.
            data[1 + y] = 0;

            try
            {
                // The status includes the line number, so uploading several lines in a row raises
                // a fresh status for each instead of being deduplicated.
                this.OnProgressChanged(string.Format("{0}{1}", SerialCommunicationRes.HEADER_UPLOAD, line));
                // The command code selects a header upload; the target line travels inside the
                // payload.
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_header_upload, data);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.HEADER_UPLOAD_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: HeaderUpload() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: HeaderUpload() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Reads one header line and turns it back into text: both bold escapes map to the BOLD
        /// character, other bytes decode one at a time through m_encoding, and nulls are removed at
        /// the end. A reply of 2, 'A', 1, 0 becomes "●A●".
        /// </summary>
        public string HeaderDownload(byte line_no)
        {
            string return_value;
            try
            {
                this.OnProgressChanged(string.Format("{0}{1}", SerialCommunicationRes.HEADER_DOWNLOAD, line_no.ToString()));

                m_low_level_communication.CancelPending = false;
                // Reply timeout shortened for this read; the value stays on the low-level object
                // for later calls that don't set their own.
                m_low_level_communication.TimeOutOffset = 250;

                byte[] data = new byte[1];
                data[0] = line_no;
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_header_download, data);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.HEADER_DOWNLOAD_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: HeaderDownload(line) / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }

                // The read uses the same command code as the request; only a TimeoutException from
                // it is rewrapped below.
                List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_header_download);
                return_value = "";
                for (int x = 0; x < rec_data.Count; ++x)
                {
                    // On and off both come back as the same character, which is how uploads expect
                    // them, so a download followed by an upload reproduces the same toggles.
                    if (rec_data[x] == m_escapes_bold_on || rec_data[x] == m_escapes_bold_off)
                        return_value += BOLD;
                    else
                        return_value += m_encoding.GetString(rec_data.ToArray(), x, 1);
                }

                // Strips nulls wherever they occur, including the terminator and any padding after
                // it.
                return_value = return_value.Replace("\x00", "");
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                    SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: HeaderDownload() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
            
            return return_value;           
        }

        /// <summary>
        /// Writes one footer line with the same encoding as HeaderUpload: limits fetched if
        /// missing, line checked against the footer line count, BOLD characters turned into
        /// alternating escapes and a zero terminator appended.
        /// </summary>
        public void FooterUpload(byte line, string message)
        {
            // Raised before the limits are fetched, so a handler that sets Cancel here stops the
            // upload before any traffic.
            this.OnProgressChanged(string.Format("{0}{1}", SerialCommunicationRes.FOOTER_UPLOAD, line.ToString()));
            m_low_level_communication.CancelPending = false;
            if (m_head_max_lines == 0 || m_head_max_bytes == 0 || m_head_max_printable_chars == 0 || m_footer_max_lines == 0 || m_footer_max_bytes == 0 || m_footer_max_printable_chars == 0)
                this.GetHeaderFooterMsgInfo(out m_head_max_lines, out m_head_max_bytes, out m_head_max_printable_chars, out m_footer_max_lines, out m_footer_max_bytes, out m_footer_max_printable_chars);

            // Footer lines are numbered from 0 up to the footer line count minus one.
            if (line >= m_footer_max_lines)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.INVALID_ARGUMENT,
                                                                     SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                     "Function: FooterUpload() / Invalid Argument line (" + line + "/" + m_footer_max_lines + ")"
                                                                     );
            }

            if (m_head_max_printable_chars > m_head_max_bytes)
                m_footer_max_bytes = m_head_max_printable_chars;

            // Text length, with each BOLD character counted as one, is compared with the footer
            // byte limit.
            if (message.Length > m_footer_max_bytes)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.INVALID_ARGUMENT,
                                                                     SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                     "Function: FooterUpload() / Invalid Argument chars " + message.Length + "/" + m_footer_max_bytes + ")"
                                                                     );
            }

            List<byte> all_params = new List<byte>();
            bool bold_on = false;
            for (int x = 0; x < message.Length; ++x)
            {
                if (message[x].ToString() == BOLD)
                {
                    if (!bold_on)
                        all_params.Add(m_escapes_bold_on);
                    else
                        all_params.Add(m_escapes_bold_off);
                    bold_on = !bold_on;
                }
                else
                {
                    all_params.Add(m_encoding.GetBytes(message[x].ToString())[0]);
                }
            }

            byte[] params_array = all_params.ToArray();
            // Same layout as a header payload: line byte, one byte per character, terminator.
            byte[] data = new byte[params_array.Length + 2];
            data[0] = line;
            int y;
            for (y = 0; y < params_array.Length; ++y)
                data[1 + y] = params_array[y];
            // y ends at the text length, so the terminator lands in the final slot.
            data[1 + y] = 0;

            try
            {
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_footer_upload, data);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.FOOTER_UPLOAD_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: FooterUpload() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: FooterUpload() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Reads one footer line; decoding matches HeaderDownload, so either escape becomes the
        /// BOLD character and nulls are dropped.
        /// </summary>
        public string FooterDownload(byte line_no)
        {
            string return_value;
            try
            {
                this.OnProgressChanged(string.Format("{0}{1}", SerialCommunicationRes.FOOTER_DOWNLOAD, line_no.ToString()));
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;

                byte[] data = new byte[1];
                data[0] = line_no;
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_footer_download, data);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.FOOTER_DOWNLOAD_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: FooterDownload() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }

                // Decoded exactly as a header line is.
                List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_footer_download);
                return_value = "";
                for (int x = 0; x < rec_data.Count; ++x)
                {
                    if (rec_data[x] == m_escapes_bold_on || rec_data[x] == m_escapes_bold_off)
                        return_value += BOLD;
                    else
                        return_value += m_encoding.GetString(rec_data.ToArray(), x, 1);
                }

                return_value = return_value.Replace("\x00", "");
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                    SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: FooterDownload() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
            return return_value;
        }
        
        /// <summary>
        /// Sends the PC clock as six bytes: years since 2000, month, day, hour, minute and second.
        /// A clock set before 2000 is refused because the year byte would be negative.
        /// </summary>
        public void SetDateTime()
        {
            if (DateTime.Now.Year < 2000)
                throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.DATE_TIME_SET_FAILED,
                                                                     SerialCommunicationRes.DATE_TIME_FAILED_DESC, "Function: SetDateTime()");


            m_low_level_communication.CancelPending = false;

            byte[] data = new byte[6];
            // Year 2000 + n is sent as n, so one byte covers the years 2000 through 2255.
            data[0] = (byte)(DateTime.Now.Year - 2000);
            data[1] = (byte)DateTime.Now.Month;
            data[2] = (byte)DateTime.Now.Day;
            data[3] = (byte)DateTime.Now.Hour;
            data[4] = (byte)DateTime.Now.Minute;
            data[5] = (byte)DateTime.Now.Second;

            try
            {
                this.OnProgressChanged(SerialCommunicationRes.SET_DATE_TIME);
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_date_time, data);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.DATE_TIME_SET_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: SetDateTime() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetDateTime() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }
        
        /// <summary>
        /// Sends one intensity byte; the permitted range is left to the register, which answers
        /// with a non-OK code for values it rejects.
        /// </summary>
        public void SetPrintIntensity(byte intensity)
        {
            byte[] data = new byte[1];
            data[0] = intensity;
            m_low_level_communication.CancelPending = false;

            try
            {
                this.OnProgressChanged(SerialCommunicationRes.SET_PRINTER_INTENSITY);
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_set_printer_intensity, data);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.SET_PRINTER_INTENSITY_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: SetPrintIntensity() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetPrintIntensity() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
       }

        /// <summary>
        /// Reads the printer intensity from the first reply byte; an empty reply makes the indexer
        /// throw ArgumentOutOfRangeException, which is not rewrapped.
        /// </summary>
        public byte GetPrintIntensity()
        {
            List<byte> rec_data;
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.GET_PRINTER_INTENSITY);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;

                // An empty payload: the command code alone asks for the value.
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_get_printer_intensity, new byte[0]);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.GET_PRINTER_INTENSITY_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: GetPrintIntensity(line) / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }

                // The reply is kept outside the try so it can be read after the success event.
                rec_data = m_low_level_communication.ReceiveCommand(m_cmd_get_printer_intensity);
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                    SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetPrintIntensity() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }

            // Only the first reply byte matters; any further bytes are ignored.
            return rec_data[0];
        }

        /// <summary>
        /// Sets the barcode type for one start code with a two-byte payload, start code first and
        /// type second.
        /// </summary>
        public void SetBarcodeType(byte start_code, byte type)
        {
            m_low_level_communication.CancelPending = false;
            byte[] data = new byte[2];
            data[0] = start_code;
            data[1] = type;

            try
            {
                this.OnProgressChanged(string.Format("{0}{1}", SerialCommunicationRes.SET_BARCODE_START_CODE, start_code.ToString()));
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_set_barcode_type, data);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.SET_BARCODE_TYPE_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: SetBarcodeType() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetBarcodeType() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Reads the type stored for one start code, sent as a single byte; the first reply byte is
        /// the type.
        /// </summary>
        public byte GetBarcodeType(byte start_code)
        {
            List<byte> rec_data;
            try
            {
                byte[] data = new byte[1];
                data[0] = start_code;
                this.OnProgressChanged(string.Format("{0}{1}", SerialCommunicationRes.GET_BARCODE_START_CODE, start_code.ToString()));

                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_get_barcode_type, data);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.GET_BARCODE_START_CODE,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: GetBarcodeType() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }

                rec_data = m_low_level_communication.ReceiveCommand(m_cmd_get_barcode_type);
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                    SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetBarcodeType() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }

            return rec_data[0];
        }

        /// <summary>
        /// Sends a two-byte rate built by DataConvertor; its meaning and scaling belong to the
        /// register.
        /// </summary>
        public void SetMinusPercentRate(UInt16 rate)
        {
            byte[] data = DataConvertor.ConvertData2ByteArray(rate, 2);
            m_low_level_communication.CancelPending = false;

            try
            {
                this.OnProgressChanged(SerialCommunicationRes.SET_MINUS_PERCENT_RATE);
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_set_minus_percent_rate, data);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.SET_MINUS_PERCENT_RATE_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: SetMinusPercentRate() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetMinusPercentRate() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Reads a two-byte rate from the start of the reply, unpacked by DataConvertor, the helper
        /// SetMinusPercentRate uses for packing.
        /// </summary>
        public UInt16 GetMinusPercentRate()
        {
            UInt16 rate;
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.GET_MINUS_PERCENT_RATE);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;

                // Empty request; the rate comes back in the first two reply bytes.
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_get_minus_percent_rate, new byte[0]);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.GET_MINUS_PERCENT_RATE_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: GetMinusPercentRate() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }

                List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_get_minus_percent_rate);
                // The cast keeps the low 16 bits of the converted value.
                rate = (UInt16)DataConvertor.ConvertByteArray2Data(rec_data.ToArray(), 0, 2);
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                    SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetMinusPercentRate() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }

            return rate;
        }

        /// <summary>
        /// Mirror of SetMinusPercentRate with its own command code.
        /// </summary>
        public void SetPlusPercentRate(UInt16 rate)
        {
            byte[] data = DataConvertor.ConvertData2ByteArray(rate, 2);
            m_low_level_communication.CancelPending = false;

            try
            {
                this.OnProgressChanged(SerialCommunicationRes.SET_PLUS_PERCENT_RATE);
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_set_plus_percent_rate, data);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.SET_PLUS_PERCENT_RATE_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: SetPlusPercentRate() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetPlusPercentRate() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }

        }

        /// <summary>
        /// Mirror of GetMinusPercentRate with its own command code.
        /// </summary>
        public UInt16 GetPlusPercentRate()
        {
            UInt16 rate;
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.GET_PLUS_PERCENT_RATE);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_get_plus_percent_rate, new byte[0]);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.GET_PLUS_PERCENT_RATE_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: GetPlusPercentRate() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }

                List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_get_plus_percent_rate);
                rate = (UInt16)DataConvertor.ConvertByteArray2Data(rec_data.ToArray(), 0, 2);
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                    SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetPlusPercentRate() / TimeoutException: " + exc.StackTrace);
            }

            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }

            return rate;
        }

        /// <summary>
        /// Writes one foreign currency slot. Slot count and name buffer length come from the cache,
        /// refetched while either is zero. The payload is 19 bytes plus the name length, built at
        /// fixed offsets: index at 0, rate at 1 to 8, name from 9, code at 13 and 14, sign from 15,
        /// then direction, thousands separator, cent separator and cent digit count at 19 to 22.
        /// </summary>
        public void ForeignCurrencyUpload(byte index, UInt64 rate, string name, Int16 code, string sign, char sign_dir, char th_separ, char cent_separ, byte cent_dig_no)
        {
            try
            {
                this.OnProgressChanged(string.Format("{0}{1}", SerialCommunicationRes.FOREIGN_CURRENCY_UPLOAD, index.ToString()));
                m_low_level_communication.CancelPending = false;
                // Cached values are reused across calls; ClearInfos resets them so the next upload
                // asks again.
                if (m_no_of_currencies == 0 || m_currency_name_length == 0)
                    ForeignCurrencyInfo(out m_no_of_currencies, out m_currency_name_length);

                // Slots are numbered from 0, so with 4 currencies index 3 is the last valid one.
                if (index >= m_no_of_currencies)
                {
                    throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.INVALID_ARGUMENT,
                                                                         SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                         "Function: ForeignCurrencyUpload() / Invalid Argument index " + index + "/" + m_no_of_currencies + ")"
                                                                         );
                }

                if (name.Length > m_currency_name_length)
                {
                    name = name.PadLeft(m_currency_name_length-1);
                }
                // Embedded nulls are dropped and one terminator appended, so the stored name ends
                // in a null; with a name length of 4, "EUR" fits as four characters and "EURO"
                // becomes five and is refused.
                name = name.Replace("\x00", "");
                name = name + '\x00';
                if (name.Length > m_currency_name_length)
                {
                    throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.INVALID_ARGUMENT,
                                                                         SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                         "Function: ForeignCurrencyUpload() / Invalid Argument length " + name.Length + "/" + m_currency_name_length + ")"
                                                                         );
                }

                // With a name length of 4 the buffer is 23 bytes, and index 22, the cent digit
                // count, is its last.
                byte[] data = new byte[19 + m_currency_name_length];
                data[0] = index;

                byte[] temp;

                // BitConverter uses the host byte order, so on little-endian machines the rate's
                // low byte lands at offset 1.
                temp = BitConverter.GetBytes(rate);
                Array.Copy(temp, 0, data, 1, temp.Length);

                temp = m_encoding.GetBytes(name);
                // Iterates over characters but copies bytes, relying on m_encoding producing one
                // byte per character.
                for (int x = 0; x < name.Length; ++x)
                {
                    data[9 + x] = temp[x];
                }

                temp = BitConverter.GetBytes(code);
                Array.Copy(temp, 0, data, 13, temp.Length);

                temp = m_encoding.GetBytes(sign);
                // The sign's encoded bytes are copied whole, starting at offset 15.
                Array.Copy(temp, 0, data, 15, temp.Length);

                // BitConverter.GetBytes on a char yields two bytes, so each of these copies spills
                // one byte into the next offset. They run in offset order so each later write
                // replaces the previous spill, and data[22] is set last to overwrite the byte left
                // by the cent separator. On little-endian hosts the low byte of each char stays at
                // 19, 20 and 21.
                temp = BitConverter.GetBytes(sign_dir);
                Array.Copy(temp, 0, data, 19, temp.Length);

                temp = BitConverter.GetBytes(th_separ);
                Array.Copy(temp, 0, data, 20, temp.Length);

                temp = BitConverter.GetBytes(cent_separ);
                Array.Copy(temp, 0, data, 21, temp.Length);

                data[22] = cent_dig_no;

                // No reply is read for this command; the returned code alone tells whether the
                // slot was stored.
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_foreign_currency_upload, data);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.FOREIGN_CURRENCY_UPLOAD_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: ForeignCurrencyUpload() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT,
                                                                     "Function: DownloadDepartment() / TimeoutException: " + exc.StackTrace);
            }

            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Reads one currency slot and unpacks it from the front of the reply: 8 bytes rate, 4
        /// name, 2 code, 4 sign, then one byte each for direction, thousands separator, cent
        /// separator and cent digits, 22 bytes in all. Each field is taken from index 0 and then
        /// removed, so the next field again starts at 0.
        /// </summary>
        public void ForeignCurrencyDownload(byte index, out UInt64 rate, out string name, out Int16 code, out string sign, out char sign_dir, out char th_separ, out char cent_separ, out byte cent_dig_no)
        {
            try
            {
                this.OnProgressChanged(string.Format("{0}{1}", SerialCommunicationRes.FOREIGN_CURRENCY_DOWNLOAD, index.ToString()));
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;

                byte[] data = new byte[1];
                data[0] = index;

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_foreign_currency_download, data);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.FOREIGN_CURRENCY_DOWNLOAD_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: ForeignCurrencyDownload() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }

                List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_foreign_currency_download);

                // Host byte order, matching how ForeignCurrencyUpload packs the rate with
                // BitConverter.
                rate = BitConverter.ToUInt64(rec_data.GetRange(0, 8).ToArray(), 0);
                rec_data.RemoveRange(0, 8);

                // Name and sign are read as fixed four-byte fields; removing nulls returns shorter
                // values without their padding.
                name = m_encoding.GetString(rec_data.GetRange(0, 4).ToArray());
                name = name.Replace("\x00", "");
                rec_data.RemoveRange(0, 4);

                code = BitConverter.ToInt16(rec_data.GetRange(0, 2).ToArray(), 0);
                rec_data.RemoveRange(0, 2);
                
                sign = m_encoding.GetString(rec_data.GetRange(0, 4).ToArray());
                sign = sign.Replace("\x00", "");
                rec_data.RemoveRange(0, 4);
                
                // Single bytes decoded through m_encoding, so each separator comes back as the
                // character that byte maps to.
                sign_dir = m_encoding.GetChars(rec_data.GetRange(0, 1).ToArray())[0];
                rec_data.RemoveRange(0, 1);
                th_separ = m_encoding.GetChars(rec_data.GetRange(0, 1).ToArray())[0];
                rec_data.RemoveRange(0, 1);
                
                cent_separ = m_encoding.GetChars(rec_data.GetRange(0, 1).ToArray())[0];
                rec_data.RemoveRange(0, 1);
                // A reply shorter than 22 bytes makes GetRange throw ArgumentException, which
                // passes out unwrapped.
                cent_dig_no = rec_data.GetRange(0, 1)[0];
                rec_data.RemoveRange(0, 1);
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: ForeignCurrencyDownload() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Asks the register for its code page as a four-byte number and returns it; m_encoding is
        /// not changed here.
        /// </summary>
        public UInt32 GetCodePage()
        {
            UInt32 code_page;
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.GET_CODE_PAGE);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_codepage_info, new byte[0]);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.GET_CODE_PAGE_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: GetCodePage() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }

                List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_codepage_info);
                
                // The first four reply bytes form the number, converted by DataConvertor with its
                // byte order.
                code_page = (UInt32)DataConvertor.ConvertByteArray2Data(rec_data.ToArray(), 0, 4);
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetCodePage() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }

            return code_page;
        }

        /// <summary>
        /// Reads the receipt image size: width from the first two reply bytes, height from the next
        /// two.
        /// </summary>
        public void GetImageInfo(out int width, out int height)
        {
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.GET_RECEIPT_IMAGE_INFO);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;


                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_receipt_image_info, new byte[0]);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.GET_RECEIPT_IMAGE_INFO_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: GetImageInfo() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }

                List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_receipt_image_info);
                // Both values come from the same reply, at offsets 0 and 2.
                width = DataConvertor.ConvertByteArray2Data(rec_data.ToArray(), 0, 2);
                height = DataConvertor.ConvertByteArray2Data(rec_data.ToArray(), 2, 2);
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetImageInfo() / TimeoutException: " + exc.StackTrace);
            }

            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Sends the image bytes unchanged as the command payload; any sizing or chunking is up to
        /// the caller.
        /// </summary>
        public void ImageUpload(byte[] image_array)
        {
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.RECEIPT_IMAGE_UPLOAD);
                m_low_level_communication.CancelPending = false;

                // No timeout is set here, so the last TimeOutOffset applies.
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_receipt_image_upload, image_array);

                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.RECEIPT_IMAGE_UPLOAD_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: ImageUpload() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                      SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: ImageUpload() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Requests one chunk by its index byte and returns the reply as it came; only chunks 0 to
        /// 255 can be addressed.
        /// </summary>
        public void ImageDownload(out byte[] image_array, byte chunk)
        {
            try
            {
                byte[] data = new byte[1];
                data[0] = chunk;
                this.OnProgressChanged(SerialCommunicationRes.RECEIPT_IMAGE_DOWNLOAD);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_receipt_image_download, data);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.RECEIPT_IMAGE_DOWNLOAD_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: ImageDownload() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                 }

                List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_receipt_image_download);
                // The whole reply becomes the chunk, with no length check.
                image_array = rec_data.ToArray();
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                    SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: ImageDownload() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Returns the tax entry count from GetTaxInfo without comparing it to the expected layout;
        /// the per-entry size is discarded.
        /// </summary>
        public int GetTaxEntryCount()
        {
            int tax_entries, tax_size;
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.GET_TAX_LIST_COUNT);
                m_low_level_communication.CancelPending = false;
                // Resetting the last percentage lets the first changed percentage of a following
                // transfer be raised.
                this.m_old_progress = 0;

                // GetTaxInfo raises its own status and success events, so callers of this method
                // see two success events.
                this.GetTaxInfo(out tax_entries, out tax_size);

            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetTaxEntryCount() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }

            return tax_entries;
        }

        /// <summary>
        /// Downloads the whole tax table after checking that the register reports exactly 7 entries
        /// of 4 bytes, then checks that the reply is 7 × 4 = 28 bytes before returning it raw.
        /// </summary>
        public byte[] DownloadTax()
        {
            // Console output goes to standard output and does not affect the exchange.
            Console.WriteLine("DownloadTax");
            List<byte> rec_data;
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.TAX_LIST_DOWNLOAD);
                rec_data = new List<byte>();
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;

                int tax_entries, tax_size, complete_byte_size;
                // The layout query runs first, so a register with a differently shaped table is
                // refused before the table is requested.
                this.GetTaxInfo(out tax_entries, out tax_size);

                Console.WriteLine("Tax size: " + tax_entries);
                // Any other entry count stops the download before the table request is sent.
                if (tax_entries != 7)
                {
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_INVALID,
                                                                         SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                         "Function: DownloadTax() / Tax info differs (Entries " + tax_entries + "/" + 7 + ")");
                }
                if (tax_size != 4)
                {
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_INVALID,
                                                                         SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                         "Function: DownloadTax() / Tax info differs (Size " + tax_size + "/" + 4 + ")");
                }

                // 7 × 4 = 28 bytes expected.
                complete_byte_size = tax_size * tax_entries;

                // An empty request asks for the whole table in one reply.
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_tax_list_download, new byte[0]);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_DOWNLOAD_FAILED,
                                                                     SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                     "Function: DownloadTax() / ErrorCode: " + lRes.ToString());
                }

                rec_data = m_low_level_communication.ReceiveCommand(m_cmd_tax_list_download);

                // Any other reply length throws, so a normal return always carries exactly 28
                // bytes.
                if (rec_data.Count != complete_byte_size)
                {
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_INVALID,
                                                                        SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                        "Function: DownloadTax() / Received Tax has wrong size (Size " + complete_byte_size + "/" + rec_data.Count + ")");
                }
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadTax() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
            return rec_data.ToArray();
        }

        /// <summary>
        /// Downloads the recycle table the same way DownloadTax does, expecting 100 entries of 25
        /// bytes and a reply of 100 × 25 = 2500 bytes.
        /// </summary>
        public byte[] DownloadRecycle()
        {
            Console.WriteLine("Downloadrecycle");
            List<byte> rec_data;
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.TAX_LIST_DOWNLOAD);
                rec_data = new List<byte>();
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;

                int recycle_entries, recycle_size, complete_byte_size;
                // GetRecycleInfo also prints the received pair to the console.
                this.GetRecycleInfo(out recycle_entries, out recycle_size);

                Console.WriteLine("recycle_entries: " + recycle_entries);
                if (recycle_entries != 100)
                {
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_INVALID,
                                                                         SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                         "Function: DownloadTax() / Tax info differs (Entries " + recycle_entries + "/" + 100 + ")");
                }
                if (recycle_size != 25)
                {
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_INVALID,
                                                                         SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                         "Function: DownloadTax() / Tax info differs (Size " + recycle_size + "/" + 21 + ")");
                }

                // With the checked values this is 2500 bytes, and the received length must match
                // it.
                complete_byte_size = recycle_size * recycle_entries;

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_recycle_list_download, new byte[0]);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_DOWNLOAD_FAILED,
                                                                     SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                     "Function: DownloadTax() / ErrorCode: " + lRes.ToString());
                }

                rec_data = m_low_level_communication.ReceiveCommand(m_cmd_recycle_list_download);

                if (rec_data.Count != complete_byte_size)
                {
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_INVALID,
                                                                        SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                        "Function: DownloadTax() / Received Tax has wrong size (Size " + complete_byte_size + "/" + rec_data.Count + ")");
                }
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadTax() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
            return rec_data.ToArray();
        }

        /// <summary>
        /// Uploads a recycle table after the same 100 × 25 layout check, requiring the caller's
        /// array to be exactly 2500 bytes; the array is sent as it is.
        /// </summary>
        public void UploadRecycle(byte[] recycle_array)
        {
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.TAX_LIST_UPLOAD);
                m_low_level_communication.CancelPending = false;
                int recycle_entries, recycle_size, complete_byte_size;
                // Layout check first, so nothing is sent to a register whose table has a different
                // shape.
                this.GetRecycleInfo(out recycle_entries, out recycle_size);
                if (recycle_entries != 100)
                {
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT,
                                                                         SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                         "Function: UploadTax() / Tax info differs (Entries " + recycle_entries + "/" + 7 + ")");
                }
                if (recycle_size != 25)
                {
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT,
                                                                         SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                         "Function: UploadTax() / Tax info differs (Size " + recycle_size + "/" + 4 + ")");
                }

                complete_byte_size = recycle_size * recycle_entries;
                // 100 × 25 = 2500; an array of any other length is refused before sending.
                if (complete_byte_size != recycle_array.Length)
                {
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT,
                                                                     SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                     "Function: UploadTax() / Received Tax has wrong size (Size " + complete_byte_size + "/" + recycle_array.Length + ")");
                }

                // No reply is read; the returned code alone decides success.
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_recycle_list_upload, recycle_array);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_UPLOAD_FAILED,
                                                                        SerialCommunicationRes.CHECK_CONNECTION,
                                                                        "Function: UploadTax() / ErrorCode: " + lRes.ToString(), lRes);
                }
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: UploadTax() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Uploads a tax table after confirming the 7 × 4 layout and an array of exactly 28 bytes;
        /// the array is sent unchanged.
        /// </summary>
        public void UploadTax(byte[] tax_array)
        {
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.TAX_LIST_UPLOAD);
                m_low_level_communication.CancelPending = false;
                int tax_entries, tax_size, complete_byte_size;
                this.GetTaxInfo(out tax_entries, out tax_size);
                if (tax_entries != 7)
                {
                    // These console lines trace which check was reached; they do not change
                    // behaviour.
                    Console.WriteLine("TAX SIZE 2: " + tax_size);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT,
                                                                         SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                         "Function: UploadTax() / Tax info differs (Entries " + tax_entries + "/" + 7 + ")");
                }
                if (tax_size != 4)
                {
                    Console.WriteLine("TAX SIZE 3 : " + tax_size);

                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT,
                                                                         SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                         "Function: UploadTax() / Tax info differs (Size " + tax_size + "/" + 4 + ")");
                }

                complete_byte_size = tax_size * tax_entries;
                // 7 × 4 = 28 bytes required.
                if (complete_byte_size != tax_array.Length)
                {
                    Console.WriteLine("TAX SIZE 4: " + tax_size);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT,
                                                                     SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                     "Function: UploadTax() / Received Tax has wrong size (Size " + complete_byte_size + "/" + tax_array.Length + ")");
                }

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_tax_list_upload, tax_array);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    Console.WriteLine("TAX SIZE 5: " + tax_size);
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_UPLOAD_FAILED,
                                                                        SerialCommunicationRes.CHECK_CONNECTION,
                                                                        "Function: UploadTax() / ErrorCode: " + lRes.ToString(), lRes);
                }
            }
            catch (TimeoutException exc)
            {
                Console.WriteLine("TAX SIZE 6: ");
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: UploadTax() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Returns the department count from GetDepInfo; the per-entry size is discarded.
        /// </summary>
        public int GetDepartmentEntryCount()
        {
            int department_entries, department_size;
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.GET_DEP_LIST_COUNT);
                this.m_old_progress = 0;
                m_low_level_communication.CancelPending = false;

                // GetDepInfo lists its out parameters size first, then entries, and this call
                // passes them in that order.
                this.GetDepInfo(out department_size, out department_entries);
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetDepartmentEntryCount() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }

            return department_entries;
        }

        /// <summary>
        /// Downloads the department table after checking 20 entries of 21 bytes, then checks that
        /// the reply is 20 × 21 = 420 bytes before returning it raw.
        /// </summary>
        public byte[] DownloadDepartment()
        {
            List<byte> rec_data;
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.DEP_LIST_DOWNLOAD);
                rec_data = new List<byte>();
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;

                int department_entries, department_size, complete_byte_size;
                this.GetDepInfo(out department_size, out department_entries);
                System.Console.WriteLine("Sizeler: "+department_size+", "+department_entries);
                if (department_entries != 20)
                {
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.DEP_LIST_INVALID,
                                                                         SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                         "Function: DownloadDepartment() / Department info differs (Entries " + department_entries + "/" + 20 + ")");
                }
                if (department_size != 21)
                {
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.DEP_LIST_INVALID,
                                                                         SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                         "Function: DownloadDepartment() / Department info differs (Size " + department_size + "/" + 21 + ")");
                }

                // 20 × 21 = 420 bytes expected.
                complete_byte_size = department_size * department_entries;

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_dep_list_download, new byte[0]);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.DEP_LIST_DOWNLOAD_FAILED,
                                                                     SerialCommunicationRes.CHECK_CONNECTION,
                                                                     "Function: DownloadDepartment() / ErrorCode: " + lRes.ToString());
                }

                rec_data = m_low_level_communication.ReceiveCommand(m_cmd_dep_list_download);

                if (rec_data.Count != complete_byte_size)
                {
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.DEP_LIST_INVALID,
                                                                        SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                        "Function: DownloadDepartment() / Received Department has wrong size (Size " + complete_byte_size + "/" + rec_data.Count + ")");
                }
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadDepartment() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
            return rec_data.ToArray();
        }

        /// <summary>
        /// Uploads a department table after the same 20 × 21 layout check, requiring a 420-byte
        /// array, which is sent unchanged.
        /// </summary>
        public void UploadDepartment(byte[] dep_array)
        {
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.DEP_LIST_UPLOAD);
                m_low_level_communication.CancelPending = false;
                int department_entries, department_size, complete_byte_size;
                // Same out parameter order as in DownloadDepartment: size, then entries.
                this.GetDepInfo(out department_size, out department_entries);
                if (department_entries != 20)
                {
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT,
                                                                         SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                         "Function: UploadDepartment() / Department info differs (Entries " + department_entries + "/" + 20 + ")");
                }
                if (department_size != 21)
                {
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT,
                                                                         SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                         "Function: UploadDepartment() / Department info differs (Size " + department_size + "/" + 21 + ")");
                }

                complete_byte_size = department_size * department_entries;
                // The caller's array must be exactly 420 bytes.
                if (complete_byte_size != dep_array.Length)
                {
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT,
                                                                     SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                     "Function: UploadDepartment() / Received Department has wrong size (Size " + complete_byte_size + "/" + dep_array.Length + ")");
                }

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_dep_list_upload, dep_array);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.DEP_LIST_UPLOAD_FAILED,
                                                                        SerialCommunicationRes.CHECK_CONNECTION,
                                                                        "Function: UploadDepartment() / ErrorCode: " + lRes.ToString(), lRes);
                }
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: UploadDepartment() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Downloads every PLU. It reads the stats, creates plu_count placeholder items numbered
        /// from 1, switches to high speed, then requests the PLU number range in blocks of 40 and
        /// writes each parsed item into the slot for its index. The finally block returns the line
        /// to low speed whatever happened.
        /// </summary>
        public List<PluItem> DownloadAllPlus()
        {
            List<byte> lReceivedData;
			// Request buffer: first PLU number as ASCII decimal at offset 0 and last at offset 6,
			// six bytes each, with unused bytes left zero.
			byte[] sendData = new byte[12];
            List<PluItem> plu_list;
			
			try
            {
                this.m_old_progress = 0;
                this.m_low_level_communication.CancelPending = false;

				long min;
				long max;
				long count;
				long sold_min;
				long sold_max;
				long sold_count;
				long plu_count;
				
				// GetPluStats already rejects these values with plain exceptions; the checks below
				// repeat them with register-compatibility wording.
				GetPluStats(out min, out max, out count, out sold_min, out sold_max, out sold_count, out plu_count);
				
                if (min < 0)
				throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.PLU_LIST_INVALID,
	                                                                 SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
	                                                                 "Function: DownloadPlu() / unexpected value for PLU info (Min " + min + ")");
                if (max < min)
					throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.PLU_LIST_INVALID,
	                                                                 SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
	                                                                 "Function: DownloadPlu() / unexpected value for PLU info (Max " + max + ")");
                if (count < 0)
					throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.PLU_LIST_INVALID,
	                                                                 SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
	                                                                 "Function: DownloadPlu() / unexpected value for PLU info (Count: " + count + ")");

                plu_list = new List<PluItem>();
				// Blocks are aligned to multiples of 40. With min 85 and max 170 the blocks run
				// from 2 to 4, three requests covering 85–119, 120–159 and 160–170.
				long groups_start = min / 40;
				// groups_end is exclusive: max 170 gives 5, so the last block requested is 4.
				long groups_end = max / 40 + 1;
				long group_count = groups_end - groups_start;
				
                try{
                    // The speed change sits inside the outer try, so the finally below restores
                    // low speed even if this call or any block fails.
                    this.ChangeUartSpeed(HIGH_SPEED);
                    this.OnProgressChanged(SerialCommunicationRes.PLU_LIST_DOWNLOAD);

                    // Placeholders use -1 for tax, group and recycle package, so numbers missing
                    // from every reply stay recognisable in the result.
                    for (int i = 1;i <= plu_count;i++)
                    {
                        PluItem new_item = new PluItem();
                        new_item.Index = i;
                        new_item.Tax = -1;
                        new_item.ProductGroup = -1;
                        new_item.RecyclePackage = -1;
                        new_item.Name="";
                        new_item.Barcode=0;
                        plu_list.Add(new_item);
                    }


                    for (long current_group = groups_start; current_group < groups_end; current_group++)
                    {
    					// Math.Max and Math.Min clip the first and last blocks to the real range;
    					// each number must fit in six characters.
    					Encoding.Default.GetBytes((Math.Max(current_group*40, min)).ToString()).CopyTo(sendData, 0);
    					Encoding.Default.GetBytes((Math.Min((current_group+1)*40-1, max)).ToString()).CopyTo(sendData, 6);

                        // This command asks for the block in CSV form, which PluParser.ParseCsv
                        // reads.
                        LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_plu_csv, sendData);
    					// A refused block ends the loop without an error, and the list collected
    					// so far is returned, with placeholders for the rest.
    					if (lRes != LowLevelCommunication.ErrorCode.OK){
    						break;
    					}
    					lReceivedData = m_low_level_communication.ReceiveCommand(m_cmd_plu_csv);
    					
    					// Each parsed item carries its own Index, and that index, not its position
    					// in the reply, decides its slot.
    					List<PluItem> plus_from_csv = PluParser.ParseCsv(lReceivedData);
    					foreach (PluItem item in plus_from_csv)
    					{
							// Indexes are 1-based; an index below 1 or above plu_count makes the
							// list indexer throw.
							plu_list[item.Index-1] = item;
    					}
    					// A fresh buffer each round keeps no leftover digits: if a shorter number
    					// followed a longer one, 999 after 1000, the old buffer would read 9990.
    					sendData = new byte[12];
    					// Reports blocks done over total; after the first of 3 blocks it raises 33
    					// percent.
    					this.OnProgressChanged(group_count, current_group+1-groups_start);
                    }
                }
                catch(TimeoutException exc)
                {
                    throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadPlu() / TimeoutException: " + exc.StackTrace);                
                }
    
            }
            finally
            {
                try
                {
                    // Errors while restoring the speed are swallowed, so they do not replace an
                    // exception already on its way out.
                    this.ChangeUartSpeed(LOW_SPEED);
                }
                catch(Exception){}
            }

            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }

            // Slots are replaced, never added, so the list length equals plu_count.
            return plu_list;
        }

        /// <summary>
        /// Requests the PLUs from first to last in one exchange at the current speed and parses the
        /// reply. A refused request yields an empty list with a success event, and a timeout
        /// becomes a plain Exception.
        /// </summary>
        public List<PluItem> DownloadPluRange(int first, int last)
        {
            List<byte> lReceivedData;
            byte[] sendData = new byte[12];
            List<PluItem> plu_list;
            LowLevelCommunication.ErrorCode lRes;

            try
            {
                    this.OnProgressChanged(SerialCommunicationRes.PLU_LIST_DOWNLOAD);
                    plu_list = new List<PluItem>();
                    // Same 12-byte layout as DownloadAllPlus: both numbers as ASCII text, at
                    // offsets 0 and 6.
                    Encoding.Default.GetBytes(first.ToString()).CopyTo(sendData, 0);
                    Encoding.Default.GetBytes(last.ToString()).CopyTo(sendData, 6);

                    // Only an OK code leads to a read; other codes are not passed to CheckError.
                    lRes = m_low_level_communication.SendCommand(m_cmd_plu_many, sendData);
                    if (lRes == LowLevelCommunication.ErrorCode.OK)
                    {
                        lReceivedData = m_low_level_communication.ReceiveCommand(m_cmd_plu_many);
                        // This reply is read by PluParser.Parse rather than the CSV parser, and
                        // items are appended in reply order.
                        plu_list.AddRange(PluParser.Parse(lReceivedData));
                    }


            }
            catch (TimeoutException exc)
            {
                // The plain Exception carries the stack trace text but none of the
                // SerialCommunicationRes titles used elsewhere.
                throw new Exception("Function: DownloadPlu() / TimeoutException: " + exc.StackTrace);
            }
   
        

            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }

            return plu_list;
        }

        /// <summary>
        /// Sends a prepared batch of PLU records with a long reply timeout, then reads the
        /// register's reply to complete the exchange; the returned code and the reply bytes are not
        /// used further.
        /// </summary>
        public void SetPluItemsRange(byte[] pluItemsArray)
        {
            List<byte> recData = new List<byte>();

            try
            {
                this.OnProgressChanged(SerialCommunicationRes.PLU_LIST_UPLOAD);

                // 105000 ms stays on the low-level object after this call until another method
                // sets a different value.
                m_low_level_communication.TimeOutOffset = 105000; // 105 seconds for this function

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_plu_insert_many, pluItemsArray);
                recData = m_low_level_communication.ReceiveCommand(m_cmd_plu_insert_many);
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadDepartment() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
            
        }

        /// <summary>
        /// Reads firmware name and version: 30 bytes of name, then two-character major and minor
        /// version fields at offsets 30 and 32, parsed as integers. A timeout while the local
        /// cancel flag is set returns empty info instead of throwing.
        /// </summary>
        public FirmwareInfo GetFirmwareInfo()
        {
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.GET_FW_INFO);
                m_low_level_communication.CancelPending = false;

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_get_fw_info, new byte[0]);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.GET_FW_INFO_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: GetFirmwareInfo() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }
                // A reply shorter than 34 bytes makes GetRange throw, outside the timeout handler.
                List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_get_fw_info);

                // Nulls are removed before Trim, so both null and space padding disappear.
                string name = m_encoding.GetString(rec_data.GetRange(0, 30).ToArray());
                m_fw_info_struct.Name = name.Replace("\x00", "").Trim();

                // TryParse writes 0 into the field when the text is not a number, so a bad version
                // gives 0 rather than an exception.
                int.TryParse(m_encoding.GetString(rec_data.GetRange(30, 2).ToArray()), out m_fw_info_struct.VersionMajor);
                int.TryParse(m_encoding.GetString(rec_data.GetRange(32, 2).ToArray()), out m_fw_info_struct.VersionMinor);
                // A normal read returns here, so the success event below is reached only on the
                // cancelled-timeout path.
                return m_fw_info_struct;
            }
            catch (TimeoutException exc)
            {
                // A timeout while the local cancel flag is set is not reported as an error;
                // otherwise it is rewrapped as usual.
                if (!m_cancel_pending)
                    throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetFirmwareInfo() / TimeoutException: " + exc.StackTrace);
                if (this.SerialStateChanged != null)
                {
                    SerialEventArgs args = new SerialEventArgs();
                    args.Message = COMMUNICATION_MESSAGE.UPDATE_PROGRESSBAR;
                    this.SerialStateChanged(this, args);
                    // Clears both cancel flags so the next call starts fresh; this only happens
                    // when a handler is subscribed.
                    CancelPending = false;
                }
                // The cached struct is emptied, and a copy of it is returned at the end.
                m_fw_info_struct.Name = "";
                m_fw_info_struct.VersionMajor = 0;
                m_fw_info_struct.VersionMinor = 0;
            }

            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
            // Returned only after the cancelled-timeout path, following the success event.
            return m_fw_info_struct;
        }
        // End Helper functions

        // Communcation functions
        public void GetHeaderFooterMsgInfo(out int head_max_lines, out int head_max_bytes, out int head_max_printable_chars, out int footer_max_lines, out int footer_max_bytes, out int footer_max_printable_chars)
        {
            // Reads six one-byte limits in order: header lines, header bytes, header printable
            // characters, then the same three for the footer. HeaderUpload and FooterUpload store
            // them as their cache.
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.GET_FOOTER_HEADER_INFO);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;


                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_head_footer_info, new byte[0]);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.GET_FOOTER_HEADER_INFO_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: GetHeaderFooterMsgInfo() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }

                List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_head_footer_info);
                // Each value is one byte, at consecutive offsets 0 to 5.
                head_max_lines = DataConvertor.ConvertByteArray2Data(rec_data.ToArray(), 0, 1);
                head_max_bytes = DataConvertor.ConvertByteArray2Data(rec_data.ToArray(), 1, 1);
                head_max_printable_chars = DataConvertor.ConvertByteArray2Data(rec_data.ToArray(), 2, 1);
                footer_max_lines = DataConvertor.ConvertByteArray2Data(rec_data.ToArray(), 3, 1);
                footer_max_bytes = DataConvertor.ConvertByteArray2Data(rec_data.ToArray(), 4, 1);
                footer_max_printable_chars = DataConvertor.ConvertByteArray2Data(rec_data.ToArray(), 5, 1);
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetHeaderFooterMsgInfo() / TimeoutException: " + exc.StackTrace);
            }

            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }

        }

        /// <summary>
        /// Reads the number of currency slots and the name buffer length from the first two reply
        /// bytes.
        /// </summary>
        public void ForeignCurrencyInfo(out byte no_of_currencies, out byte length)
        {
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.GET_FOREIGN_CURRENCY_INFO);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;


                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_foreign_currency_info, new byte[0]);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.GET_FOREIGN_CURRENCY_INFO_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: ForeignCurrencyInfo() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }

                List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_foreign_currency_info);
                // Byte 0 is the slot count and byte 1 the name buffer length; a shorter reply
                // throws from the indexer.
                no_of_currencies = rec_data[0];
                length = rec_data[1];
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: ForeignCurrencyInfo() / TimeoutException: " + exc.StackTrace);
            }

            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }

        }
        // End Communication functions

        public void DeviceIntroductionAndKeyExchange(uint seq_no, string serial_no, out byte[] pub_key_modulus, out int pub_key_exponent, out byte[] ecr_serial_no)
        {
            // Pairing step: sends a request built from the sequence and serial numbers, then
            // parses the reply to obtain the register's public key modulus, exponent and serial
            // number. No success event is raised here, only status texts.
            byte[] rec_data;
            RMP3_Messages.DevIntroKeyExch_Request request = new RMP3_Messages.DevIntroKeyExch_Request(seq_no, serial_no, "PLU Manager", "", "");
            RMP3_Messages.DevIntroKeyExch_Response response;

            OnProgressChanged("Device Introduction and Key Exchange");
            m_low_level_communication.CancelPending = false;
            try
            {
                // The request object serializes itself and goes out through SendRawArray rather
                // than SendCommand, so no command code is added here.
                m_low_level_communication.SendRawArray(request.ToByteArray());
                rec_data = m_low_level_communication.ReceiveRawArray();
                // Parsing is given the same sequence number the request was built with.
                response = RMP3_Messages.DevIntroKeyExch_Response.ParseByteArray(rec_data, seq_no);
            }
            catch (Exception e)
            {
                // The status change reaches handlers before the original exception is rethrown.
                OnProgressChanged("Status: ");
                throw e;
            }

            // Results are read from the response only after the exchange succeeded; a failure has
            // already left the method.
            pub_key_modulus = response.GetPublicKeyModulus();
            pub_key_exponent = response.GetPublicKeyExponent();
            ecr_serial_no = response.GetEcrSerialNo();
        }

        /// <summary>
        /// Second pairing step: sends the encrypted key and its check value, then parses the reply
        /// with the sequence number and the register serial from the first step. The parsed
        /// response is not kept; reaching the success status depends on ParseByteArray returning
        /// normally.
        /// </summary>
        public void SendEncrytedKeyGeneratingMessage(uint seq_no, string serial_no, byte[] ecr_serial_no, byte[] key_encrypted, byte[] key_check_val)
        {
            byte[] rec_data;
            RMP3_Messages.EncryptedKeyGen_Request request = new RMP3_Messages.EncryptedKeyGen_Request(seq_no, serial_no, key_encrypted, key_check_val);
            OnProgressChanged("Status: Send encrypted key generating message");
            m_low_level_communication.CancelPending = false;

            try
            {
                m_low_level_communication.SendRawArray(request.ToByteArray());
                rec_data = m_low_level_communication.ReceiveRawArray();
                RMP3_Messages.EncryptedKeyGen_Response response = RMP3_Messages.EncryptedKeyGen_Response.ParseByteArray(rec_data, seq_no, ecr_serial_no);
            }
            catch (Exception e)
            {
                OnProgressChanged("Status: ");
                throw e;
            }

            // Raised only after sending, receiving and parsing all completed.
            OnProgressChanged("Status: Pairing successful");
        }

        /// <summary>
        /// Sends a batch of price and stock updates, checks the returned code and reads the reply,
        /// whose bytes are discarded. No timeout is set here.
        /// </summary>
        public void UpdatePluItems(byte[] pluItemsArray)
        {
            List<byte> recData = new List<byte>();

            try
            {
                this.OnProgressChanged(SerialCommunicationRes.UPDATE_PLU_ITEMS);

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_update_price_stock, pluItemsArray);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.UPDATE_PLU_ITEMS_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: SetClerkPassword() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);

                }
                // The reply is read so the exchange completes; its contents are not used.
                recData = m_low_level_communication.ReceiveCommand(m_cmd_update_price_stock);
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: UpdatePluItems() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }

        }

        /// <summary>
        /// Reads PLU info for the numbers min to max using the same 40-number blocks and 12-byte
        /// requests as DownloadAllPlus, appending each block's parsed entries. It switches to high
        /// speed first and stops at the first refused block, returning what was collected.
        /// </summary>
        public List<PluItemInfo> GetPluInfo(long min, long max)
        {
            List<PluItemInfo> plu_info_list = new List<PluItemInfo>();
            List<byte> lReceivedData;
            long current_group;
            // Same block arithmetic as DownloadAllPlus: min 85 and max 170 give blocks 2 to 4.
            long groups_start = min / 40;
            long groups_end = max / 40 + 1;
            long group_count = groups_end - groups_start;

            LowLevelCommunication.ErrorCode lRes;


            byte[] sendData = new byte[12];
            ChangeUartSpeed(HIGH_SPEED);
            this.OnProgressChanged(SerialCommunicationRes.PLU_LIST_DOWNLOAD);

            for (current_group = groups_start; current_group < groups_end; current_group++)
            {
                Encoding.Default.GetBytes((Math.Max(current_group * 40, min)).ToString()).CopyTo(sendData, 0);
                Encoding.Default.GetBytes((Math.Min((current_group + 1) * 40 - 1, max)).ToString()).CopyTo(sendData, 6);

                lRes = m_low_level_communication.SendCommand(m_cmd_get_plu_info, sendData);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    // Stopping at a refused block returns the entries gathered so far without an
                    // error.
                    break;
                }
                lReceivedData = m_low_level_communication.ReceiveCommand(m_cmd_get_plu_info);

                // Entries are appended in reply order, not placed by index.
                plu_info_list.AddRange(PluParser.ParsePluItemInfo(lReceivedData));
                sendData = new byte[12];
                // With min 0 and max 79 there are 2 blocks, raising 50 and then 100 percent.
                this.OnProgressChanged(group_count, current_group + 1 - groups_start);
            }

            return plu_info_list;
        }

        /// <summary>
        /// Erases every PLU on the register with a 10-second reply timeout; nothing is read back
        /// beyond the returned code.
        /// </summary>
        public void DeleteAllPluItems()
        {
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.DELETE_ALL_PLU_ITEMS);

                m_low_level_communication.TimeOutOffset = 10000; // time_out_offset 10 seconds for deleting PLU Items
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_delete_all_plu_items, new byte[0]);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.DELETE_ALL_PLU_ITEMS_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: DeleteAllPluItems() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DeleteAllPluItems() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Sends an echo request and parses the reply with the sequence number and register serial,
        /// reporting the outcome through status texts only.
        /// </summary>
        public void EchoMessage(uint seq_no, string serial_no, byte[] ecr_serial_no)
        {
            byte[] rec_data;
            RMP3_Messages.Echo_Request request = new RMP3_Messages.Echo_Request(seq_no, serial_no);

            OnProgressChanged("Status: Send echo message");
            m_low_level_communication.CancelPending = false;
            try
            {
                // Raw send and receive, as in the pairing methods.
                m_low_level_communication.SendRawArray(request.ToByteArray());
                rec_data = m_low_level_communication.ReceiveRawArray();
                RMP3_Messages.Echo_Response response = RMP3_Messages.Echo_Response.ParseByteArray(rec_data, seq_no, ecr_serial_no);
            }
            catch (Exception e)
            {
                OnProgressChanged("Status: Echo message failed");
                throw e;
            }

            OnProgressChanged("Status: Echo response received");
        }

        /// <summary>
        /// Reads the tax table's entry count and entry size from a two-byte reply. DownloadTax,
        /// UploadTax and GetTaxEntryCount call it before their own checks.
        /// </summary>
        private void GetTaxInfo(out int tax_entries, out int tax_size)
        {
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.GET_TAX_INFO);
                // The info request carries no payload.
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_tax_list_info, new byte[0]);
                m_low_level_communication.TimeOutOffset = 2000;

                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.GET_TAX_INFO_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: GetTaxInfo() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }
                List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_tax_list_info);
                // Exactly two bytes, entry count then entry size; any other length is treated as
                // an incompatible register.
                if (rec_data.Count != 2)
                    throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.TAX_LIST_INVALID,
                                                                     SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                     "Function: GetTaxInfo() / Received size is wrong (" + 2 + "/" + rec_data.Count + ")");
                tax_entries = rec_data[0];
                tax_size = rec_data[1];
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                    SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadDepartment() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Same as GetTaxInfo for the recycle table, reading entry count and entry size from two
        /// bytes.
        /// </summary>
        private void GetRecycleInfo(out int recycle_entries, out int recycle_size)
        {
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.GET_TAX_INFO);
                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_recycle_list_info, new byte[0]);
                m_low_level_communication.TimeOutOffset = 2000;

                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.GET_TAX_INFO_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: GetTaxInfo() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }
                List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_recycle_list_info);
                // A reply of any length other than two bytes is refused.
                if (rec_data.Count != 2)
                    throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.TAX_LIST_INVALID,
                                                                     SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                     "Function: GetTaxInfo() / Received size is wrong (" + 25 + "/" + rec_data.Count + ")");
                recycle_entries = rec_data[0];
                recycle_size = rec_data[1];
                // Prints both values to the console.
                Console.WriteLine("Recycle Entries: {0} : {1}", recycle_entries, recycle_size);
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                    SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadDepartment() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Reads the department table's entry count and entry size from a two-byte reply; the out
        /// parameters list size first although the reply holds the entry count first.
        /// </summary>
        private void GetDepInfo(out int department_size, out int department_entries)
        {
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.GET_DEP_INFO);
                m_low_level_communication.TimeOutOffset = 2000;

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_dep_info, new byte[0]);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.GET_DEP_INFO_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: GetDepInfo() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }

                List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_dep_info);
                if (rec_data.Count != 2)
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.DEP_LIST_INVALID,
                                                                         SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                         "Function: GetDepInfo() / Received size is wrong (" + 2 + "/" + rec_data.Count + ")");
                // Byte 0 goes to entries and byte 1 to size, regardless of the order the out
                // parameters are declared in.
                department_entries = rec_data[0];
                department_size = rec_data[1];
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                    SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadDepartment() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }
        }

        /// <summary>
        /// Reads seven four-byte BCD numbers from a 28-byte reply: min, max, count, sold min, sold
        /// max, sold count and plu count. Negative values and reversed ranges are then refused with
        /// plain exceptions.
        /// </summary>
        public void GetPluStats(out long min, out long max, out long count, out long sold_min, out long sold_max, out long sold_count, out long plu_count)
        {
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.GET_PLU_STATS);
                m_low_level_communication.TimeOutOffset = 10000;

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_plu_stats, new byte[0]);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.GET_PLU_STATS_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: GetPluInfo() / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }

                List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_plu_stats);
                // Seven fields of four bytes, 28 bytes; other lengths are refused before decoding.
                if (rec_data.Count != 28)
                {
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.PLU_LIST_INVALID,
                                                                         SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE,
                                                                         "Function: GetPluInfo() / Received data length is wrong (" + 28 + "/" + rec_data.Count + ")");
                }

                // Packed BCD holds two decimal digits per byte, so each four-byte field carries up
                // to eight digits.
                min = DataConvertor.BCDToLong(rec_data.GetRange(0, 4).ToArray());
                max = DataConvertor.BCDToLong(rec_data.GetRange(4, 4).ToArray());
                count = DataConvertor.BCDToLong(rec_data.GetRange(8, 4).ToArray());
                sold_min = DataConvertor.BCDToLong(rec_data.GetRange(12, 4).ToArray());
                sold_max = DataConvertor.BCDToLong(rec_data.GetRange(16, 4).ToArray());
                sold_count = DataConvertor.BCDToLong(rec_data.GetRange(20, 4).ToArray());
                plu_count = DataConvertor.BCDToLong(rec_data.GetRange(24, 4).ToArray());

                // These checks throw plain Exception, which the TimeoutException handler below
                // does not catch, so callers receive them unwrapped.
                if (min < 0)
                    throw new Exception("Function: DownloadPlu() / unexpected value for PLU info (Min " + min + ")");
                if (max < min)
                    throw new Exception("Function: DownloadPlu() / unexpected value for PLU info (Max " + max + ")");
                if (count < 0)
                    throw new Exception("Function: DownloadPlu() / unexpected value for PLU info (Count " + count + ")");
                if (sold_min < 0)
                    throw new Exception("Function: DownloadPlu() / unexpected value for PLU info (Sold min " + sold_min + ")");
                if (sold_max < sold_min)
                    throw new Exception("Function: DownloadPlu() / unexpected value for PLU info (Sold max " + sold_max + ")");
                if (sold_count < 0)
                    throw new Exception("Function: DownloadPlu() / unexpected value for PLU info (Sold count " + sold_count + ")");
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                    SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadDepartment() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }

        }

        /// <summary>
        /// Requests one PLU page by number and returns the raw reply. It neither clears the cancel
        /// flag, rewraps timeouts nor raises a success event.
        /// </summary>
        public List<byte> PluPageDownload(UInt32 page)
        {
            byte[] data = new byte[2];
            this.OnProgressChanged(SerialCommunicationRes.PLU_LIST_DOWNLOAD_PAGE + page);
            m_low_level_communication.TimeOutOffset = 500;

            // Page number goes high byte first: page 300 sends 1 then 44, and only the low 16 bits
            // are sent.
            data[0] = (byte)(page >> 8);
            data[1] = (byte)(page & 0xff);
            LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_plu_page_download, data);
            if (lRes != LowLevelCommunication.ErrorCode.OK)
            {
                this.CheckError(lRes);
                throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.PLU_LIST_DOWNLOAD_FAILED,
                                                                     SerialCommunicationRes.CHECK_CONNECTION,
                                                                     "Function: PluPageDownload() / Current Page (" + page + ") ErrorCode: " + lRes.ToString(),
                                                                     lRes);
            }

            // Returned as received; parsing is left to the caller.
            List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_plu_page_download);

            return rec_data;
        }
        // End Communcation functions
        // Helper functions

        LowLevelCommunication.ErrorCode SetPassword()
        {
            // Sends the PIN as a two-byte payload and returns the register's code to the caller
            // without passing it to CheckError.
            m_low_level_communication.CancelPending = false;
            byte[] data = DataConvertor.ConvertData2ByteArray(m_password, 2);
            LowLevelCommunication.ErrorCode lRes;

            try
            {
                this.OnProgressChanged(SerialCommunicationRes.SET_CLERK_PW);
                // The caller decides what a non-OK code means.
                lRes = m_low_level_communication.SendCommand(m_cmd_set_password, data);
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadDepartment() / TimeoutException: " + exc.StackTrace);
            }
            return lRes;
        }

        /// <summary>
        /// Switches m_encoding to the given code page, falling back to ASCII when the platform does
        /// not support it; later encoding and decoding use the new value.
        /// </summary>
        void SetCodePage(UInt32 code_page)
        {
            try
            {
                m_encoding = Encoding.GetEncoding((int)code_page);
            }
            catch (NotSupportedException)
            {
                // ASCII maps each character to one byte, which keeps the one-byte-per-character
                // packing of uploads intact.
                m_encoding = Encoding.ASCII;
            }
        }

        /// <summary>
        /// Changes the line speed in two steps: the command goes out at the current speed, and only
        /// after the register accepts it is the local port switched with SetBaudRate. A 10 ms busy
        /// wait follows before the next exchange.
        /// </summary>
        internal void ChangeUartSpeed(byte speed)
        {
            byte[] data = new byte[1];
            data[0] = speed;
            // Recorded before sending, so it holds the requested speed even when the register
            // refuses.
            m_communication_speed = speed;

            try
            {
                this.OnProgressChanged(SerialCommunicationRes.CHANGE_UART_SPEED);

                m_low_level_communication.TimeOutOffset = 2000;

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_set_uart_speed, data);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.CHANGE_UART_SPEED_ERROR,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: ChangeUartSpeed() ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }
                // Switching locally only after an OK code keeps both ends at the old speed when
                // the command fails.
                m_low_level_communication.SetBaudRate = speed;

                // Busy-waits instead of sleeping, so the thread stays occupied for the 10 ms.
                DateTime wait_time = DateTime.Now.AddMilliseconds(10);
                do
                {
                } while (DateTime.Now < wait_time);
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                     SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetClerkPassword() / TimeoutException: " + exc.StackTrace);
            }
        }



        /// <summary>
        /// Maps register refusals that need user action, such as unprinted reports or an open
        /// receipt, to exceptions with a specific description; unlisted codes return so the caller
        /// throws its own error.
        /// </summary>
        void CheckError(LowLevelCommunication.ErrorCode error)
        {
            switch (error)
            {
                // Each listed refusal carries, as its description, the action the user has to
                // take.
                case LowLevelCommunication.ErrorCode.REPLY_ERROR_DAILY_SALES_NOT_EMPTY:
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.ERROR, SerialCommunicationRes.PRINT_DAILY_SALES_REPORT, "Function: CheckError(LowLevelCommunication.ErrorCode error) / ErrorCode: " + error.ToString(), error);
                case LowLevelCommunication.ErrorCode.REPLY_ERROR_OPEN_RECEIPT:
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.ERROR, SerialCommunicationRes.CLOSE_OPEN_RECEIPT, "Function: CheckError(LowLevelCommunication.ErrorCode error) / ErrorCode: " + error.ToString(), error);
                case LowLevelCommunication.ErrorCode.REPLY_ERROR_PLU_SALES_NOT_EMPTY:
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.ERROR, SerialCommunicationRes.PRINT_PLU_SALES_REPORT, "Function: CheckError(LowLevelCommunication.ErrorCode error) / ErrorCode: " + error.ToString(), error);
                case LowLevelCommunication.ErrorCode.REPLY_ERROR_TERM_DATA_NOT_EMPTY:
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.ERROR, SerialCommunicationRes.PRINT_TERM_DATA, "Function: CheckError(LowLevelCommunication.ErrorCode error) / ErrorCode: " + error.ToString(), error);
                // INVALID_ARGUMENT from the register is reported as a protocol error.
                case LowLevelCommunication.ErrorCode.INVALID_ARGUMENT:
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.ERROR, SerialCommunicationRes.PROTOCOL_ERROR, "Function: CheckError(LowLevelCommunication.ErrorCode error) / ErrorCode: " + error.ToString(), error);
                default:
                    break;
            }
        }

        /// <summary>
        /// Converts progress into a whole percentage, raises it only when it differs from the last
        /// one, and throws TRANSMISSION_CANCELLED if a handler set Cancel. Progress 2 of 3 gives
        /// 66.
        /// </summary>
        void OnProgressChanged(double maximum, double progress)
        {
            int percent_step = (int)(100 * progress / maximum);
            // With no subscriber nothing is raised and m_old_progress stays as it was.
            if (SerialStateChanged == null)
                return;
            if (percent_step == m_old_progress)
                return;
            if (percent_step < 0 && percent_step > 100)
                return;
            // Stored before raising, so the next call compares against this value.
            m_old_progress = percent_step;

            SerialEventArgs e = new SerialEventArgs();
            e.Message = COMMUNICATION_MESSAGE.UPDATE_PROGRESSBAR;
            e.Progress = percent_step;
            e.Exception = null;
            this.SerialStateChanged(this, e);
            // Cancel is read after all handlers have run; true ends the current transfer with
            // TRANSMISSION_CANCELLED.
            if (e.Cancel)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.TRANSMISSION_CANCELLED,
                                                                   ".", "Function: OnProgressChanged()");
            }

        }

        /// <summary>
        /// Raises a status text unless it equals the previous one. A handler's Cancel turns into an
        /// exception thrown into whichever exchange called this, before its send when the status is
        /// raised at the start.
        /// </summary>
        void OnProgressChanged(string status)
        {
            if (SerialStateChanged == null)
                return;
            // An equal text returns here, which also skips the Cancel check for it.
            if (status == m_old_com_status)
                return;
            m_old_com_status = status;

            SerialEventArgs e = new SerialEventArgs();
            e.Message = COMMUNICATION_MESSAGE.UPDATE_STATUS;
            e.Status = status;
            e.Exception = null;
            this.SerialStateChanged(this, e);
            if (e.Cancel)
            {
                throw new Exceptions.EcrCommunicationException(false, SerialCommunicationRes.TRANSMISSION_CANCELLED,
                                                                   ".", "Function: OnProgressChanged()");
            }
        }

        /// <summary>
        /// Forwards a low-level message with its status and progress; a handler can cancel by
        /// setting Cancel, which throws back into the low-level code that raised the event.
        /// </summary>
        void OnExceptionOccurred(LowLevelCommunication.LowLevelEventArgs args)
        {
            if (SerialStateChanged == null)
                return;

            SerialEventArgs e = new SerialEventArgs();
            // Message is copied rather than fixed, so handlers see the kind that was raised below.
            e.Message = args.Message;
            e.Status = args.Status;
            e.Progress = args.Progress;
            this.SerialStateChanged(this, e);
            if (e.Cancel)
            {
                throw new Exceptions.EcrCommunicationException(false, SerialCommunicationRes.TRANSMISSION_CANCELLED,
                                                                   ".", "Function: OnExceptionOccurred()");
            }

        }
        // End helper functions

        internal UInt16 GetClerkPassword(UInt32 clerk_number)
        {
            // Reads one clerk's password: the clerk number goes out as one byte, and the first two
            // reply bytes are decoded as BCD.
            UInt16 password;
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.GET_CLERK_PASSWORD);
                m_low_level_communication.CancelPending = false;
                // Only the low byte of clerk_number is sent.
                byte[] clerk = new byte[] { (byte)clerk_number };
                m_low_level_communication.TimeOutOffset = 250;

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_get_clerk_password, clerk);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.GET_CLERK_PASSWORD,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: GetClerkPassword(line) / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }

                List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_get_clerk_password);
                // Two BCD bytes hold four decimal digits, so the value fits UInt16.
                password = (UInt16)DataConvertor.BCDToDecimal(rec_data.GetRange(0, 2).ToArray());
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                    SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetClerkPassword() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }

            return password;
        }

        /// <summary>
        /// Same as GetClerkPassword for the master password, with an empty request.
        /// </summary>
        internal UInt16 GetMasterPassword()
        {
            UInt16 password;
            try
            {
                this.OnProgressChanged(SerialCommunicationRes.GET_MASTER_PASSWORD);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;

                LowLevelCommunication.ErrorCode lRes = m_low_level_communication.SendCommand(m_cmd_get_master_password, new byte[0]);
                if (lRes != LowLevelCommunication.ErrorCode.OK)
                {
                    this.CheckError(lRes);
                    throw new Exceptions.EcrCommunicationException(true, SerialCommunicationRes.GET_MASTER_PASSWORD_FAILED,
                                                                         SerialCommunicationRes.CHECK_CONNECTION,
                                                                         "Function: GetClerkPassword(line) / ErrorCode: " + lRes.ToString(),
                                                                         lRes);
                }

                List<byte> rec_data = m_low_level_communication.ReceiveCommand(m_cmd_get_master_password);
                password = (UInt16)DataConvertor.BCDToDecimal(rec_data.GetRange(0, 2).ToArray());
            }
            catch (TimeoutException exc)
            {
                throw new Exceptions.EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR,
                                                                    SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetClerkPassword() / TimeoutException: " + exc.StackTrace);
            }
            if (this.SerialStateChanged != null)
            {
                SerialEventArgs e = new SerialEventArgs();
                e.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                this.SerialStateChanged(this, e);
            }

            return password;
        }

        /// <summary>
        /// Returns the serial number held by the low-level object without sending anything to the
        /// register.
        /// </summary>
        public string GetDeviceSerialNumber()
        {
            return m_low_level_communication.DeviceSerialNumber;
        }
        
    }
}
