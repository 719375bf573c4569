/*
 * Holds a department's zero-based index and name, and derives a one-based number, display text, a
 * CSV line and a fixed 21-byte name record.
 */
using System;
using System.Linq;
using System.Text;

namespace Veltano.PluManager
{
    public class DepartmentItem
    {
        private int index;
        private string name;
        /// <summary>
        /// Index 0 gives Number 1.
        /// </summary>
        public int Number { get { return Index + 1; } }
        
        public int SelectedIndex 
        { 
            get
            {
                return Index + 1;
            }
        }
        
        public int Index
        {
            get { return index; }
            set { index = value; }
        }

        public bool InUse
        {
            get 
            {
                // Name must not be null here; the setter ignores its value.
                if(Name.Length > 0) return true; else return false;
            }
            set
            {
            }
        }

        public string Name 
        {
            get { return name; }
            set { name = value; }
        }

        public string ShowName
        {
            get
            {
                if(Name.Length >0) return Name; else return "--";
            }
            set
            {
                Name = value;
            }
        }

        public string ToCsvString()
        {
            // Index 3 and Name "Milk" give "3;True;Milk;".
            return String.Format("{0};{1};{2};",Index, InUse, Name);
        }

        public byte[] GetBytes()
        {
            byte[] ret = new byte[21];

            // Names longer than 21 characters are cut to 21, and shorter names leave the remaining
            // bytes zero.
            Array.Copy(Encoding.GetEncoding("ISO-8859-2").GetBytes(Name), 0, ret, 0, Math.Min(Name.Length, ret.Length));
            return ret;
        }
    }
}
