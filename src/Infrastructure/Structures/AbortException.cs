using System;

namespace AutoFunctionLibrarySem.Infrastructure.Structures
{
	/// <summary>
	/// This exception can be used inside an auto function when it is aborted to break normal processing.
	/// No error is written into log in this case, just information message about auto function was aborted.
	/// </summary>
	public class AbortException : ApplicationException
	{
		/// <summary>
		/// Thrown by AbortIfRequested; it derives from ApplicationException, not AflException, so
		/// handlers can tell an abort apart from a failure.
		/// </summary>
		public AbortException(string message) : base(message)
		{
		}

		public AbortException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
