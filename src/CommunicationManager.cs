/*
 * Drives a cash register over a serial link on a BackgroundWorker. A caller picks a
 * COMMUNICATION_COMMAND with StartCommunication, m_bg_worker_DoWork sends it to one handler, and
 * the handler moves data between the device (through SerialCommunication) and this object's lists,
 * ConfigurationData, passwords, image buffer and firmware info. Handlers set the worker Result to
 * COMPLETED, or to FAILED through SendFailedEvent, which stores the exception in the shared
 * m_event_args. Progress and serial status reach the caller as CommunicationManagerChanged events,
 * and the end of a run raises CommunicationManagerCompleted. Upload data must be placed in the
 * properties before a run starts, and downloaded data is read from them after it completes.
 */
namespace Veltano.PluManager
{
    using System;
    using System.Text;
    using System.Linq;
    using System.Resources;
    using System.IO.Ports;
    using System.ComponentModel;
	using System.Collections.Generic;
    using Veltano.PluManager.Communication;
	using Microsoft.Win32;
	using System.Security.Cryptography;
    public partial class CommunicationManager
    {
		/// <summary>
		/// Device limits and settings used by the configuration commands. GetHeaderFooterInfo or
		/// GetAllConfigurations fills the Max fields, and the header and footer loops use them to
		/// decide how many lines to read or write. The lines arrays are sized from them on
		/// download. GetAllConfigurations allocates BarcodeTypes with BARCODE_TYPE_COUNT entries,
		/// and GetBarcodeTypes and SetBarcodeTypes loop over whatever length it has.
		/// </summary>
		public class ConfigurationData
		{
			public int HeaderMaxLines;
			public int HeaderMaxBytes;
			public int HeaderMaxPrintableChars;
			public string[] HeaderLinesArray;
			public int FooterMaxLines;
			public int FooterMaxBytes;
			public int FooterMaxPrintableChars;
			public string[] FooterLinesArray;
			public byte PrinterIntensity;
			public byte[] BarcodeTypes;
			public UInt16 MinusPercentRate;
			public UInt16 PlusPercentRate;
			public List<ForeignCurrencyItem> ForeignCurrencyList;
			/// <summary>
			/// These two values come from the device's currency info. GetAllConfigurations asks for
			/// them again only while one of them is zero, so after a successful read they are
			/// reused.
			/// </summary>
			public byte ForeignCurrencyCount;
			public byte ForeignCurrencyNameLength;
		}

	    /// <summary>
	    /// Clerk number and password for the clerk password commands. ClerkNumber must be set
	    /// before GET_CLERK_PASSWORD, which writes the device's answer into Password.
	    /// SET_CLERK_PASSWORD sends both values as they stand.
	    /// </summary>
	    public class ClerkPassword
	    {
		    public uint ClerkNumber;
		    public string Name;
		    private ushort password;
		    public ushort Password { get => password; set => password = value; }
	    }

	    /// <summary>
	    /// Serial number and session key of the device paired by StartPairingSession.
	    /// SetPairedDevice and GetPairedDevice store and read these in the registry.
	    /// </summary>
	    public class PairedDevice
	    {
		    public byte[] SerialNumber;
		    public byte[] Key;
	    }


        /// <summary>
        /// Number of barcode type slots that GetAllConfigurations allocates and reads. It is also
        /// part of that method's progress step count.
        /// </summary>
        public const int BARCODE_TYPE_COUNT = 10;
		/// <summary>
		/// Size in bytes of one receipt image chunk. ImageDownload and ImageUpload move the image
		/// in pieces of this size, numbered by a byte index.
		/// </summary>
		const int m_receipt_image_chunk = 512;
		
		/// <summary>
		/// Worker that runs the selected command off the caller's thread. InitBackgroundWorker
		/// wires its three events.
		/// </summary>
		public BackgroundWorker m_bg_worker;

		private SerialCommunication m_communication;
        /// <summary>
        /// Shared args that record failures. SendFailedEvent and the dispatcher write the exception
        /// here, and m_bg_worker_RunWorkerCompleted copies it into the completion event, so it
        /// holds the most recent failure across runs.
        /// </summary>
        private SerialCommunication.SerialEventArgs m_event_args;
        /// <summary>
        /// Command for the current run. StartCommunication writes it before the worker starts, the
        /// dispatcher reads it, and the completion handler sets it back to NONE.
        /// </summary>
        private COMMUNICATION_COMMAND m_current_cmd;
        private int m_password_count;
        /// <summary>
        /// Code page reported by CodePage. It starts at 1254 and GetAllConfigurations replaces it
        /// with the value read from the device.
        /// </summary>
        private uint m_code_page;
		SerialCommunication.FirmwareInfo m_fw_info;

		byte[] m_tax_array;
		byte[] m_dep_array;
		byte[] m_plu_array;
		/// <summary>
		/// Table sizes and used PLU range, filled by GetPluStats. The long values from the device
		/// are cast to int when stored.
		/// </summary>
		public struct ListInfos
		{
			public int TaxEntries;
			public int DepartmentEntries;
			public int PluEntries;
			public int PluFirstUsedEntry;
			public int PluLastUsedEntry;
		}
		ListInfos m_list_info_struct;
		byte[] m_image_array;
		ConfigurationData m_config_struct;
		ushort m_master_password;
		ClerkPassword m_clerk_password_struct;
		
		/// <summary>
		/// Raised from m_bg_worker_ProgressChanged for progress, status and exception reports while
		/// a command runs.
		/// </summary>
		public event EventHandler<CommunicationManagerEventArgs> CommunicationManagerChanged;
		/// <summary>
		/// Raised from m_bg_worker_RunWorkerCompleted at the end of a run. It carries the finished
		/// command and either a success message or the stored exception.
		/// </summary>
		public event EventHandler<CommunicationManagerCompletedEventArgs> CommunicationManagerCompleted;

		/// <summary>
		/// Counter behind GetSequenceNo. It is static, so all instances draw from the same sequence
		/// of numbers.
		/// </summary>
		private static uint m_sequence_number = 0;
		public class CommunicationManagerEventArgs : EventArgs
		{
			public COMMUNICATION_MESSAGE Message;
			public string Status;
			public int Progress;
			public Exception Exception;
		}
		public class CommunicationManagerCompletedEventArgs : EventArgs
		{
			public COMMUNICATION_COMMAND CompletedCommand;
			public COMMUNICATION_MESSAGE Message;
			public Exception Exception;
		}
		/// <summary>
		/// Sets defaults, then opens the serial link, prepares the worker and resets the password
		/// counter. Any exception from these three setup steps is rethrown to the caller, so
		/// construction fails instead of returning an object without a serial link.
		/// </summary>
		public CommunicationManager(string port) 
        {
            m_event_args = new SerialCommunication.SerialEventArgs();			
            m_list_info_struct = new ListInfos();
            m_code_page = 1254;
			m_clerk_password_struct = new ClerkPassword();			
			m_clerk_password_struct.ClerkNumber = 0;
			m_clerk_password_struct.Password = 0;

			m_fw_info.Name = "";
			m_fw_info.VersionMajor = 0;
			m_fw_info.VersionMinor = 0;

			m_config_struct = new ConfigurationData();
			try
			{
				InitSerialCommunication(port);
				InitBackgroundWorker();
				InitMasterPasswordDialog();
			}
			catch (Exception e)
			{
				throw e;
			}
        }
        private void InitBackgroundWorker()
        {
            m_bg_worker = new BackgroundWorker();
            m_bg_worker.WorkerReportsProgress = true;
            m_bg_worker.WorkerSupportsCancellation = true;
            m_bg_worker.DoWork += new DoWorkEventHandler(m_bg_worker_DoWork);
            m_bg_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_bg_worker_RunWorkerCompleted);
            m_bg_worker.ProgressChanged += new ProgressChangedEventHandler(m_bg_worker_ProgressChanged);
        }
        /// <summary>
        /// Creates the serial link on the given port, subscribes to its state changes and sets its
        /// PIN. On failure the exception is also recorded in m_event_args before it is rethrown.
        /// </summary>
        private void InitSerialCommunication(string port)
        {
			try
			{
				m_communication = new SerialCommunication(port);
				m_communication.SerialStateChanged += new EventHandler<SerialCommunication.SerialEventArgs>(m_communication_SerialStateChanged);
				m_communication.PIN = 9199;
			}
			catch (Exception e)
			{
				m_event_args.Message = COMMUNICATION_MESSAGE.EXCEPTION;
				m_event_args.Exception = e;
				throw e;
			}
        }
        private void InitMasterPasswordDialog()
        {
            m_password_count = 0;           
        }
        #region Properties
        /// <summary>
        /// Reading returns an empty string while no serial link exists. Setting the port while no
        /// link exists creates one through InitSerialCommunication, so the setter can throw like
        /// the constructor. Otherwise it changes the existing link's port.
        /// </summary>
        public string Port
        {
            get
            {
				if (m_communication == null)
					return "";
				else
					return m_communication.Port;
            }
            set
            {
				if (m_communication == null)
					InitSerialCommunication(value);
				else
					m_communication.Port = value;
            }
        }
		public uint CodePage
		{
			get
			{
				return m_code_page;
			}
		}

		/// <summary>
		/// True while a command runs. Call StartCommunication only while this is false, because
		/// BackgroundWorker.RunWorkerAsync throws InvalidOperationException while busy.
		/// </summary>
		public bool IsBusy
        {
            get
            {
                return m_bg_worker.IsBusy;                
            }
        }
		public ListInfos ListsInfo
		{
			get
			{
				return m_list_info_struct;
			}
			set
			{
				m_list_info_struct = value;
			}
		}
		public byte[] TaxArray
		{
			get
			{
				return m_tax_array;
			}
			set
			{
				m_tax_array = value;
			}
		}
		public byte[] DepartmentArray
		{
			get
			{
				return m_dep_array;
			}
			set
			{
				m_dep_array = value;
			}
		}
		public byte[] PluArray
		{
			get
			{
				return m_plu_array;
			}
			set
			{
				m_plu_array = value;
			}
		}
		public byte[] ImageData
		{
			get
			{
				return m_image_array;
			}
			set
			{
				m_image_array = value;
			}
		}
		public ConfigurationData Config
		{
			get
			{
				return m_config_struct;
			}
			set
			{
				m_config_struct = value;
			}
		}
		public UInt16 MasterPassword
		{
			get
			{
				return m_master_password;
			}
			set
			{
				m_master_password = value;
			}
		}
		public ClerkPassword ClerkPass
		{
			get
			{
				return m_clerk_password_struct;
			}
			set
			{
				m_clerk_password_struct = value;
			}
		}
		/// <summary>
		/// Empty until a GET_FIRMWARE_INFO run completes.
		/// </summary>
		public string CashRegisterName
		{
			get
			{
				return m_fw_info.Name;
			}
		}
		/// <summary>
		/// Formats both numbers with two digits, so major 1 and minor 5 give "01.05". Before
		/// firmware info is read it gives "00.00".
		/// </summary>
		public string CashRegisterVersion
		{
			get
			{
				return String.Format("{0:00}.{1:00}",m_fw_info.VersionMajor,m_fw_info.VersionMinor);
			}
		}
		/// <summary>
		/// Asks the serial link each time it is read; the value is not kept here.
		/// </summary>
		public string CashRegisterSerialNumber
		{
			get
			{
				return m_communication.GetDeviceSerialNumber();
			}
		}
        public COMMUNICATION_COMMAND CurrentCmd
        {
            get
            {
                return m_current_cmd;
            }
        }
        #endregion

        #region Method
        /// <summary>
        /// Records the command and starts the worker, so the command runs in m_bg_worker_DoWork on
        /// a pool thread and reports through the two events. Inputs the command needs must already
        /// be in the properties, because the handlers read them during the run.
        /// </summary>
        public void StartCommunication(COMMUNICATION_COMMAND cmd)
        {
            m_current_cmd = cmd;
            m_bg_worker.RunWorkerAsync();
        }
        /// <summary>
        /// Cancellation is requested on two levels: the serial link's CancelPending flag and the
        /// worker's CancelAsync. While the worker flag is set, serial state changes are answered
        /// with Cancel = true and progress reports are dropped in m_bg_worker_ProgressChanged.
        /// </summary>
        public void Cancel()
        {
            if (m_communication != null)
                m_communication.CancelPending = true;

            if (m_bg_worker.IsBusy)
                m_bg_worker.CancelAsync();
        }

	    /// <summary>
	    /// Reads the paired device from the application's Device subkey under HKEY_CURRENT_USER. It
	    /// returns null when the subkey is missing or has no Serial value, and Key may be null when
	    /// only Serial is present. The value names start with a backslash and must match the ones
	    /// SetPairedDevice writes.
	    /// </summary>
	    public static PairedDevice GetPairedDevice()
	    {
		    RegistryKey regKey;
		    regKey = Registry.CurrentUser.OpenSubKey(
			    @"Software\telos EDV Systementwicklung GmbH\PluManager\Device");
		    if (regKey == null)
		    {
			    return null;
		    }
		    PairedDevice result = new PairedDevice();
		    result.SerialNumber = (byte[]) regKey.GetValue(@"\Serial");
		    result.Key = (byte[]) regKey.GetValue(@"\Key");
		    regKey.Close();
		    if (result.SerialNumber == null)
			    return null;
		    return result;
	    }

	    /// <summary>
	    /// Writes nothing unless both the serial number and the key are set. CreateSubKey opens the
	    /// subkey or creates it, and existing values are overwritten.
	    /// </summary>
	    public static void SetPairedDevice(PairedDevice value)
		{
			if (value.SerialNumber == null || value.Key == null)
				return;
			RegistryKey regKey;
			regKey = Registry.CurrentUser.CreateSubKey(
				@"Software\telos EDV Systementwicklung GmbH\PluManager\Device");
			if (regKey == null)
			{
				return;
			}
			regKey.SetValue(@"\Serial", value.SerialNumber);
			regKey.SetValue(@"\Key", value.Key);
			regKey.Close();
		}

	    /// <summary>
	    /// Returns the last 13 characters of the machine's MachineGuid value. For a 36-character
	    /// GUID string in 8-4-4-4-12 form, that is the hyphen before the last group plus its 12 hex
	    /// digits. When the value is missing, the 13-character default is returned whole. Pairing
	    /// and echo messages send this result.
	    /// </summary>
	    public static String GetMachineGuid()
		{
			// Computer\HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography
			RegistryKey regKey = Registry.LocalMachine;
			regKey = regKey.OpenSubKey(
				@"SOFTWARE\Microsoft\Cryptography");
			// MachineGuid
			string defaultStr = "1234567890123";
			string val = (string) regKey.GetValue("MachineGuid", defaultStr);
			regKey.Close();
			return val.Substring(val.Length - 13, 13);
		}
		#endregion
		/// <summary>
		/// Downloads departments as 21-byte records: the first byte is the in-use flag and the next
		/// 20 bytes are the name, decoded with Encoding.Default and cut at trailing NULs. A length
		/// that is not a multiple of 21 gives an empty list. Unlike GetDepartmentList, this adds no
		/// placeholder and indices start at 0.
		/// </summary>
		public List<DepartmentItem> GetDepartments()
		{
			List<DepartmentItem> departments = new List<DepartmentItem>();
			byte[] data = m_communication.DownloadDepartment();
			if (data.Length % 21 == 0)
				for (int j = 0; j < data.Length / 21; j++)
				{
					DepartmentItem item = new DepartmentItem();
					item.InUse = data[j * 21] == 0 ? false : true;
					item.Index = j;
					item.Name = Encoding.Default
						.GetString(data, j * 21 + 1, 20)
						.TrimEnd('\0');
					departments.Add(item);
				}
			return departments;
		}
		/// <summary>
		/// Downloads tax records of 4 bytes, with the in-use flag in byte 0 and the rate in bytes 2
		/// and 3 in hundredths. A length not divisible by 4 gives an empty list, and byte 1 is not
		/// read here.
		/// </summary>
		public List<TaxItem> GetTaxRates()
		{
			List<TaxItem> rates = new List<TaxItem>();
			byte[] data = m_communication.DownloadTax();
			if (data.Length % 4 == 0)
				for (int j = 0; j < data.Length / 4; j++)
				{
					TaxItem rate = new TaxItem();
					rate.InUse = data[j * 4] == 0 ? false : true;
					rate.Index = j;
					rate.Rate = DataConvertor.ConvertByteArray2Data(
						data, j * 4 + 2, 2) / 100.0;
					rates.Add(rate);
				}
			return rates;
		}
		public List<PluItem> GetPlus()
		{
			return m_communication.DownloadAllPlus();
		}
		/// <summary>
		/// Department list used by the upload commands and filled by GET_GROUPS or
		/// GET_ALL_PLU_DEP_TAX_ITEMS. Entry 0 is the placeholder added by GetDepartmentList.
		/// </summary>
		public List<DepartmentItem> DepartmentItemsList
		{
			get;
			set;
		}

		public List<TaxItem> TaxItemsList
		{
			get;
			set;
		}

		public List<PluItem> PluItemsList
		{
			get;
			set;
		}

		/// <summary>
		/// The serial layer calls this during a transfer. A pending worker cancellation is passed
		/// back through Cancel = true. Password requests only raise m_password_count. Progress,
		/// status and exception messages go through ReportProgress to the thread that started the
		/// worker, but only while the worker is running.
		/// </summary>
		void m_communication_SerialStateChanged(object sender,
            SerialCommunication.SerialEventArgs serial_event_args)
        {
            if (m_bg_worker.CancellationPending)
            {
                serial_event_args.Cancel = true;
                return;
            }
            else
            {
                serial_event_args.Cancel = false;
                switch (serial_event_args.Message)
                {
                    case COMMUNICATION_MESSAGE.ASK_PASSWORD:
                        PasswordEntry();
                        break;
						
                    case COMMUNICATION_MESSAGE.UPDATE_PROGRESSBAR:
                    case COMMUNICATION_MESSAGE.UPDATE_STATUS:
                    case COMMUNICATION_MESSAGE.EXCEPTION:
                        if (m_bg_worker.IsBusy)
                            m_bg_worker.ReportProgress(serial_event_args.Progress, serial_event_args);
                        break;
                }
            }            
        }
        /// <summary>
        /// Runs on the worker thread, and a missing serial link fails the run at once. Every case
        /// except NONE calls one handler, and the handlers catch exceptions inside their try
        /// blocks. The outer catch covers exceptions raised outside those blocks, such as an
        /// unknown command or a progress increment computed before a try, and marks the run FAILED.
        /// </summary>
        private void m_bg_worker_DoWork(object sender, DoWorkEventArgs bg_worker_event_args)
        {
			try
			{
				if (m_communication == null)
				{
					m_event_args.Message = COMMUNICATION_MESSAGE.EXCEPTION;
					m_event_args.Exception = new Exception("Bağlantı yok");
					bg_worker_event_args.Result = COMMUNICATION_STATE.FAILED;
					m_bg_worker.ReportProgress(100, m_event_args);
					return;
				}
				switch (m_current_cmd)
				{
					case COMMUNICATION_COMMAND.NONE:
						bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
						break;
					case COMMUNICATION_COMMAND.SYNC_TIME_DATE:
						SyncTimeDate(bg_worker_event_args);
						break;
                    case COMMUNICATION_COMMAND.HEADER_DOWNLOAD:
                        HeaderDownload(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.FOOTER_DOWNLOAD:
                        FooterDownload(bg_worker_event_args);
                        break;
					case COMMUNICATION_COMMAND.GET_HD_FD_MSG_INFO:
						GetHeaderFooterInfo(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.GET_PERCENT_RATES:
						GetPercentRates(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.GET_MINUS_PERCENT_RATE:
						GetMinusPercentRate(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.GET_PLUS_PERCENT_RATE:
						GetPlusPercentRate(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.GET_PRINTER_INTENSITY:
						GetPrinterIntensity(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.GET_BARCODE_TYPE:
						GetBarcodeTypes(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.GET_FOREIGN_CURRENCIES:
						GetForeignCurrencies(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.GET_ALL_CONFIG:
						GetAllConfigurations(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.GET_TAX_RATES:
						 GetTaxRates(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.GET_GROUPS:
						GetDepartments(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.GET_PLU_STATS:
						GetPluStats(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.GET_ALL_PLU_ITEMS:
						GetAllPluItems(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.GET_IMAGE_INFO:
						ImageInfo(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.IMAGE_DOWNLOAD:
						ImageDownload(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.IMAGE_UPLOAD:
						ImageUpload(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.SET_HEADER_INFO:
						SetHeaderInfo(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.SET_FOOTER_INFO:
						SetFooterInfo(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.SET_PERCENT_RATES:
						SetPercentRates(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.SET_PLUS_PERCENT_RATE:
						SetPlusPercentRate(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.SET_MINUS_PERCENT_RATE:
						SetMinusPercentRate(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.SET_PRINTER_INTENSITY:
						SetPrinterIntensity(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.SET_BARCODE_TYPES:
						SetBarcodeTypes(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.SET_FOREIGN_CURRENCIES:
						SetForeignCurrencies(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.SET_ALL_CONFIG:
						SetAllConfigurations(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.SET_TAX_RATES:
						SetTaxRates(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.SET_DEPARTMENTS:
						SetDepartments(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.SET_ALL_PLU_ITEMS:
						SetAllPluItems(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.SET_MASTER_PASSWORD:
						SetMasterPassword(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.SET_CLERK_PASSWORD:
						SetClerkPassword(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.PAIRING_SESSION:
						StartPairingSession(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.ECHO_MESSAGE:
						SendEchoMessage(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.GET_ALL_PLU_DEP_TAX_ITEMS:
						GetAllItems(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.SET_ALL_PLU_DEP_TAX_ITEMS:
						SetAllItems(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.GET_FIRMWARE_INFO:
						GetFirmwareInfo(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.GET_MASTER_PASSWORD:
						GetMasterPassword(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.GET_CLERK_PASSWORD:
						GetClerkPassword(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.UPDATE_PLU_PRICE_STOCK:
						UpdatePluPriceAndStocks(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.DELETE_ALL_PLU_ITEMS:
						DeleteAllPluItems(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.GET_RECYCLE_ITEMS:
						GetRecycleItems(bg_worker_event_args);
						break;
					case COMMUNICATION_COMMAND.SET_RECYCLE_ITEMS:
						SetRecycleRates(bg_worker_event_args);
						break;
					default:
						throw new NotImplementedException(string.Format
							("Command {0} has not been implemented yet.", m_current_cmd));
				}
			}
			catch (Exception e)
			{
				m_event_args.Message = COMMUNICATION_MESSAGE.EXCEPTION;
				m_event_args.Exception = e;
				SendFailedEvent(e, bg_worker_event_args);
			}
        }
		/// <summary>
		/// Pattern shared by the command handlers: do the work, set Result to COMPLETED, and on an
		/// exception let SendFailedEvent set FAILED instead.
		/// </summary>
		private void SetRecycleRates(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				SetRecycleRates();
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		/// <summary>
		/// Packs recycle items 1 to 100 into 25-byte records, 100 * 25 = 2500 bytes, and uploads
		/// them in one call. Item 0 is the placeholder from GetRecycleItems and is skipped, so
		/// RecycleItemsList needs at least 101 entries.
		/// </summary>
		private void SetRecycleRates()
		{
			byte[] buffer = new byte[2500];
			System.Console.WriteLine("SetRecycleRates");
			for (int i = 1; i <= 100; i++)
			{
				System.Console.WriteLine("HEY " + RecycleItemsList[i].GetBytes().Length);
                Array.Copy(RecycleItemsList[i].GetBytes(), 0, buffer, (i - 1) * 25, 25);
			}
			m_communication.UploadRecycle(buffer);
		}
		private void GetRecycleItems(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				RecycleItemsList = GetRecycleItems();
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}

		public List<RecycleItem> RecycleItemsList { get; set; }

		/// <summary>
		/// Downloads recycle records of 25 bytes: a 21-byte ISO-8859-2 name cut at trailing NULs,
		/// then a 4-byte price in hundredths, so a raw 1250 becomes 12.5. Entry 0 is a placeholder
		/// with the NO_RECYCLE text and price 0, so device records get indices from 1. A length not
		/// divisible by 25 returns an empty list without the placeholder.
		/// </summary>
		public List<RecycleItem> GetRecycleItems()
		{
			List<RecycleItem> recycles = new List<RecycleItem>();
			byte[] buffer = m_communication.DownloadRecycle();
			if (buffer.Length % 25 == 0)
			{
				RecycleItem recycle = new RecycleItem();
				recycle.Name = CommunicationManagerRes.NO_RECYCLE;
				recycle.Index = 0;
				recycle.UnitPrice = 0;
                recycles.Add(recycle);
				for (int j = 1; j <= buffer.Length / 25; j++)
				{
					recycle = new RecycleItem();
					recycle.Name = Encoding.GetEncoding(
                        "ISO-8859-2").GetString(buffer, (j - 1) * 25, 21).TrimEnd('\0');
					recycle.Index = j;
					recycle.UnitPrice =
						(double) DataConvertor.ConvertByteArray2Data(
                        buffer, (j - 1) * 25 + 21, 4) / 100;
					recycles.Add(recycle);
				}
			}
			return recycles;

		}
		private void DeleteAllPluItems(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				m_communication.DeleteAllPluItems();
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}

		/// <summary>
		/// Sends every PLU item, modified or not, at 115200 baud in slices of up to 80 records of
		/// 73 bytes. For example, 170 items give slices = 3: two full slices of 80, then a tail
		/// buffer of 10 * 73 = 730 bytes. With 160 items, i equals the count and the tail branch is
		/// skipped. The finally block sets 9600 baud again even after a failure, and reports a
		/// failure of that step too.
		/// </summary>
		private void UpdatePluPriceAndStocks(DoWorkEventArgs bg_worker_event_args)
		{
			byte[] buffer;
			int slices = PluItemsList.Count / 80 + 1;
			buffer = new byte[80 * 73];
			try
			{
				m_communication.ChangeUartSpeed(BAUDRATE.BAUDRATE_115200);
				for (int j = 0; j < slices - 1; j++)
				{
					for (int k = 0; k < 80; k++)
					{
						Array.Copy(PluItemsList[j * 80 + k].GetBytes(), 0, buffer, k * 73, 73);
					}
					m_communication.UpdatePluItems(buffer);
					buffer.Initialize();
					double progress = (double) j / slices * 100;
					UpdateProgressBar(Convert.ToInt32(progress));
				}
				int i = (slices - 1) * 80;
				if (i < PluItemsList.Count)
				{
					buffer = new byte[(PluItemsList.Count - i) * 73];
					for (int j = i; j < PluItemsList.Count; j++)
					{
						Array.Copy(PluItemsList[j].GetBytes(), 0, buffer, (j - i) * 73, 73);
					}
					m_communication.UpdatePluItems(buffer);
					buffer.Initialize();
					UpdateProgressBar(100);
				}
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
			finally
			{
				try
				{
					m_communication.ChangeUartSpeed(BAUDRATE.BAUDRATE_9600);
				}
				catch (Exception e)
				{
					SendFailedEvent(e, bg_worker_event_args);
				}
			}
		}

		/// <summary>
		/// Reads the password of the clerk selected by ClerkPass.ClerkNumber into
		/// ClerkPass.Password.
		/// </summary>
		private void GetClerkPassword(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				ClerkPass.Password =
					m_communication.GetClerkPassword(ClerkPass.ClerkNumber);
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}

		private void GetMasterPassword(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				MasterPassword =
					m_communication.GetMasterPassword();
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}

		/// <summary>
		/// Uploads departments, taxes, PLU items and recycle items in that order through the
		/// helpers, with one final progress report, and a failure stops the remaining steps. Unlike
		/// the SET_ALL_PLU_ITEMS path, it does no sold-item check and does not raise the link
		/// speed, but its finally block still sets 9600 baud.
		/// </summary>
		private void SetAllItems(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				SetDepartments();
				SetTaxRates();
				SetAllPluItems();
				SetRecycleRates();
				UpdateProgressBar(100);
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
			finally
			{
				try
				{
					m_communication.ChangeUartSpeed(BAUDRATE.BAUDRATE_9600);
				}
				catch (Exception e)
				{
					SendFailedEvent(e, bg_worker_event_args);
				}
			}
		}

		/// <summary>
		/// Uploads PLU items after checking the device's sales. An empty list completes at once
		/// without contacting the device. Otherwise the used PLU range from GetPluStats bounds the
		/// GetPluInfo query, which runs at 115200 baud. If any barcode or PLU number in
		/// PluItemsList, modified or not, matches an item the device reports as sold, the run fails
		/// with SOLD_PLU_ITEMS_EXIST and nothing is uploaded. The finally block sets 9600 baud on
		/// each path, including that early return.
		/// </summary>
		private void SetAllPluItems(DoWorkEventArgs bg_worker_event_args)
		{
			System.Console.WriteLine("SetAllPluItems");
			if (PluItemsList.Count == 0)
			{
				UpdateProgressBar(100);
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;

			}
			else
			{
				long min;
				long max;
				long count;
				long sold_min;
				long sold_max;
				long sold_count;
				long plu_count;

				try
				{
					m_communication.GetPluStats(
						out min,
						out max,
						out count,
						out sold_min,
						out sold_max,
						out sold_count,
						out plu_count);

					m_communication.ChangeUartSpeed(BAUDRATE.BAUDRATE_115200);
					List<PluItemInfo> pluInfoList = m_communication.GetPluInfo(min, max);
					var overlappingBarcodes = PluItemsList.
						Select(item => item.Barcode).
						Intersect(
							from itemInfo in pluInfoList
							where itemInfo.IsSold
							select itemInfo.Barcode);
					var overlappingPluNumbers = PluItemsList.
						Select(item => item.Index).
						Intersect(
							from itemInfo in pluInfoList
							where itemInfo.IsSold
							select itemInfo.Index);
					if (overlappingBarcodes.Count() > 0 || overlappingPluNumbers.Count() > 0)
					{
						Exception e = new InvalidOperationException(
                            CommunicationManagerRes.SOLD_PLU_ITEMS_EXIST);
						SendFailedEvent(e, bg_worker_event_args);
						return;
					}
					SetAllPluItems();
					bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
				}
				catch (Exception e)
				{
					SendFailedEvent(e, bg_worker_event_args);
				}
				finally
				{
					try
					{
						m_communication.ChangeUartSpeed(BAUDRATE.BAUDRATE_9600);
					}
					catch (Exception e)
					{
						SendFailedEvent(e, bg_worker_event_args);
					}
				}
			}
		}
		/// <summary>
		/// Uploads modified items in slices of 80 records of 73 bytes, 5840 bytes per full slice,
		/// then a tail buffer for the rest. Record k of a slice sits at offset k * 73, so positions
		/// stay fixed when items around it are skipped. For example, 170 items give slices = 3,
		/// with full slices for items 0 to 159 and a 730-byte tail for items 160 to 169.
		/// </summary>
		void SetAllPluItems()
		{
			byte[] buffer;
			int slices = PluItemsList.Count / 80 + 1;
			buffer = new byte[80 * 73];
			double progress;
			int cnt = 0;
			for (int j = 0; j < slices - 1; j++)
			{
				for (int k = 0; k < 80; k++)
				{
					if (PluItemsList[j * 80 + k].IsModified)
					{
						Array.Copy(PluItemsList[j * 80 + k].GetBytes(), 0, buffer, k * 73, 73);
						cnt++;
					}
				}
				// A slice is sent only if at least one of its items changed. Slots of unchanged
				// items are left zero, and the buffer is cleared for the next slice.
				if (cnt > 0)
                {
                    m_communication.SetPluItemsRange(buffer);
					cnt = 0;
				}
				Array.Clear(buffer, 0, buffer.Length);
				// Progress counts the slices finished before this one, so with 3 slices the loop
				// reports 0 and 33.
				progress = (double) j / slices * 100;
				UpdateProgressBar(Convert.ToInt32(progress));
			}
			int i = (slices - 1) * 80;
			cnt = 0;
			if (i < PluItemsList.Count)
			{
				buffer = new byte[(PluItemsList.Count - i) * 73];
				for (int j = i; j < PluItemsList.Count; j++)
				{
					if (PluItemsList[j].IsModified)
					{
						Array.Copy(PluItemsList[j].GetBytes(), 0, buffer, (j - i) * 73, 73);
						cnt++;
					}
				}
				if (cnt > 0)
				{
					m_communication.SetPluItemsRange(buffer);
					cnt = 0;
				}
				buffer.Initialize();
				UpdateProgressBar(100);
			}
		}
		private void SetDepartments(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				SetDepartments();
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		/// <summary>
		/// Packs departments 1 to 20 into 21-byte records, skipping the placeholder at index 0. The
		/// buffer size comes from the list count: with the placeholder plus 20 departments, Count
		/// is 21 and the buffer is 20 * 21 = 420 bytes, which matches the records copied.
		/// </summary>
		void SetDepartments()
		{
			byte[] data = new byte[(DepartmentItemsList.Count - 1) * 21];
			for (int i = 1; i <= 20; i++)
			{
				Array.Copy(DepartmentItemsList[i].GetBytes(), 0, data,
					(i - 1) * 21, 21);
			}
			m_communication.UploadDepartment(data);
		}
		private void SetTaxRates(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				SetTaxRates();
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		/// <summary>
		/// Packs the first 7 tax items into 4-byte records, 28 bytes in all, so TaxItemsList needs
		/// at least 7 entries.
		/// </summary>
		void SetTaxRates()
		{
			byte[] data = new byte[28];
			System.Console.WriteLine("SetTaxRates");
			for (int i = 0; i < 7; i++)
			{
				Array.Copy(TaxItemsList[i].GetBytes(), 0, data,
					i * 4, 4);
			}
			m_communication.UploadTax(data);
		}
		/// <summary>
		/// Uploads each entry of ForeignCurrencyList. Progress rises by 100 / Count per entry in
		/// integer steps, so 3 currencies report 33, 66 and 99.
		/// </summary>
		private void SetForeignCurrencies(DoWorkEventArgs bg_worker_event_args)
		{
			int progress = 0;
			try
			{
				UpdateProgressBar(progress);
				foreach (ForeignCurrencyItem item in m_config_struct.ForeignCurrencyList)
				{
					m_communication.ForeignCurrencyUpload((byte)item.No, item.RawRate, item.Name, item.Code, item.Sign,
						item.SignDirection, item.ThousandsSeparator, item.CentSeparator, item.CentDigitNumber);
					progress += 100 / m_config_struct.ForeignCurrencyList.Count;
					UpdateProgressBar(progress);
				}
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		/// <summary>
		/// Sends one barcode type per slot of BarcodeTypes, which must already be allocated, for
		/// example by GET_ALL_CONFIG. With 10 slots progress rises by 10 per slot to 100. The
		/// increment is computed before the try, so an empty or missing array fails through the
		/// dispatcher's catch.
		/// </summary>
		private void SetBarcodeTypes(DoWorkEventArgs bg_worker_event_args)
		{
			int increment = 100 / m_config_struct.BarcodeTypes.Length;
			int progress = 0;
			try
			{
				UpdateProgressBar(progress);
				for (byte i = 0; i < m_config_struct.BarcodeTypes.Length; i++)
				{
					m_communication.SetBarcodeType(i, m_config_struct.BarcodeTypes[i]);
					progress += increment;
					UpdateProgressBar(progress);
				}
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		private void SetPrinterIntensity(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				m_communication.SetPrintIntensity(m_config_struct.PrinterIntensity);
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}

		private void SetMinusPercentRate(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				m_communication.SetMinusPercentRate(m_config_struct.MinusPercentRate);
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}

		private void SetPlusPercentRate(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				m_communication.SetPlusPercentRate(m_config_struct.PlusPercentRate);
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}

		/// <summary>
		/// Sends the minus rate and then the plus rate, reporting 0, 50 and 100.
		/// </summary>
		private void SetPercentRates(DoWorkEventArgs bg_worker_event_args)
		{
			int increment = 50;
			int progress = 0;
			try
			{
				UpdateProgressBar(progress);
				m_communication.SetMinusPercentRate(m_config_struct.MinusPercentRate);
				progress += increment;
				UpdateProgressBar(progress);
				m_communication.SetPlusPercentRate(m_config_struct.PlusPercentRate);
				progress += increment;
				UpdateProgressBar(progress);
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		/// <summary>
		/// Writes FooterMaxLines lines by index, sending an empty string for a missing or empty
		/// entry, so each slot up to the limit is written. FooterMaxLines must come from
		/// GET_HD_FD_MSG_INFO first. With 4 lines, progress steps by 25.
		/// </summary>
		private void SetFooterInfo(DoWorkEventArgs bg_worker_event_args)
		{
			int increment = 100 / m_config_struct.FooterMaxLines;
			int progress = 0;
			try
			{
				UpdateProgressBar(progress);
				for (byte i = 0; i < m_config_struct.FooterMaxLines; i++)
				{
					if (i < m_config_struct.FooterLinesArray.Length && !string.IsNullOrEmpty(
						m_config_struct.FooterLinesArray[i]))
						m_communication.FooterUpload(i, m_config_struct.FooterLinesArray[i]);
					else
						m_communication.FooterUpload(i, "");
					progress += increment;
					UpdateProgressBar(progress);
				}
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		/// <summary>
		/// Header version of SetFooterInfo, bounded by HeaderMaxLines. With 6 lines the increment
		/// is 16 and the last report is 96.
		/// </summary>
		private void SetHeaderInfo(DoWorkEventArgs bg_worker_event_args)
		{
			int increment = 100 / m_config_struct.HeaderMaxLines;
			int progress = 0;
			try
			{
				UpdateProgressBar(progress);
				for (byte i = 0; i < m_config_struct.HeaderMaxLines; i++)
				{
					if (i < m_config_struct.HeaderLinesArray.Length && !string.IsNullOrEmpty(
						m_config_struct.HeaderLinesArray[i]))
						m_communication.HeaderUpload(i, m_config_struct.HeaderLinesArray[i]);
					else
						m_communication.HeaderUpload(i, "");
					progress += increment;
					UpdateProgressBar(progress);
				}
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		/// <summary>
		/// Reloads taxes, departments, PLUs and recycle items in that order. Each list is replaced
		/// as its download returns, so a failure partway leaves the earlier lists already replaced.
		/// </summary>
		private void GetAllItems(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				TaxItemsList = GetTaxItemsList();
				DepartmentItemsList = GetDepartmentList();
				PluItemsList = m_communication.DownloadAllPlus();
				RecycleItemsList = GetRecycleItems();
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		private void GetAllPluItems(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				PluItemsList = m_communication.DownloadAllPlus();
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		private void GetDepartments(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				DepartmentItemsList = GetDepartmentList();
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		/// <summary>
		/// Downloads departments as 21-byte ISO-8859-2 names with trailing NULs cut. Entry 0 is a
		/// placeholder named NO_GROUP, so device record j - 1 gets index j, and SetDepartments
		/// relies on this offset. A length not divisible by 21 returns an empty list without the
		/// placeholder.
		/// </summary>
		private List<DepartmentItem> GetDepartmentList()
		{
			List<DepartmentItem> departments = new List<DepartmentItem>();
			byte[] data = m_communication.DownloadDepartment();
			if (data.Length % 21 == 0)
			{
				DepartmentItem department = new DepartmentItem();
				department.Index = 0;
				department.Name = CommunicationManagerRes.NO_GROUP;
				departments.Add(department);
				for (int j = 1; j <= data.Length / 21; j++)
				{
					department = new DepartmentItem();
					department.Index = j;
					department.Name = Encoding.GetEncoding("ISO-8859-2")
						.GetString(data, (j - 1) * 21, 21).TrimEnd('\0');
					departments.Add(department);
				}
			}
			return departments;
		}
		private void GetTaxRates(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				TaxItemsList = GetTaxItemsList();
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		private List<TaxItem> GetTaxItemsList()
		{
			List<TaxItem> taxItems = new List<TaxItem>();
			byte[] data = m_communication.DownloadTax();
			// Records are 4 bytes: in-use flag, SpZw byte and a 2-byte rate in hundredths of a
			// percent. Example: 1850 becomes 18.5.
			if (data.Length % 4 == 0)
			{
				for (int j = 0; j < data.Length / 4; j++)
				{
					TaxItem rate = new TaxItem();
					rate.InUse = data[j * 4] == 0 ? false : true;
					rate.SpZw = data[j * 4 + 1];
					rate.Index = j;
					rate.Rate = DataConvertor.ConvertByteArray2Data(data, j * 4 + 2, 2) / 100.0;
					taxItems.Add(rate);
				}
			}
			return taxItems;
		}
		/// <summary>
		/// Fills ListsInfo from the device: the PLU count and used range from GetPluStats, plus the
		/// tax and department entry counts.
		/// </summary>
		private void GetPluStats(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				long min, max, count, sold_min, sold_max, sold_count, plu_count;
				m_communication.GetPluStats(out min, out max, out count,
					out sold_min, out sold_max, out sold_count, out plu_count);
				m_list_info_struct.PluEntries = (int)plu_count;
				m_list_info_struct.PluFirstUsedEntry = (int)min;
				m_list_info_struct.PluLastUsedEntry = (int)max;
				m_list_info_struct.TaxEntries = m_communication.GetTaxEntryCount();
				m_list_info_struct.DepartmentEntries = m_communication.GetDepartmentEntryCount();
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		private void GetPrinterIntensity(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				Config.PrinterIntensity = m_communication.GetPrintIntensity();
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}

		private void GetPlusPercentRate(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				Config.PlusPercentRate = m_communication.GetPlusPercentRate();
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}

		private void GetMinusPercentRate(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				Config.MinusPercentRate = m_communication.GetMinusPercentRate();
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}

		/// <summary>
		/// Reads the plus rate and then the minus rate into Config.
		/// </summary>
		private void GetPercentRates(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				Config.PlusPercentRate = m_communication.GetPlusPercentRate();
				Config.MinusPercentRate = m_communication.GetMinusPercentRate();
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		/// <summary>
		/// Runs on the thread that started the worker, and drops reports made while cancellation is
		/// pending. UserState is cast to SerialEventArgs, which is what UpdateProgressBar,
		/// SendFailedEvent and the serial-state handler pass. Progress-bar values are clamped to
		/// 0..100 in the args object itself, so 120 becomes 100, before the fields are copied into
		/// new CommunicationManagerEventArgs.
		/// </summary>
		void m_bg_worker_ProgressChanged(object sender, ProgressChangedEventArgs progress_changed_event_args)
        {
            if (m_bg_worker.CancellationPending)
            {
                return;
            }
            else
            {
                SerialCommunication.SerialEventArgs serial_event_args = (SerialCommunication.SerialEventArgs)progress_changed_event_args.UserState;
                switch (serial_event_args.Message)
                {
                    case COMMUNICATION_MESSAGE.EXCEPTION:
                        break;
                    case COMMUNICATION_MESSAGE.UPDATE_PROGRESSBAR:
						if (serial_event_args.Progress < 0)
							serial_event_args.Progress = 0;
						else if (serial_event_args.Progress > 100)
							serial_event_args.Progress = 100;
                        break;
                    case COMMUNICATION_MESSAGE.UPDATE_STATUS:
                        break;
                }
                if (CommunicationManagerChanged != null)
                {
                    CommunicationManagerEventArgs me = new CommunicationManagerEventArgs();
                    me.Message = serial_event_args.Message;
                    me.Status = serial_event_args.Status;
                    me.Exception = serial_event_args.Exception;
                    me.Progress = serial_event_args.Progress;
                    CommunicationManagerChanged(this, me);
                }
            }
        }

        /// <summary>
        /// Runs after DoWork returns. It clears the serial link status first, then builds the
        /// completion message from Result and, on failure, from the exception SendFailedEvent
        /// stored in m_event_args.
        /// </summary>
        private void m_bg_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs bg_worker_event_args)
        {
            if (m_communication != null)
                m_communication.ClearStatus();

            if (CommunicationManagerCompleted != null)
            {
                CommunicationManagerCompletedEventArgs cmce = new CommunicationManagerCompletedEventArgs();
                cmce.CompletedCommand = m_current_cmd;
                // The reset to NONE sits inside the subscriber check, so with no subscriber
                // CurrentCmd keeps the finished command.
                m_current_cmd = COMMUNICATION_COMMAND.NONE;                
                // Result is cast without a check. Each command handler sets COMPLETED or FAILED,
                // and NONE sets COMPLETED.
                if ((COMMUNICATION_STATE)bg_worker_event_args.Result == COMMUNICATION_STATE.COMPLETED)
                {
                    cmce.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                }
                else
                {
                    cmce.Message = COMMUNICATION_MESSAGE.EXCEPTION;
                    cmce.Exception = m_event_args.Exception;
                }                
                CommunicationManagerCompleted(this, cmce);
            }
        }

        #region Commands
        void SyncTimeDate(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                m_communication.SetDateTime();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);                
            }
        }
		void GetFirmwareInfo(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				// Firmware info kept for CashRegisterName and CashRegisterVersion.
				m_fw_info = m_communication.GetFirmwareInfo();
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		/// <summary>
		/// Replaces m_image_array with a zeroed buffer sized from the device's image width and
		/// height. ImageDownload then fills this buffer, so callers must read ImageData after the
		/// run.
		/// </summary>
		void ImageInfo(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				int width, height;
				m_communication.GetImageInfo(out width, out height);
				m_image_array = new byte[width * height / 8];
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		/// <summary>
		/// Gets the size first through ImageInfo, which sets Result, and stops if that failed.
		/// Chunk i is requested by a byte index, copied to offset i * 512 and clipped to the bytes
		/// left. For 3072 bytes, six chunks are read and progress goes 16, 33, 50, 66, 83 and 100.
		/// </summary>
		void ImageDownload(DoWorkEventArgs bg_worker_event_args)
		{
			byte[] buff;
			try
			{
				ImageInfo(bg_worker_event_args);
				if ((COMMUNICATION_STATE)bg_worker_event_args.Result == COMMUNICATION_STATE.FAILED)
					return;
				for (int i = 0; i * m_receipt_image_chunk < m_image_array.Length; i++)
				{
					m_communication.ImageDownload(out buff, (byte)i);
					Array.Copy(buff, 0, m_image_array, i * m_receipt_image_chunk,
						Math.Min(buff.Length, m_image_array.Length - i * m_receipt_image_chunk));
					UpdateProgressBar((i + 1) * m_receipt_image_chunk * 100 / m_image_array.Length);
				}
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		/// <summary>
		/// Sends m_image_array, set through ImageData, in 513-byte messages: byte 0 holds the chunk
		/// index and the rest holds up to 512 image bytes. The device's width and height decide
		/// where the image ends, so ImageData must hold at least that many bytes. This command
		/// reports no progress.
		/// </summary>
		void ImageUpload(DoWorkEventArgs bg_worker_event_args)
		{
			byte[] buff;
			byte i = 0;
			buff = new byte[m_receipt_image_chunk + 1];
			try
			{
				int width, height;
				// The image holds one bit per pixel, so its byte count is width * height / 8.
				m_communication.GetImageInfo(out width, out height);
				while (true)
				{
					buff[0] = (byte)(i);
					// Bytes still missing after this chunk, negative while more chunks remain.
					// Example: width 384, height 64 gives 3072 bytes; for chunk 5, 6*512-3072 = 0,
					// so the sixth chunk is full and is the last one sent.
					int last = (i + 1) * m_receipt_image_chunk - width * height / 8;
					if (last >= 0)
					{
						Array.Copy(m_image_array, i * m_receipt_image_chunk,
							buff, 1, m_receipt_image_chunk - last);
						m_communication.ImageUpload(buff);
						break;
					}
					Array.Copy(m_image_array, i * m_receipt_image_chunk,
						buff, 1, m_receipt_image_chunk);
					m_communication.ImageUpload(buff);
					i++;
				}
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
        /// <summary>
        /// Reads the header and footer line limits into Config. The header and footer commands use
        /// these counts, so this command or GET_ALL_CONFIG must run first.
        /// </summary>
        void GetHeaderFooterInfo(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                m_communication.GetHeaderFooterMsgInfo(out m_config_struct.HeaderMaxLines, out m_config_struct.HeaderMaxBytes,
                    out m_config_struct.HeaderMaxPrintableChars, out m_config_struct.FooterMaxLines, out m_config_struct.FooterMaxBytes,
                    out m_config_struct.FooterMaxPrintableChars);
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }
        /// <summary>
        /// Downloads HeaderMaxLines header lines into a new HeaderLinesArray. With 6 lines the
        /// increment is 100 / 6 = 16, so progress ends at 96. With no lines the array is empty and
        /// the loop does not run.
        /// </summary>
        private void HeaderDownload(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
				int increment;
				if (m_config_struct.HeaderMaxLines > 0)
				{
					increment = 100 / m_config_struct.HeaderMaxLines;
				}
				else
				{
					increment = BARCODE_TYPE_COUNT;
				}
                int progress = 0;
                UpdateProgressBar(progress);
                m_config_struct.HeaderLinesArray = new string[m_config_struct.HeaderMaxLines];
                for (byte i = 0; i < m_config_struct.HeaderMaxLines; i++)
                {
                    m_config_struct.HeaderLinesArray[i] = m_communication.HeaderDownload(i);
                    progress += increment;
                    UpdateProgressBar(progress);
                }                
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }
        /// <summary>
        /// Footer version of HeaderDownload. FooterMaxLines must be above zero, because the
        /// increment divides by it.
        /// </summary>
        void FooterDownload(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                int increment = 100 / m_config_struct.FooterMaxLines;
                int progress = 0;
                UpdateProgressBar(progress);
                m_config_struct.FooterLinesArray = new string[m_config_struct.FooterMaxLines];
                for (byte i = 0; i < m_config_struct.FooterMaxLines; i++)
                {
                    m_config_struct.FooterLinesArray[i] = m_communication.FooterDownload(i);
                    progress += increment;
                    UpdateProgressBar(progress);
                }
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }
		/// <summary>
		/// Refreshes the existing BarcodeTypes slots from the device. The array is not created
		/// here, so GET_ALL_CONFIG must have allocated it.
		/// </summary>
		private void GetBarcodeTypes(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				int increment = 100 / m_config_struct.BarcodeTypes.Length;
				int progress = 0;
				UpdateProgressBar(progress);
				for (byte i = 0; i < m_config_struct.BarcodeTypes.Length; i++)
				{
					m_config_struct.BarcodeTypes[i] = m_communication.GetBarcodeType(i);
					progress += increment;
					UpdateProgressBar(progress);
				}
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		/// <summary>
		/// Asks the device for the currency count and name length, then downloads each currency
		/// into a new ForeignCurrencyList. Progress is 100 * (i + 1) / count, so 4 currencies
		/// report 25, 50, 75 and 100. With a count of zero the list stays empty.
		/// </summary>
		private void GetForeignCurrencies(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				UpdateProgressBar(0);
				m_communication.ForeignCurrencyInfo(out m_config_struct.ForeignCurrencyCount,
					out m_config_struct.ForeignCurrencyNameLength);
				m_config_struct.ForeignCurrencyList = new List<ForeignCurrencyItem>();
				for (byte i = 0; i < m_config_struct.ForeignCurrencyCount; i++)
				{
					UInt64 rate;
					string name, sign;
					Int16 code;
					char sign_dir, th_separ, cent_separ;
					byte cent_dig_no;
					m_communication.ForeignCurrencyDownload(i, out rate, out name, out code, out sign,
						out sign_dir, out th_separ, out cent_separ, out cent_dig_no);
					ForeignCurrencyItem item = new ForeignCurrencyItem(m_config_struct.ForeignCurrencyNameLength);
					item.No = i;
					item.RawRate = rate;
					item.Name = name;
					item.Code = code;
					item.Sign = sign;
					item.SignDirection = sign_dir;
					item.ThousandsSeparator = th_separ;
					item.CentSeparator = cent_separ;
					item.CentDigitNumber = cent_dig_no;
					m_config_struct.ForeignCurrencyList.Add(item);
					UpdateProgressBar(100 * (i + 1) / m_config_struct.ForeignCurrencyCount);
				}
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}

		/// <summary>
		/// In one run, reads the code page, line limits, header and footer lines, printer intensity
		/// and the barcode types into Config. Currency info is requested only while the count or
		/// name length is zero, and the currencies themselves are not downloaded here.
		/// </summary>
		private void GetAllConfigurations(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				int increment;
				int progress = 0;
				UpdateProgressBar(progress);
				m_code_page = m_communication.GetCodePage();
				m_communication.GetHeaderFooterMsgInfo(out m_config_struct.HeaderMaxLines, out m_config_struct.HeaderMaxBytes,
					out m_config_struct.HeaderMaxPrintableChars, out m_config_struct.FooterMaxLines, out m_config_struct.FooterMaxBytes,
					out m_config_struct.FooterMaxPrintableChars);
				if (m_config_struct.ForeignCurrencyCount == 0 ||
					m_config_struct.ForeignCurrencyNameLength == 0)
					m_communication.ForeignCurrencyInfo(out m_config_struct.ForeignCurrencyCount,
						out m_config_struct.ForeignCurrencyNameLength);
				// The divisor counts header lines, footer lines, one step for intensity,
				// BARCODE_TYPE_COUNT barcode steps and one extra step, and the doubled plus is a
				// unary plus. With 6 header and 4 footer lines it is 22, giving an increment of 4.
				// After 21 steps progress is 84, before the final report of 100.
				increment = 100 / (m_config_struct.HeaderMaxLines +
					m_config_struct.FooterMaxLines +
					+1 + // for printer intensity
					BARCODE_TYPE_COUNT
					+1);
				// for download barcode type
				m_config_struct.HeaderLinesArray = new string[m_config_struct.HeaderMaxLines];

				byte i;
				for (i = 0; i < m_config_struct.HeaderMaxLines; i++)
				{
					m_config_struct.HeaderLinesArray[i] = m_communication.HeaderDownload(i);
					progress += increment;
					UpdateProgressBar(progress);
				}
				m_config_struct.FooterLinesArray = new string[m_config_struct.FooterMaxLines];
				for (i = 0; i < m_config_struct.FooterMaxLines; i++)
				{
					m_config_struct.FooterLinesArray[i] = m_communication.FooterDownload(i);
					progress += increment;
					UpdateProgressBar(progress);
				}
				m_config_struct.PrinterIntensity = m_communication.GetPrintIntensity();
				progress += increment;
				UpdateProgressBar(progress);
				m_config_struct.BarcodeTypes = new byte[BARCODE_TYPE_COUNT];
				for (i = 0; i < m_config_struct.BarcodeTypes.Length; i++)
				{
					m_config_struct.BarcodeTypes[i] = m_communication.GetBarcodeType(i);
					progress += increment;
					UpdateProgressBar(progress);
				}
				progress += increment;
				UpdateProgressBar(100);
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}

		/// <summary>
		/// Writes the stored configuration back after ClearInfos. Header and footer entries are
		/// sent as stored, without SetHeaderInfo's empty-string substitution, and slots past the
		/// array get an empty string. The increment is computed before the try, so a missing
		/// BarcodeTypes array fails through the dispatcher's catch.
		/// </summary>
		private void SetAllConfigurations(DoWorkEventArgs bg_worker_event_args)
		{
			int increment = 100 / (m_config_struct.HeaderMaxLines +
									m_config_struct.FooterMaxLines +
									1 + // for printer intensity
									m_config_struct.BarcodeTypes.Length +
									1); // for download barcode type
			int progress = 0;
			try
			{
				UpdateProgressBar(progress);
				m_communication.ClearInfos();
				byte i;
				for (i = 0; i < m_config_struct.HeaderMaxLines; i++)
				{
					if (i < m_config_struct.HeaderLinesArray.Length)
						m_communication.HeaderUpload(i, m_config_struct.HeaderLinesArray[i]);
					else
						m_communication.HeaderUpload(i, "");
					progress += increment;
					UpdateProgressBar(progress);

				}
				for (i = 0; i < m_config_struct.FooterMaxLines; i++)
				{
					if (i < m_config_struct.FooterLinesArray.Length)
						m_communication.FooterUpload(i, m_config_struct.FooterLinesArray[i]);
					else
						m_communication.FooterUpload(i, "");
					progress += increment;
					UpdateProgressBar(progress);
				}
				m_communication.SetPrintIntensity(m_config_struct.PrinterIntensity);
				progress += increment;
				UpdateProgressBar(progress);
				for (i = 0; i < m_config_struct.BarcodeTypes.Length; i++)
				{
					m_communication.SetBarcodeType(i, m_config_struct.BarcodeTypes[i]);
					progress += increment;
					UpdateProgressBar(progress);
				}
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		private void SetMasterPassword(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				m_communication.SetMasterPassword(m_master_password);
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		private void SetClerkPassword(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				m_communication.SetClerkPassword(ClerkPass.ClerkNumber,
					ClerkPass.Password);
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}

		private void StartPairingSession(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				byte[] publicKeyModulus;
				int publicKeyExponent;
				PairedDevice newPairedDevice = new PairedDevice();
				// Two sequence numbers are used, one for the key exchange and one for the encrypted
				// session key. The new device is saved only after both exchanges return.
				UInt32 sequence = GetSequenceNo();
				m_communication.DeviceIntroductionAndKeyExchange(sequence,
					GetMachineGuid(), out publicKeyModulus, out publicKeyExponent,
					out newPairedDevice.SerialNumber);
				sequence = GetSequenceNo();
				byte[] sessionKey, keyCheckValue;
				using (TripleDES tdes = TripleDES.Create())
				{
					// A 128-bit TripleDES key is 16 bytes, a two-key key. It becomes the session
					// key sent to the device and stored with the pairing.
					tdes.KeySize = 128;
					tdes.GenerateKey();
					sessionKey = tdes.Key;
					tdes.Mode = CipherMode.ECB;
					tdes.Padding = PaddingMode.None;
					// Key check value: the first 3 bytes of a zero block encrypted with the key.
					keyCheckValue = tdes.CreateEncryptor().TransformFinalBlock(new byte[8], 0, 8).Take(3).ToArray();
				}
				// Turns the int exponent into the big-endian, leading-zero-free bytes that
				// RSAParameters expects. On a little-endian machine, 65537 gives 01 00 01 00,
				// which reversed is 00 01 00 01 and then becomes 01 00 01.
				byte[] exponent = BitConverter.GetBytes(publicKeyExponent).Reverse().SkipWhile(b => b == 0).ToArray();
				byte[] keyEncrypted;
				using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
				{
					rsa.ImportParameters(new RSAParameters { Modulus = publicKeyModulus, Exponent = exponent });
					// Encrypt with false uses PKCS#1 v1.5 padding, and the device's public key
					// protects the session key on the link.
					keyEncrypted = rsa.Encrypt(sessionKey, false);
				}
				m_communication.SendEncrytedKeyGeneratingMessage(sequence, GetMachineGuid(),
					newPairedDevice.SerialNumber, keyEncrypted, keyCheckValue);
				newPairedDevice.Key = sessionKey;
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
				// The key is saved to the registry after Result is set, and if the write throws,
				// the catch turns the run into FAILED.
				SetPairedDevice(newPairedDevice);
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		/// <summary>
		/// Needs a device paired earlier, and without one the run fails with NO_PAIRED_DEVICE. The
		/// sequence number is drawn before that check, so it is used up even when the run fails.
		/// </summary>
		private void SendEchoMessage(DoWorkEventArgs bg_worker_event_args)
		{
			try
			{
				UInt32 sequence = GetSequenceNo();
				PairedDevice pairedDevice = GetPairedDevice();
				if (pairedDevice == null)
					throw new InvalidOperationException(CommunicationManagerRes.NO_PAIRED_DEVICE);
				m_communication.EchoMessage(sequence, GetMachineGuid(), pairedDevice.SerialNumber);
				bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
			}
			catch (Exception e)
			{
				SendFailedEvent(e, bg_worker_event_args);
			}
		}
		#endregion //COMMANDS
		/// <summary>
		/// Marks a run as failed. The exception goes into the shared m_event_args, is reported at
		/// 100 percent so CommunicationManagerChanged carries it, and Result becomes FAILED for
		/// m_bg_worker_RunWorkerCompleted. When this is called twice in one run, as in a failing
		/// finally block, the last exception wins.
		/// </summary>
		void SendFailedEvent(Exception ex, DoWorkEventArgs bg_worker_event_args)
        {
            m_event_args.Message = COMMUNICATION_MESSAGE.EXCEPTION;
            m_event_args.Exception = ex;
            m_bg_worker.ReportProgress(100, m_event_args);
            bg_worker_event_args.Result = COMMUNICATION_STATE.FAILED;
        }
        /// <summary>
        /// Counts password requests from the serial layer. InitMasterPasswordDialog sets the count
        /// to zero.
        /// </summary>
        private void PasswordEntry()
        {
			m_password_count++;
        }
        /// <summary>
        /// Nothing is reported while the worker is not running, so calls outside a run have no
        /// effect.
        /// </summary>
        private void UpdateProgressBar(int progress)
        {
            if (m_bg_worker.IsBusy)
            {
                // Each report gets its own args, as the UI thread reads them while the worker goes
                // on.
                SerialCommunication.SerialEventArgs args = new SerialCommunication.SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.UPDATE_PROGRESSBAR;
                args.Progress = progress;
                m_bg_worker.ReportProgress(args.Progress, args);
            }
        }
		/// <summary>
		/// Returns 1 to 999999 in turn. After 999999 the counter is set to 0 and 0 is returned, so
		/// the next call gives 1, and the first call ever returns 1.
		/// </summary>
		static UInt32 GetSequenceNo()
		{
			if (m_sequence_number == 999999)
				m_sequence_number = 0;
			else
				m_sequence_number++;
			return m_sequence_number;
		}
	}
}
