namespace Veltano.PluManager
{
    /// <summary>
    /// Kind of a status event passed from the low level up to CommunicationManager
    /// </summary>
    public enum COMMUNICATION_MESSAGE
    {
        UPDATE_STATUS,
        UPDATE_PROGRESSBAR,
        EXCEPTION,
        ASK_PASSWORD,
        COMMUNCATION_SUCCESSFUL
    }

    /// <summary>
    /// Result a command handler leaves in DoWorkEventArgs.Result
    /// </summary>
    public enum COMMUNICATION_STATE
    {
        COMPLETED,
        FAILED
    }

    /// <summary>
    /// Commands CommunicationManager runs on its background worker
    /// </summary>
    public enum COMMUNICATION_COMMAND
    {
        NONE,
        SYNC_TIME_DATE,
        HEADER_DOWNLOAD,
        FOOTER_DOWNLOAD,
        GET_HD_FD_MSG_INFO,
        GET_PERCENT_RATES,
        GET_MINUS_PERCENT_RATE,
        GET_PLUS_PERCENT_RATE,
        GET_PRINTER_INTENSITY,
        GET_BARCODE_TYPE,
        GET_FOREIGN_CURRENCIES,
        GET_ALL_CONFIG,
        GET_TAX_RATES,
        GET_GROUPS,
        GET_PLU_STATS,
        GET_ALL_PLU_ITEMS,
        GET_IMAGE_INFO,
        IMAGE_DOWNLOAD,
        IMAGE_UPLOAD,
        SET_HEADER_INFO,
        SET_FOOTER_INFO,
        SET_PERCENT_RATES,
        SET_PLUS_PERCENT_RATE,
        SET_MINUS_PERCENT_RATE,
        SET_PRINTER_INTENSITY,
        SET_BARCODE_TYPES,
        SET_FOREIGN_CURRENCIES,
        SET_ALL_CONFIG,
        SET_TAX_RATES,
        SET_DEPARTMENTS,
        SET_ALL_PLU_ITEMS,
        SET_MASTER_PASSWORD,
        SET_CLERK_PASSWORD,
        PAIRING_SESSION,
        ECHO_MESSAGE,
        GET_ALL_PLU_DEP_TAX_ITEMS,
        SET_ALL_PLU_DEP_TAX_ITEMS,
        GET_FIRMWARE_INFO,
        GET_MASTER_PASSWORD,
        GET_CLERK_PASSWORD,
        UPDATE_PLU_PRICE_STOCK,
        DELETE_ALL_PLU_ITEMS,
        GET_RECYCLE_ITEMS,
        SET_RECYCLE_ITEMS
    }

    /// <summary>
    /// Frame delimiters of a low level request
    /// </summary>
    public enum LL_OBJECT_TAGS : byte
    {
        STX = 0x02,
        ETX = 0x03
    }

    /// <summary>
    /// Speed codes for SerialCommunication.ChangeUartSpeed, the index LowLevelCommunication.SetBaudRate takes
    /// </summary>
    public static class BAUDRATE
    {
        public const byte BAUDRATE_9600 = 0;
        public const byte BAUDRATE_115200 = 4;
    }
}
