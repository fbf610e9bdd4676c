using System;

namespace PelteLin.NET
{
	/// <summary>
	/// Summary description for StringExtensions.
	/// </summary>
	public static class StringExtensions
	{
		/// <summary>
		/// Gets the left part of a string of the specified length.
		/// Based on similar concept from Visual Basic.
		/// </summary>
		/// <param name="value"></param>
		/// <param name="maxLength"></param>
		/// <returns></returns>
		public static string Left(this string value, int maxLength)
		{
			//Check if the value is valid
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}
			else
			{
                maxLength = Math.Abs(maxLength);
				//Make the string no longer than the max length
                return value.Length <= maxLength ? value : value.Substring(0, maxLength);
			}
		}

		/// <summary>
		/// Gets the right part of a string of the specified length.
		/// Based on similar concept from Visual Basic.
		/// </summary>
		/// <param name="value"></param>
		/// <param name="maxLength"></param>
		/// <returns></returns>
		public static string Right(this string value, int maxLength)
		{
			//Check if the value is valid
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}
			else
			{
                maxLength = Math.Abs(maxLength);
                //Make the string no longer than the max length
				return value.Length <= maxLength ? value : value.Substring(value.Length - maxLength, maxLength);
			}
		}
		/// <summary>
		///	Creates a MD5 Hash for this string and returns it
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
        public static string MD5Hash(this string value)
        {
            //Check that we have a string
            if (string.IsNullOrEmpty(value))
            {
                 return string.Empty;
            }
            else
            {
                //Create a new instance of the MD5CryptoServiceProvider object.
                byte[] data;
                using (System.Security.Cryptography.MD5 md5Hasher = new System.Security.Cryptography.MD5CryptoServiceProvider())
                {
                    //Convert the input string to a byte array and compute the hash.
                    data = md5Hasher.ComputeHash(System.Text.Encoding.Default.GetBytes(value));
                }

                //Return the hexadecimal string.
                return System.BitConverter.ToString(data);
            }
        }
        /// <summary>
        /// probably solves a problem existsing long time on the windows platform
        /// with string.Join(...)
        /// </summary>
        /// <param name="toAdd"></param>
        /// <param name="delimeter"></param>
        /// <returns></returns>
        public static string AddIfNotEmpty(this string value, string toAdd, string delimeter)
        {
            if(!String.IsNullOrEmpty(value))
            {
                return value + delimeter + toAdd;
            }
            return toAdd;
        }
	}
}
