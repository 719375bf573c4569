using System;
using System.Collections.Generic;

namespace Veltano.PluManager
{
    /// <summary>
    /// Klasa spogląda na bufor z danymi i wyciąga wartości fiskalne zawarte wewnątrz
    /// </summary>
    public class DataConvertor
    {
        /// <summary>
        /// METODA - konwersja Int na Array of byte
        /// </summary>
        /// <param name="value">Wartość konwertowana</param>
        /// <param name="length">Długość tablicy bajtów</param>
        /// <returns>Tablica bajtów reprezentująca daną liczbę</returns>
        public static byte[] ConvertData2ByteArray(int value, int length)
        {
            // Little-endian, low byte first; lengths under 4 drop the high bytes, so 0x1234 with
            // length 2 gives 34 12. Length 0 gives an empty array, and a negative length throws
            // when the array is created.
            if (length > 4)
            {
                throw new System.Exception("Function: ConvertData2ByteArray() / wrong length");
            }
            byte[] arrayByte = new byte[length];
            for (int i = 0; i < length; i++)
            {
                arrayByte[i] = (byte)((value >> (8 * i)));
            }
            return arrayByte;
        }

        /// <summary>
        /// METODA - konwersja Array of byte na Int
        /// </summary>
        /// <param name="data_length">dane wejściowe</param>
        /// <returns>Wartość integer</returns>
        public static int ConvertByteArray2Data(byte[] data_length)
        {
            // Little-endian inverse of ConvertData2ByteArray. Only up to 4 bytes are meaningful:
            // shift counts wrap at 32, so a fifth byte is OR-ed into the lowest one. A set top bit
            // in byte 3 gives a negative result.
            int data = 0x0;
            for (int i = 0; i < data_length.Length; i++)
            {
                data |= (data_length[i] << (8 * i));
            }
            return data;
        }

        /// <summary>
        /// METODA - konwersja Array of byte (od do) na Int
        /// </summary>
        /// <param name="data_length">dane wejściowe</param>
        /// <returns>Wartość integer</returns>
        public static int ConvertByteArray2Data(byte[] data_length, int index, int length)
        {
            int data = 0x0;
            // Only the upper bound is checked; a negative index throws IndexOutOfRangeException
            // inside the loop.
            if (length + index > data_length.Length)
            {
                throw new System.Exception("Function: ConvertByteArray2Data() / wrong length");
            }

            for (int i = index; i < length + index; i++)
            {
                data |= (data_length[i] << (8 * (i - index)));
            }
            return data;
        }

        /// <summary>
        /// METODA - wstawia wartość UINT32 do bufora
        /// </summary>
        /// <param name="byte_array">Bufor gdzie ma być umieszczona wartość</param>
        /// <param name="start_position">Pozycja w buforze</param>
        /// <param name="value">Wartość UInt32, która ma by umieszczona w buforze</param>
        public static void InsertUInt32IntoByteArray(byte[] byte_array, int start_position, UInt32 value)
        {
            if (byte_array.Length < (start_position + 4))
            {
                throw new System.Exception("Function: InsertUInt32IntoByteArray() / wrong length");
            }
            // Little-endian: 0x12345678 is stored as 78 56 34 12.
            byte_array[start_position] = (byte)(value & 0x00FF);
            byte_array[start_position + 1] = (byte)((value >> 8) & 0x00FF);
            byte_array[start_position + 2] = (byte)((value >> 16) & 0x00FF);
            byte_array[start_position + 3] = (byte)((value >> 24) & 0x00FF);
        }
        /// <summary>
        /// METODA - wstawia wartość UINT16 do bufora
        /// </summary>
        /// <param name="byte_array">Bufor gdzie ma być umieszczona wartość</param>
        /// <param name="start_position">Pozycja w buforze</param>
        /// <param name="value">Wartość UInt16, która ma by umieszczona w buforze</param>
        public static void InsertUInt16IntoByteArray(byte[] byte_array, int start_position, UInt16 value)
        {
            if (byte_array.Length < (start_position + 2))
            {
                throw new System.Exception("Function: InsertUInt16IntoByteArray() / wrong length");
            }
            // Little-endian: 0x1234 is stored as 34 12.
            byte_array[start_position] = (byte)(value & 0x00FF);
            byte_array[start_position + 1] = (byte)((value >> 8) & 0x00FF);
        }

        /// <summary>
        /// METODA - Konwersja Int do BCD
        /// </summary>
        /// <param name="number">Wartość wejściowa</param>
        /// <param name="dest">Wartość wyjściowa w formie BCD - ilość bajtów na jednostkę większa niż int</param>
        public static void DecimalToBCD(int number, ref byte[] dest)
        {
            // Writes big-endian packed BCD, two digits per byte, filling from the last byte. 1234
            // into 4 bytes gives 00 00 12 34, and zero gives all zero bytes. number must be
            // non-negative, since negative remainders give invalid nibbles, and dest must not be
            // empty.
            int bcd = 0;

            int index = dest.Length;

            Array.Clear(dest, 0, index);
            index--;
            do
            {
                bcd = number % 100;
                dest[index] = (byte)(((bcd / 10) << 4) | (bcd % 10));

                // Stops at the first byte even when digits remain, so digits that do not fit are
                // dropped without error.
                if (index == 0)
                    break;
                index--;
                number = number / 100;
            }
            while (number != 0);
        }

        /// <summary>
        /// METODA - Konwersja Int64 do BCD
        /// </summary>
        /// <param name="number">Wartość wejściowa</param>
        /// <param name="dest">Wartość wyjściowa w formie BCD - ilość bajtów na jednostkę większa niż int</param>
        public static void DecimalToBCD(long number, ref byte[] dest)
        {
            // Same layout as the int overload; 8 bytes hold 16 digits.
            long bcd = 0;
            int index = dest.Length;

            Array.Clear(dest, 0, index);
            index--;
            do
            {
                bcd = number % 100;
                dest[index] = (byte)(((bcd / 10) << 4) | (bcd % 10));
                if (index == 0)
                    break;
                index--;
                number = number / 100;
            }
            while (number != 0);
        }


        /// <summary>
        /// METODA - Konwersja z BCD do int
        /// </summary>
        /// <param name="BCD">Wartość wejściowa</param>
        /// <returns>Wartość int</returns>
        public static int BCDToDecimal(byte[] BCD)
        {
            // Reads the most significant byte first, two digits per byte: 00 00 12 34 gives 1234,
            // and an empty array gives 0. Nibbles above 9 are not rejected. Up to 4 bytes always
            // fit an int; longer input can wrap silently.
            int number = 0;
            int index = BCD.Length;
            int offset = 0;

            while (0 != index--)
            {
                number = ((number * 100) + ((BCD[offset] >> 4) * 10) + (BCD[offset] & 0xF));
                offset++;
            }
            return number;
        }

        /// <summary>
        /// METODA - Konwersja z BCD do Int64
        /// </summary>
        /// <param name="BCD">Wartość wejściowa</param>
        /// <returns>Wartość int</returns>
        public static long BCDToLong(byte[] BCD)
        {
            // Up to 9 bytes (18 digits) always fit a long.
            long number = 0;
            int index = BCD.Length;
            int offset = 0;

            while (0 != index--)
            {
                number = ((number * 100) + ((BCD[offset] >> 4) * 10) + (BCD[offset] & 0xF));
                offset++;
            }
            return number;
        }

        /// <summary>
        /// METODA - umieszczanie długości w formacie BER TLV
        /// </summary>
        /// <param name="buffer">Tablica, w której będzie umieszczona wartość</param>
        /// <param name="length">Długość</param>
        public static void SetLength(out byte[] buffer, uint length)
        {
            // BER definite length. Up to 127 is one byte; up to 255 is 0x81 plus one byte; up to
            // 65535 is 0x82 plus two big-endian bytes, so 300 gives 82 01 2C. Larger lengths throw
            // ArgumentException.
            if (length <= 0x7F)
            {
                buffer = new byte[1];
                buffer[0] = (byte)length;
            }
            else if (length > 0x7F && length <= 0xFF) // <= 255
            {
                buffer = new byte[2];
                buffer[0] = 0x81;
                buffer[1] = (byte)length;
            }
            else if (length <= 0xFFFF)
            {
                buffer = new byte[3];
                buffer[0] = 0x82;
                buffer[1] = (byte)(length >> 8);
                buffer[2] = (byte)(length & 0xFF);
            }
            else
                throw new ArgumentException();
        }

        /// <summary>
        /// METODA - formatu BER TLV
        /// </summary>
        /// <param name="pkt">Tablica, z której będą właczone dane</param>
        /// <param name="tag_size">ROzmiar tagu</param>
        /// <param name="next_position">Referencja na miejsce, gdzie aktualnie kończy się przetwarzanie</param>
        /// <param name="next_pos_after_data">Czy rozmiar powozięfcia pozwala ominąć wszystko, co neizbędne</param>
        /// <returns></returns>
        public static ushort GetFieldLenSizeAndNextPos(byte[] pkt, uint tag_size, ref uint next_position, bool next_pos_after_data)
        {
            // Reads the length after a tag of tag_size bytes at next_position, decoding the forms
            // SetLength writes; any other first byte is taken as the length itself. next_position
            // moves past the tag and length, and also past the value when next_pos_after_data is
            // true.
            UInt32 len = 0;
            len = pkt[next_position + tag_size];

            if (len == 0x81)
            {
                // With tag_size 1 and bytes T 81 C8, the length is 200 and the position advances
                // by 3, or by 203 when skipping the value.
                len = pkt[next_position + tag_size + 1];                                           // [value]                        

                if (next_pos_after_data)
                    next_position = next_position + (tag_size + 2) + len;
                else
                    next_position = next_position + (tag_size + 2);
            }
            else if (len == 0x82)
            {
                len = (UInt32)((pkt[next_position + tag_size + 1] << 8) | pkt[next_position + tag_size + 2]);        // [value]   
                if (next_pos_after_data)
                    next_position = next_position + (tag_size + 3) + len;
                else
                    next_position = next_position + (tag_size + 3);
            }
            else
            {
                if (next_pos_after_data)
                    next_position = next_position + (tag_size + 1) + len;
                else
                    next_position = next_position + (tag_size + 1);
            }


            // len is at most 0xFFFF, so this conversion cannot overflow.
            return Convert.ToUInt16(len);
        }

        /// <summary>
        /// METODA - zastępuje znaki przy formatowaniu tekstu
        /// </summary>
        /// <param name="data_list"></param>
        /// <param name="escapes"></param>
        /// <param name="replace_data"></param>
        public static void ReplaceEscapes(List<byte> data_list, byte[] escapes, byte replace_data)
        {
            // Works in place and keeps the list length; each byte matching any escape becomes
            // replace_data.
            for (int i = 0; i < data_list.Count; i++)
            {
                for (int j = 0; j < escapes.Length; j++)
                {
                    if (data_list[i] == escapes[j])
                    {
                        data_list[i] = replace_data;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// METODA - usuwa znaki nie istotne przy formatowaniu tekstu
        /// </summary>
        /// <param name="data_list">Lista, w której będzie usuwanie</param>
        /// <param name="escapes">Tablica znaków do usunięcia</param>
        public static void RemoveEscapes(List<byte> data_list, byte[] escapes)
        {
            // Walks backwards so RemoveAt does not shift bytes that have not yet been checked.
            for (int i = data_list.Count - 1; i >= 0; i--)
            {
                for (int j = 0; j < escapes.Length; j++)
                {
                    if (data_list[i] == escapes[j])
                    {
                        data_list.RemoveAt(i);
                        break;
                    }
                }
            }
        }
    }
}
