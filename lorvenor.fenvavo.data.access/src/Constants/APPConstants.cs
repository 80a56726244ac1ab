namespace lorvenor.fenvavo.data.access.Constants
{
    public static class APPConstants
    {
        /// <summary>
        /// Dates exchanged with the server, always in UTC.
        /// </summary>
        public const string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";
    }
}
