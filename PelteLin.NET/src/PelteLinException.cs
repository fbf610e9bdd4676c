/*
 * Exception type with an optional message; SJQueries throws it when no further SJQuery may be
 * created.
 */
using System;

namespace PelteLin.NET {
	
	/// <summary>
	/// Exception thrown by the base classes
	/// </summary>

	public class PelteLinException : System.SystemException {
        public PelteLinException()
            : base()
        {
        }
		public PelteLinException(String sInfo) : base(sInfo) 
		{
		}
	}
}
