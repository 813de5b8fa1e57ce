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
			from.CopyTo(to);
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
