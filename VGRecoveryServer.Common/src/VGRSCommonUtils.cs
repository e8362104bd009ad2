using System;
using System.Text;

namespace VGRecoveryServer.Common
{
	/// <summary>
	/// Helpers shared by the client and the server.
	/// </summary>
	public static class VGRSCommonUtils
	{
		/// <summary>
		/// UTF-8 text to Base64.
		/// </summary>
		public static string ToBase64(this string text)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
		}
		/// <summary>
		/// Base64 to UTF-8 text.
		/// </summary>
		public static string FromBase64(this string base64)
		{
			return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
		}
		/// <summary>
		/// Type, message and stack of the exception and of each inner exception.
		/// </summary>
		public static string GetExceptionString(Exception ex)
		{
			StringBuilder ret = new StringBuilder();
			for (Exception e = ex; e != null; e = e.InnerException)
			{
				ret.Append(e.GetType().FullName + ": " + e.Message + "\r\n" + e.StackTrace + "\r\n");
			}
			return ret.ToString();
		}
		/// <summary>
		/// File name of the image with the given id, e.g. 3 gives "3.jpg".
		/// </summary>
		public static string GetFileNameOutOfIndex(int index)
		{
			return index + ".jpg";
		}
	}
}
