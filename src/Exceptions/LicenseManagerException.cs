/*
 * Defines LicenseManagerException, an Exception subclass with the usual message, inner-exception
 * and serialization constructors, all passing straight to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Exceptions
{
	public class LicenseManagerException : Exception
	{
		public LicenseManagerException()
		{
		}

		public LicenseManagerException(string message)
			: base(message)
		{
		}

		public LicenseManagerException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected LicenseManagerException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
