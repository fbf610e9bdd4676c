/*
 * Converts bytes and 8-bit strings to and from a 64-character text form, and runs a key-based
 * shift cipher over such text. Every method shares the codes64 table, where a character's position
 * is its 6-bit digit value. encode64 and decode64 move bits through an integer accumulator, 8 bits
 * in and 6 out or the reverse, and write no padding characters. getLongIntAsBase64 and
 * getBase64AsLongInt write and read numbers with the same digits. encryptBase64 and decryptBase64
 * add and subtract key digits modulo 64, so each undoes the other for text made of table
 * characters.
 */
using System;
using System.Text;
using log4net;
namespace PelteLin.NET
{
    /// <summary>
    /// Base 64 encoding and encripting specific cryptographic functions...
    /// </summary>
    public class PelteLin64
    {
        /// <summary>
        /// Exactly 64 characters, and each one's index is the digit value used by every method
        /// here, so reordering the table changes all encoded data.
        /// </summary>
        private static String codes64 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz+/";

        /// <summary>
        /// bitRest keeps only the numBits bits not yet written. Example for the single byte 65: the
        /// loop writes digit 65&gt;&gt;2=16 and keeps 1 in 2 bits, then the tail step writes
        /// 1&lt;&lt;4=16, giving two characters. Three bytes give exactly four characters.
        /// </summary>
        public static String encode64(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length / 3 * 4 + 100);
            int numBits = 0;
            int bitRest = 0;
            int actualCode;
            for (int loop = 0; loop < data.Length; ++loop)
            {
                actualCode = data[loop];
                bitRest = bitRest * 256 + actualCode;
                numBits += 8;
                while (numBits >= 6)
                {
                    numBits -= 6;
                    actualCode = bitRest >> numBits;
                    bitRest %= 1 << numBits;
                    sb.Append(codes64[actualCode]);
                }
            }
            if (numBits > 0)
            {
                // there is any rest!
                // recover the bits: add 0's(!) 
                actualCode = bitRest << (6 - numBits);
                sb.Append(codes64[actualCode]);
            }
            return Convert.ToString(sb);
        }
        /// <summary>
        /// Uses the same bit packing as the byte overload, taking each character's code as one
        /// byte.
        /// </summary>
        public static String encode64(String data)
        {
            StringBuilder sb = new StringBuilder(data.Length / 3 * 4 + 100);
            int numBits = 0;
            int bitRest = 0;
            int actualCode;
            for (int loop = 0; loop < data.Length; ++loop)
            {
                actualCode = data[loop];
                if (actualCode > 255)
                {
                    // no 8-bit code (decode64 gives codes 0 to 255): a question mark, as the
                    // Latin-1 encoding writes it
                    actualCode = '?';
                }
                bitRest = bitRest * 256 + actualCode;
                numBits += 8;
                while (numBits >= 6)
                {
                    numBits -= 6;
                    actualCode = bitRest >> numBits;
                    bitRest %= 1 << numBits;
                    sb.Append(codes64[actualCode]);
                }
            }
            if (numBits > 0)
            {
                // there is any rest!
                // recover the bits: add 0's(!) 
                actualCode = bitRest << (6 - numBits);
                sb.Append(codes64[actualCode]);
            }
            return Convert.ToString(sb);
        }

        /// <summary>
        /// Each digit adds 6 bits, and one character goes to clsVB.Chr whenever 8 bits are held.
        /// Example: digits 16,16 build 1040 in 12 bits; the top 8 bits give 65 and the 4 zero bits
        /// left over are dropped, so the fill bits from encode64 never yield an extra character.
        /// Reading stops at the first character outside codes64.
        /// </summary>
        public static String decode64(String s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            int numBits = 0;
            int bitRest = 0;
            for (int loop = 0; loop < s.Length; ++loop)
            {
                int actualCode = codes64.IndexOf(s[loop]);
                if (actualCode >= 0)
                {
                    bitRest = bitRest * 64 + actualCode;
                    numBits += 6;
                    if (numBits >= 8)
                    {
                        numBits -= 8;
                        actualCode = bitRest >> numBits;
                        bitRest %= 1 << numBits;
                        actualCode %= 256;
                        sb.Append(clsVB.Chr(actualCode));
                    }
                }
                else
                {
                    // last character is '=' or ' ' or whatever...
                    break;
                }
            }
            return Convert.ToString(sb);
        }



        /// <summary>
        /// Returns -1 when c is not in codes64.
        /// </summary>
        public static int getNrOfBase64(char c)
        {
            int ret = -1;
            ret = codes64.IndexOf(c);
            return ret;
        }

        /// <summary>
        /// Values outside 0..63 give '0', the same character as digit 0.
        /// </summary>
        public static char getBase64Char(int iDigit)
        {
            char ret = '0';
            if (iDigit >= 0 && iDigit < 64)
            {
                ret = codes64[iDigit];
            }
            return ret;
        }

        /// <summary>
        /// Writes lValue in base 64, most significant digit first, then fits it to iLen characters.
        /// Example: 4100 = 1*4096 + 0*64 + 4 gives "104"; with iLen 2 only the low digits "04"
        /// remain, and with iLen 5 the front is filled with '0' to "00104". A negative lValue
        /// yields the single digit '0' before fitting.
        /// </summary>
        public static string getLongIntAsBase64(long lValue, int iLen)
        {
            string sRet = "";
            int iExponent = 0;
            long lVal2, lTest;
            // get the exponent size:
            do
            {
                lTest = (long)Math.Pow(64.0, iExponent);
                lVal2 = lValue / lTest;
                iExponent++;
            } while (lVal2 >= 64);

            iExponent --;
            while (iExponent >= 0)
            {
                lTest = (long)Math.Pow(64.0, iExponent);
                int iTmp = (int)(lValue / lTest);
                sRet += getBase64Char(iTmp);
                lValue -= lTest * iTmp;
                iExponent--;
            }

            if (sRet.Length > iLen)
            {
                sRet = sRet.Substring(sRet.Length - iLen, iLen);
            }
            if (sRet.Length < iLen)
            {
                sRet = SWUtil.fillString("", '0', iLen - sRet.Length, true) + sRet;
            }

            return sRet;
        }

        /// <summary>
        /// Reads at most the last six characters, least significant first, because i runs from
        /// Length down to Length-5. Example: "104" gives 4 + 0*64 + 1*4096 = 4100. An empty string
        /// gives 0, and a character outside codes64 counts as -1.
        /// </summary>
        public static long getBase64AsLongInt(String sBase64)
        {
            long lRet = 0;
            long lPower = 1;
            int i;
            // there is a limitation of the string into a bit more than 64 bit (9 -> 54 bits):
            int iStart = sBase64.Length - 5;
            if (iStart < 1)
            {
                iStart = 1;
            }

            for (i=sBase64.Length; i >= iStart; i--)
            {
                int iVal = getNrOfBase64(sBase64[i-1]);
                lRet += iVal * lPower;
                lPower *= 64;
            }
            return lRet;
        }

        /// <summary>
        /// Keeps only the characters found in codes64, in their order; both cipher methods clean
        /// their key this way.
        /// </summary>
        public static String fitBase64(String sCode)
        {
            StringBuilder sb = new StringBuilder(sCode.Length);
            int i;
            for (i=0; i < sCode.Length; i++)
            {
                if (getNrOfBase64(sCode[i]) >= 0)
                {
                    sb.Append(sCode[i]);
                }
            }
            return Convert.ToString(sb);
        }

        /// <summary>
        /// Adds a key digit to each character's digit modulo 64, walking the key backwards and
        /// wrapping from index 0 to its end. Example with key "ABCDEFGH": the start is index 2
        /// ('C', 12), so "10" becomes digit 13 'D' and then 0+11 'B', giving "DB".
        /// </summary>
        public static String encryptBase64(String sString, String sCode)
        {
            StringBuilder sb = new StringBuilder(sString.Length / 3 * 4 + 100);
            int i;
            sCode = fitBase64(sCode);

            // % binds tighter than -, so this is Length - (5 % Length) - 1: that is 2 for length
            // 8, 0 for length 3 and 4 for length 5. An empty key after fitBase64 makes 5 % 0 throw
            // DivideByZeroException.
            i = sCode.Length - 5 % sCode.Length - 1;
            for (int j = 0; j < sString.Length; ++j)
            {
                int actualCode = getNrOfBase64(sString[j]) + getNrOfBase64(sCode[i]);
                actualCode = actualCode % 64;
                sb.Append(getBase64Char(actualCode));
                i--;
                if (i < 0)
                {
                    // look at the last somedigits, e.g. 1-5
                    i = sCode.Length + i;
                }
            }
            return Convert.ToString(sb);
        }

        /// <summary>
        /// Subtracts the same key digits in the same order as encryptBase64 and adds 64 to negative
        /// results, so "DB" with key "ABCDEFGH" gives back "10".
        /// </summary>
        public static String decryptBase64(String sEncoded, String sCode)
        {
            StringBuilder sb = new StringBuilder(sEncoded.Length + 1000);
            int i;
            sCode = fitBase64(sCode);

            i = sCode.Length - 5 % sCode.Length - 1;
            for (int j = 0; j < sEncoded.Length; ++j)
            {
                int actualCode = getNrOfBase64(sEncoded[j]) - getNrOfBase64(sCode[i]);
                if (actualCode < 0)
                {
                    actualCode += 64;
                }
                sb.Append(getBase64Char(actualCode));
                i--;
                if (i < 0)
                {
                    i = sCode.Length + i;
                }
            }
            return Convert.ToString(sb);
        }


	}
}
