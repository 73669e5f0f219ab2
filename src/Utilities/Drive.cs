using System;

namespace Utilities
{
	public static class Drive
	{
		/// <summary>
		/// A drive that does not take file operations.
		/// </summary>
		public class InvalidDriveException : Exception
		{
			public InvalidDriveException(string pMessage, Exception pInner) : base(pMessage, pInner)
			{
			}
		}
	}
}
