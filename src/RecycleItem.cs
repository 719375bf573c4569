/*
 * Holds one numbered item with a name and unit price, and turns it into a semicolon-separated text
 * line or a fixed 25-byte record. Both outputs store the price as whole hundredths, rounded.
 */
using System;
using System.Text;

namespace Veltano.PluManager
{
    public class RecycleItem
    {
        private int _Index;
        /// <summary>
        /// Number is one-based for display, so Index 0 gives Number 1.
        /// </summary>
        public int Number { get { return Index + 1; } }
        public int Index
        {
            get { return _Index; }
            set { _Index = value; }
        }
        private string _Name;
        public string Name
        {
            get { return _Name; }
            set { _Name = value;  }
        }
        private double _UnitPrice;
        public double UnitPrice
        {
            get { return _UnitPrice; }
            set { _UnitPrice = value; }
        }
        public bool InUse
        {
            get
            {
                // The entry at Index 0 counts as in use even with an empty name; Name must not be
                // null here.
                if (Name.Length > 0 || Index == 0)
                    return true;
                else
                    return false;
            }
            set
            {
            }
        }
        public string ShowName
        {
            get
            {
                if (Name.Length > 0)
                    return Name;
                else
                    return "--";
            }
            set
            {
                // Writes through ShowName are ignored for Index 0, so that entry's name changes
                // only through Name.
                if (Index != 0)
                    Name = value;
            }
        }

        public string ToCsvString()
        {
            // Example: Index 3, price 1.25 and name "Tea" give "3;125;Tea;".
            return String.Format("{0};{1};{2};", Index, (int)Math.Round(UnitPrice * 100), Name);
        }
        public byte[] GetBytes()
        {
            byte[] data = new byte[25];
            // Name bytes fill offsets 0 to 20 and the price sits at 21 to 24, so a name longer
            // than 21 characters is cut to 21; the copy length assumes one byte per character.
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(Name), 0, data, 0, Math.Min(Name.Length, 21));
            int price = (int)Math.Round(UnitPrice * 100);
            // The price is stored low byte first, so 125 becomes bytes 125, 0, 0, 0 at offsets 21
            // to 24.
            Array.Copy(new byte[] { (byte)price, (byte)(price >> 8), 
                        (byte)(price >> 16) , (byte)(price >> 24) }, 0, data, 21, 4);
            return data;
        }
    }
}
