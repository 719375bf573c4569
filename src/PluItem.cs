using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.ObjectModel;
using System.Security.Cryptography;

namespace Veltano.PluManager
{
    /// <summary>
    /// Klasa definiuje pojedynczy przedmiot sprzedaży
    /// </summary>
    public class PluItem
    {
        /// <summary>
        /// Raw flag byte: bit 3 (0x8) marks the item as programmed and bits 0-2 hold the
        /// department. For example, 0x0D gives IsUsed true and Department 5. Setting IsUsed or
        /// Department directly does not update this byte.
        /// </summary>
        private byte misc; //informacja czy plu jest w kasie

        private int index;
        /// <summary>
        /// Numer towaru w kasie
        /// </summary>
        public int Index
        {
            get { return index; }
            set { index = value; }
        }
        private string name;
        /// <summary>
        /// Nazwa produktu
        /// </summary>
        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                // The value must not be null. Names over 40 characters are cut before normalising,
                // so RealName and the ISO-8859-2 record both see at most 40 characters.
                if (name.Length > 40) {
                    name = name.Substring(0, 40);
                }

                RealName = GetRealName(name);

                // A name with no letter, digit or IsPolishChar byte is stored as an empty string,
                // and RealName stays null.
                if (RealName == null)                
                    name = "";
                
            }
        }

        private byte[] realName;
        public byte[] RealName
        {
            get { return realName; }
            set { realName = value; }
        }

        private int department;
        /// <summary>
        /// Numer Działu
        /// </summary>
        public int Department
        {
            get { return department; }
            set {department = value; }
        }
        private bool isUsed;
        /// <summary>
        /// Czy zaprogramowano dany towar w kasie
        /// </summary>
        public bool IsUsed
        {
            get { return isUsed; }
            set { isUsed = value; }
        }

        /// <summary>
        /// Builds the comparison key. It keeps ASCII letters and digits plus chars whose
        /// Windows-1250 byte passes IsPolishChar, uppercased, one Windows-1250 byte each. "Ab-1 c"
        /// gives "AB1C"; a name with nothing kept gives null.
        /// </summary>
        private byte[] GetRealName(string name)
        {
            byte[] nameBuffer = new byte[name.Length];
            int ptr = 0;

            if (name.Length > 0)
            {
                for (int i = 0; i < name.Length; i++) {
                    byte[] letter = Encoding.GetEncoding(1250).GetBytes(new char[] { name[i], char.ToUpper(name[i]) });
                    if ((name[i] >= '0' && name[i] <= '9') ||
                        (name[i] >= 'A' && name[i] <= 'Z') ||
                        (name[i] >= 'a' && name[i] <= 'z') ||
                        (IsPolishChar(letter[0]) == true))
                    {
                        nameBuffer[ptr++] = letter[1];
                    }
                }
            }
            if (ptr > 0)
            {
                byte[] realName = new byte[ptr];
                ptr = 0;
                // Slots past ptr are still zero, so copying only non-zero bytes yields an array of
                // exactly ptr bytes.
                for (int i = 0; i < nameBuffer.Length; i++)
                {
                    if (nameBuffer[i] != 0)
                    {
                        realName[ptr++] = nameBuffer[i];
                    }
                }
                return realName;
            }

            return null;
        }

        /// <summary>
        /// Compares normalised keys, so case, spaces and punctuation are ignored. If either key is
        /// null the result is false, so two names with nothing kept are never equal.
        /// </summary>
        public bool IsNameEqual(string name)
        {
            bool isEqual = true;

            byte[] nameBuffer = GetRealName(name);
            
            if (this.RealName != null && nameBuffer != null && this.RealName.Length == nameBuffer.Length)
            {
                for (int i = 0; i < this.RealName.Length; i++)
                {
                    if (this.RealName[i] != nameBuffer[i])
                    {
                        isEqual = false;
                        break;
                    }
                }
            }
            else
                isEqual = false;

            return isEqual;
        }

        /// <summary>
        /// Informacja czy towar jest w kasie
        /// </summary>
        public byte Misc
        {
            get { return misc; }
            set {
                misc = value;
                IsUsed = (misc & 0x8) == 0x8;
                Department = (misc & 0x7);
            }
        }
        
        private double unitPrice;
        /// <summary>
        /// Cena jednostkowa towaru
        /// </summary>
        public double UnitPrice
        {
            get { return unitPrice; }
            set { unitPrice = value; }
        }

        private long barcode;
        /// <summary>
        /// Kod kreskowy
        /// </summary>
        public long Barcode
        {
            get { return barcode; }
            set { barcode = value; }
        }

        private int stock;
        /// <summary>
        /// Stan magazynowy
        /// </summary>
        public int Stock
        {
            get { return stock; }
            set { stock = value; }
        }

        private int stockDiff;
        /// <summary>
        /// Różnica stanów magazynowych
        /// </summary>
        public int StockDiff
        {
            get { return stockDiff; }
            set { stockDiff = value; }
        }

        private int productGroup;
        /// <summary>
        /// Jednostka miary
        /// </summary>
        public int ProductGroup
        {
            get { return productGroup; }
            set { productGroup = value; }
        }

        private int tax;
        /// <summary>
        /// Stawka VAT towaru. 0x31 - A, 0x32 - B, 0x33 - C ...
        /// </summary>
        public int Tax
        {
            get { return tax; }
            set { tax = value; }
        }


        //Obsługa produktów PTU i PTW
        private int recyclePackage;
        /// <summary>
        /// 01 - Produkt podlegajacy PTU
        /// 02 - Produkt podlegający PTW
        /// </summary>
        public int RecyclePackage
        {
            get { return recyclePackage; }
            set { recyclePackage = value; }
        }

        private bool isModified;
        /// <summary>
        /// Wewnętrzna informacja, czy dany towar w klasie PluItems został zmodyfikowany
        /// </summary>
        public bool IsModified
        {
            get { return isModified; }
            set { isModified = value; }
        }

        private bool uploadChange;

        public bool UploadChange
        {
            get { return uploadChange; }
            set { uploadChange = value; }
        }
        

        /// <summary>
        /// Konstruktor domyślnu
        /// </summary>
        public PluItem()
        {

        }


        /// <summary>
        /// Compares every field except Index, UnitPrice, IsUsed and the internal flags. Name uses
        /// exact string comparison, unlike IsNameEqual. item must not be null.
        /// </summary>
        public bool comparePlu(PluItem item)
        {
          if ((this.Barcode != item.Barcode) || (this.Department != item.Department) ||
              (this.Stock != item.Stock) || (this.StockDiff != item.StockDiff) ||
              (this.Tax != item.Tax) || (this.RecyclePackage != item.RecyclePackage) ||
              this.Name.CompareTo(item.Name) != 0 || (this.ProductGroup != item.ProductGroup)) 
              return false;
          else 
              return true;
        }

        /// <summary>
        /// Konstruktor kopiujący sylający składowe pola klasy
        /// </summary>
        /// <param name="item">Kolejny obiekt klasy PluItem</param>
        public PluItem(PluItem item)
        {
            // Misc is copied before IsUsed and Department, which are then carried over as they are.
            // Name passes through the setter again and is re-normalised.
            Index = item.Index;
            Name = item.Name;
            Misc = item.Misc;
            Barcode = item.Barcode;
            Department = item.Department;
            IsModified = item.IsModified;
            IsUsed = item.IsUsed;
            ProductGroup = item.ProductGroup;
            Stock = item.Stock;
            StockDiff = item.StockDiff;
            UnitPrice = item.UnitPrice;
            Tax = item.Tax;
            RecyclePackage = item.RecyclePackage;
            UploadChange = item.UploadChange;
        }

        /// <summary>
        /// Metoda sprawdza czy znak jest znakiem polskim
        /// </summary>
        /// <param name="x">Znak do sprawdzenia</param>
        /// <returns>true - jeżeli znak jest polski</returns>
        public bool IsPolishChar(byte x)
        {
            bool result = false;
            switch (x) {
                case 0x80:
                case 0x9C:
                case 0xBF:
                case 0xBC:
                case 0x9F:
                case 0xB6:
                case 0xF3:
                case 0xF1:
                case 0x41:
                case 0xB3:
                case 0xEA:
                case 0xE6:
                case 0xB1:
                case 0xB9:
                case 0xAC:
                case 0x8F:
                case 0x7C:
                case 0xA3:
                case 0xA5:
                case 0xD3:
                case 0xC6:
                case 0x8C:
                case 0xD1:
                case 0xAF:
                case 0xCA:
                case 0xDE:
                case 0xDD:
                case 0xDC:
                    return true;
            }
            return result;
        }

        /// <summary>
        /// Metoda wypisuje do łańcucha tekstowego wszystkie pola oddzielone przecinkami
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {

            // Fields are joined by commas with no quoting or escaping; UnitPrice is formatted with
            // the current culture.
            return string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}", Index, IsUsed, Name, Department, Barcode, UnitPrice, Stock, StockDiff, ProductGroup,Tax,RecyclePackage);
        }

        /// <summary>
        /// Metoda zwraca obiekt klasy w postaci CSV
        /// </summary>
        public string ToCsvString()
        {

            
            // Field order differs from ToString, and every field, the last included, ends with
            // ';'. Price is in hundredths, rounded to the nearest one.
            return string.Format("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};", Index, IsUsed, Name, (int)Math.Round(UnitPrice * 100), ProductGroup, Barcode, Stock, StockDiff, RecyclePackage, Tax);                   
        }

        /// <summary>
        /// Metoda zwraca listę z bajtów do wysłania dla funkcji WritePlu() 
        /// </summary>
        /// <returns></returns>
        public List<byte> GetBytesList()
        {
            List<byte> byteList = new List<byte>();
            // Fields go out as decimal text in the system ANSI code page, each followed by ';'.
            // Price is in hundredths, rounded to the nearest one as elsewhere. Tax and
            // RecyclePackage are not included.
            byteList.AddRange(Encoding.Default.GetBytes(Index.ToString() + ';'));
            byteList.AddRange(Encoding.Default.GetBytes(Name + ';'));
            byteList.AddRange(Encoding.Default.GetBytes(Misc.ToString() + ';'));
            byteList.AddRange(Encoding.Default.GetBytes(((int)Math.Round(UnitPrice * 100)).ToString() + ';'));
            byteList.AddRange(Encoding.Default.GetBytes(Barcode.ToString() + ';'));
            byteList.AddRange(Encoding.Default.GetBytes(Stock.ToString() + ';'));
            byteList.AddRange(Encoding.Default.GetBytes(StockDiff.ToString() + ';'));
            byteList.AddRange(Encoding.Default.GetBytes(ProductGroup.ToString() + ';'));
            
            return byteList;
        }
        /// <summary>
        /// Metoda zwraca tablicę bajtów do bezpośredniego wysłania do kasy Profilo 8300 - wszystkie dane PLU
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes()
        {
            // Fixed 0x49-byte (73) record; numbers are big-endian packed BCD. Layout: index 0x00
            // (4 bytes), name 0x04-0x2C, price in hundredths 0x2E (4), barcode 0x32 (8), stock
            // 0x3A (4), stock difference 0x3E (4), group 0x42 (2), tax 0x44 (1), RecyclePackage
            // 0x45 (4).
            byte[] bytes = new byte[0x49];
            byte[] bcdTmp = new byte[4];

            // Index 123 becomes 00 00 01 23. Digits beyond a field's width are dropped, and values
            // must be non-negative to give valid BCD.
            DataConvertor.DecimalToBCD(Index, ref bcdTmp);
            Array.Copy(bcdTmp, 0, bytes, 0x00, 0x4);
            // ISO-8859-2 gives one byte per character, so the 40-character limit fits the 41 bytes
            // before 0x2D, and unused name bytes stay zero. Name must not be null.
            Encoding.GetEncoding("ISO-8859-2").GetBytes(Name).CopyTo(bytes, 0x04);
            bytes[0x2D] = 0x40;
            bcdTmp = new byte[4];
            DataConvertor.DecimalToBCD((int)Math.Round(UnitPrice * 100), ref bcdTmp);
            Array.Copy(bcdTmp, 0, bytes, 0x2e, 4);
            bcdTmp = new byte[8];
            DataConvertor.DecimalToBCD(Barcode, ref bcdTmp);
            Array.Copy(bcdTmp, 0, bytes, 0x32, bcdTmp.Length);
            bcdTmp = new byte[4];
            DataConvertor.DecimalToBCD(Stock, ref bcdTmp);
            Array.Copy(bcdTmp, 0, bytes, 0x3A, 4);
            bcdTmp = new byte[4];
            DataConvertor.DecimalToBCD(StockDiff, ref bcdTmp);
            Array.Copy(bcdTmp, 0, bytes, 0x3E, 4);
            bcdTmp = new byte[2];
            DataConvertor.DecimalToBCD(ProductGroup, ref bcdTmp);
            Array.Copy(bcdTmp, 0, bytes, 0x42, 2);

            // Tax is written as its raw low byte, not as BCD.
            bytes[0x44] = (byte)Tax;

            bcdTmp = new byte[4];
            DataConvertor.DecimalToBCD(RecyclePackage, ref bcdTmp);
            Array.Copy(bcdTmp, 0, bytes, 0x45, 4);
            return bytes;
        }

        /// <summary>
        /// Metoda zwraca tablicę bajtów do bezpośredniego wysłania do kasy Profilo 8300 - krótka wersja PLU (Dane potrzebne do zapisu PLU za pomocą komendy ISC)
        /// </summary>
        /// <returns></returns>
        public byte[] GetShortBytes()
        {
            // 24-byte short record: name 0x00 (10 bytes), Misc 0x0A, price 0x0B (3 BCD bytes, at
            // most 9999.99), barcode 0x0E (6 ASCII digits), stock 0x14 (4 BCD bytes).
            byte[] bytes = new byte[0x18];
            byte[] bcdTmp;

            // Uses the system ANSI code page, unlike the full record. Longer names keep only their
            // first 10 bytes, and shorter ones are zero padded.
            Array.Copy(Encoding.Default.GetBytes(Name), 0, bytes, 0x00, Math.Min(Encoding.Default.GetBytes(Name).Length, 10));
            bytes[0x0A] = Misc;
            bcdTmp = new byte[3];
            DataConvertor.DecimalToBCD((int)Math.Round(UnitPrice*100), ref bcdTmp);
            Array.Copy(bcdTmp, 0, bytes, 0x0B, 3);
            // Takes the first six characters of the barcode text, zero padded when shorter;
            // 5901234123457 is sent as "590123".
            Array.Copy(Encoding.Default.GetBytes(Barcode.ToString()), 0, bytes, 0x0E, Math.Min(Barcode.ToString().Length, 6));
            bcdTmp = new byte[4];
            DataConvertor.DecimalToBCD(Stock, ref bcdTmp);
            Array.Copy(bcdTmp, 0, bytes, 0x14, 4);
            
            return bytes;
        }

        /// <summary>
        /// Metoda przemienia listę obiektów PluItem na tablicę bajtów do wysłania do RCP
        /// </summary>
        /// <returns></returns>
        public static byte[] GetBytes(List<PluItem> inputList)
        {
            // Records are laid end to end at i * 73; an empty list gives an empty array.
            byte[] bytes = new byte[inputList.Count * 0x49];

            for (int i = 0; i < inputList.Count; i++)
            {
                Array.Copy(inputList[i].GetBytes(), 0, bytes, i * 0x49, 0x49);
            }
            return bytes;
        }
    }

    /// <summary>
    /// Klasa definija listę zbiorczą przedmiotów sprzedaży 
    /// </summary>
    public class PluItems : ObservableCollection<PluItem> { }
}
