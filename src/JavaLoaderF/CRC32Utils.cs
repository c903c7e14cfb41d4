/*
 * Compares the CRC-32 of a byte array with an expected hex string, ignoring case, to decide
 * whether a local file must be fetched again.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace JavaLoaderF
{
    class CRC32Utils
    {
        public static bool CheckCRC32(byte[] bytes, string etalon) 
        {
            if (bytes.Length == 0)
            {
                return etalon.Equals("0") || etalon.Equals("00");
            }
            uint res = new Crc32().ComputeChecksum(bytes);
            Logic.PrintMessage("Check CRC32: " + res.ToString("x2").ToLower() + "->" + etalon.ToLower());
            // Format "x2" pads only to two digits, so 0x00000abc gives "abc"; the expected string
            // must be written without leading zeros.
            return res.ToString("x2").ToLower().Equals(etalon.ToLower());
        }
        
    }
}
