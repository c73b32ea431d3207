namespace Core.NET
{
    /// <summary>
    /// Conversions that HttpApi calls under Core.NET's own names.
    /// </summary>
    public static class Convert
    {
        /// <summary>
        /// Turns a hex string into its bytes, two characters a byte: "AB01" gives 0xAB, 0x01.
        /// </summary>
        public static byte[] FastConvertHexToBytes(string hex)
        {
            return System.Convert.FromHexString(hex);
        }
    }
}
