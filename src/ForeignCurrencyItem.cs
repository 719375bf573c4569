/*
 * Holds one foreign currency definition: a name, a rate, a type code, a sign with its side,
 * separators and a decimal digit count. The rate is stored as an unsigned integer scaled by 10000,
 * which gives four fixed decimal places. It can be set raw, from a decimal or from a string, and
 * read raw or as a formatted string. The separators default to those of the current culture when
 * the object is created.
 */
using System;
using System.Globalization;

namespace Veltano.PluManager
{
    ///<summary>
    ///Bu sınıf, yabancı para birimi tanımlarını tutacak olan sınıftır. 
    ///Bu sınıfın nesneleri toplu olarak yabancı para birimi listesinde 
    ///depolanacaktır.
    ///</summary>
    public class ForeignCurrencyItem
    {
        private int m_no;
        // Para birimi id'si
	    private string m_name = "";						// Para birimi adı
	    /// <summary>
	    /// Holds the rate multiplied by 10000, so a rate of 1.2345 is stored as 12345.
	    /// </summary>
	    private ulong m_rate = 0;						// Para birimi kuru
	    /// <summary>
	    /// Set only by the constructor; the Name setter checks every new name against it.
	    /// </summary>
	    private byte m_name_length = 0;
        // Para birimi adı için izin verilen en fazla uzunluk
	    private short              m_code = 0;          // Para birimi tipi
	    private string             m_sign="\0\0\0\0";   // Para birimi sembolü
	    private char               m_sign_dir = 'R';    // Sembol yönü (R-Sağ, L-Sol)
	    /// <summary>
	    /// Only the first character of the culture's separator is kept, read once at construction,
	    /// so a later culture change does not alter it.
	    /// </summary>
	    private char               m_th_separ = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator.ToCharArray()[0]; // Binlik ayırıcı
	    private char               m_cent_separ = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator.ToCharArray()[0]; // Ondalık ayırıcı
	    private byte               m_cent_dig_no = 0;   // Ondalıktan sonraki hane sayısı

        //constructor
        public ForeignCurrencyItem(byte name_length)
        {
            m_name_length = name_length;
        }

        public int No
        {
            get
            {
                return m_no;
            }
            set
            {
                m_no = value;
            }
        }
        // Para birimi adı
        public string Name
        {
            get
            {
                return (m_name);
            }
            set
            {
                // A name exactly as long as the limit is accepted; only a longer one throws.
                if (value.Length > (int)m_name_length)
                    throw new ArgumentException("Uzunluk Hatası", "Name");
                m_name = value;
            }
        }

        public ulong RawRate
        {
            get
            {
                return m_rate;
            }
            set
            {
                m_rate = value;
            }
        }
        public decimal ValueRate
        {
            set
            {
                // The cast drops digits past the fourth decimal place: 1.23456 becomes 12345.6,
                // which is stored as 12345.
                m_rate = (ulong)(value * 10000);
            }
        }
        // Para birimi kuru
	    public String Rate 
        {
            get 
            {
                string rate_str;
                ulong int_part , frac_part;
                
                // With m_rate 10050 this gives 1 and 50; D4 pads 50 to 0050, so the result is
                // "1.0050" when the separator is ".".
                int_part =  m_rate / 10000;
		        frac_part = (m_rate % 10000);
                rate_str = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

                return (int_part.ToString("D") + rate_str + frac_part.ToString("D4"));
            }
            set 
            {
                // Parsing uses the current culture, the same one the getter formats with, so a
                // value the getter returned can be set back unchanged.
                decimal tmp = Decimal.Parse(value);
                m_rate = (ulong)(tmp * 10000); 
            }
        }

	    public short Code 
        {
            get
            {
                return m_code;
            }
            set
            {
                m_code = value;
            }
        }

	    public string Sign 
        {
            get
            {
                return m_sign;
            }
            set
            {
                m_sign = value;
            }
        }
	    public char SignDirection 
        {
            get
            {
                return m_sign_dir;
            }
            set
            {
                m_sign_dir = value;
            }
        }
	    public char ThousandsSeparator 
        {
            get
            {
                return m_th_separ;
            }
            set
            {
                m_th_separ = value;
            }
        }

	    public char CentSeparator 
        {
            get
            {
                return m_cent_separ;
            }
            set
            {
                m_cent_separ = value;
            }
        }

	    public byte CentDigitNumber 
        {
            get
            {
                return m_cent_dig_no;
            }
            set
            {
                m_cent_dig_no = value;
            }
        }

         
    }      
}
