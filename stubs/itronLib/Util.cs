// Stand-in for the maker's itronLib SDK: the conversions that Cloud9ItronLib calls.
using System;
using System.Text;

namespace itronLib
{
    public class Util
    {
        public static string getCurrentDate() => DateTime.Now.ToString("yyyyMMdd");

        public static string getCurrentTime() => DateTime.Now.ToString("HHmmss");

        public static string toHexString(int value) => value.ToString("X2");

        public static string strToAcsII(string str) => BinToHex(Encoding.ASCII.GetBytes(str));

        public static byte[] HexToBin(string hex) => Convert.FromHexString(hex);

        public static byte[] hexStringToByteArray(string hex) => HexToBin(hex);

        public static string BinToHex(byte[] data) => Convert.ToHexString(data);
    }
}
