namespace Veltano.PluManager
{
    /// <summary>
    /// Sale status of one PLU on the register, from a 13-byte info record
    /// </summary>
    public struct PluItemInfo
    {
        public int ItemNumber;
        public int Index;
        public long Barcode;
        public bool IsSold;
    }
}
