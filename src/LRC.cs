namespace Veltano.PluManager
{
    /// <summary>
    /// Klasa umożliwiająca obliczanie sumy kontrolnej w trakcie realizacji komend protokołu RCP
    /// </summary>
    class Lrc
    {
        /// <summary>
        /// Metoda umożliwia obliczanie sumy LRC
        /// </summary>
        /// <param name="data">Pojszedyńczy bajt używany do obliczenia sumy kontrolnej</param>
        /// <param name="lrc">obliczony wcześniej LRC</param>
        public static void Calculate(byte data, ref byte lrc)
        {
            // Running XOR; the result does not depend on the order the bytes are fed in.
            lrc ^= data;
        }

        /// <summary>
        /// Metoda umożliwia obliczanie sumy LRC
        /// </summary>
        /// <param name="data">tablica bajtów używana do obliczenia sumy kontrolnej</param>
        /// <param name="lrc">obliczony wcześniej LRC </param>
        public static void Calculate(byte[] data, ref byte lrc)
        {
            // Continues from the caller's lrc, so a frame can be summed in pieces; an empty array
            // leaves lrc unchanged.
            for (int i = 0; i < data.Length; i++)
                lrc ^= data[i];
        }

        /// <summary>
        /// Metoda umożliwia obliczanie sumy LRC
        /// </summary>
        /// <param name="data">tablica bajtów używana do obliczenia sumy kontrolnej</param>
        /// <returns>obliczona wartość LRC</returns>
        public static byte Calculate(byte[] data)
        {
            // Starts from 0, so an empty array gives 0. For example, 0x02 and 0x31 give 0x33.
            byte lrc = 0;

            for (int i = 0; i < data.Length; i++)
                lrc ^= data[i];

            return lrc;
        }
    }

}
