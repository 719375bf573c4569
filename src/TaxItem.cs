using System;

namespace Veltano.PluManager
{
    /// <summary>
    /// One entry of the register's tax table, a 4-byte record: in-use flag, SpZw byte and the rate
    /// in hundredths of a percent, low byte first.
    /// </summary>
    public class TaxItem
    {
        public int Index { get; set; }
        public bool InUse { get; set; }
        public byte SpZw { get; set; }
        public double Rate { get; set; }

        public byte[] GetBytes()
        {
            byte[] data = new byte[4];
            data[0] = (byte)(InUse ? 1 : 0);
            data[1] = SpZw;
            DataConvertor.InsertUInt16IntoByteArray(data, 2, (UInt16)Math.Round(Rate * 100));
            return data;
        }
    }
}
