// Stand-in for the maker's utility library: the helpers that the download client uses.
using System;

namespace DentalShareUtils
{
    public static class Utils
    {
        /// <summary>
        /// "0aFF" gives { 0x0A, 0xFF }.
        /// </summary>
        public static byte[] HexStrToBytes(string hex)
        {
            return Convert.FromHexString(hex);
        }
    }
}
