using System;

namespace PelteLin.NET
{
    /// <summary>
    /// Visual Basic functions used by the library.
    /// </summary>
    public class clsVB
    {
        /// <summary>
        /// The character with the given code, as VB's Chr; codes 0 to 255 give the Latin-1 characters.
        /// </summary>
        public static char Chr(int iCode)
        {
            return (char)iCode;
        }
    }
}
