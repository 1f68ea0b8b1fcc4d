using System;

namespace AutoFunctionLibrarySem.Infrastructure.Structures
{
	/// <summary>
	/// This exception wrapps any exception or anything else, that may occur from the auto function.
	/// </summary>
	public class AflException : Exception
	{
		/// <summary>
		/// Wraps failures that come out of an auto function so callers can catch one type.
		/// </summary>
		public AflException(string message) : base(message)
		{
		}

		public AflException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
