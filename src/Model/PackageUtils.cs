using System;
using System.IO;

namespace Welralix.Cayra.Model
{
	public static class PackageUtils
	{
		/// <summary>
		/// Copies the rest of one stream into another.
		/// </summary>
		public static void CopyStream(Stream from, Stream to)
		{
			byte[] buffer = new byte[81920];
			int count;
			while ((count = from.Read(buffer, 0, buffer.Length)) > 0)
				to.Write(buffer, 0, count);
		}
	}

	public static class AssertUtils
	{
		public static void ArgumentNotNull(object argument)
		{
			if (argument == null)
				throw new ArgumentNullException();
		}
	}
}
