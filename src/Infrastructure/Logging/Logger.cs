using System;
using System.Linq;
using AutoFunctionLibrarySem.AutoFunctions;

namespace AutoFunctionLibrarySem.Infrastructure.Logging
{
	/// <summary>
	/// Static event: handlers stay attached until they are removed, and the sender is always null.
	/// </summary>
	public static class Logger
	{
		public static event EventHandler<LoggerEventArgs> LogChanged;

		/// <summary>
		/// Logs a message.
		/// </summary>
		public static void Log(string message)
		{
			Log(Severity.Info, message);
		}

		/// <summary>
		/// Logs a formated message using args.
		/// </summary>
		public static void Log(string message, params object[] args)
		{
			Log(Severity.Info, message, args);
		}

		/// <summary>
		/// Logs a message with specified severity.
		/// </summary>
		public static void Log(Severity severity, string message)
		{
			LogChanged?.Invoke(null, new LoggerEventArgs(message, severity));
		}

		/// <summary>
		/// Logs a formated message using args with specified severity.
		/// </summary>
		public static void Log(Severity severity, string message, params object[] args)
		{
			// Formatting runs only when args are given, so messages with literal braces and no
			// args are logged unchanged.
			if (args.Any())
			{
				message = string.Format(message, args);
			}

			LogChanged?.Invoke(null, new LoggerEventArgs(message, severity));
		}

		/// <summary>
		/// The message of the logged object will be "".
		/// </summary>
		public static void LogObject(object logObject)
		{
			LogObject(Severity.Info, logObject);
		}

		/// <summary>
		/// Logs an object with specified severity.
		/// The message of the logged object will be "".
		/// </summary>
		public static void LogObject(Severity severity, object logObject)
		{
			LogChanged?.Invoke(null, new LoggerEventArgs(logObject, severity));
		}

		/// <summary>
		/// Logs an object.
		/// The message of the logged object will be tag value.
		/// </summary>
		public static void LogObject(object logObject, string tag)
		{
			var loggerEventArgs = new LoggerEventArgs(logObject, Severity.Info) { Message = tag };
			LogChanged?.Invoke(null, loggerEventArgs);
		}

        /// <summary>
        /// Severity.Error is used for the log
        /// </summary>
        public static void LogException(Exception ex, string message)
	    {
	        LogException(Severity.Error, ex, message);
	    }

        /// <summary>
        /// Severity.Error is used for the log, the message is formatted with args
        /// </summary>
        public static void LogException(Exception ex, string message, params object[] args)
	    {
	        if (args.Any())
	        {
	            message = string.Format(message, args);
	        }

	        LogException(Severity.Error, ex, message);
	    }

        /// <summary>
        /// The required severity is used for the log
        /// </summary>
        public static void LogException(Severity severity, Exception ex, string message)
	    {
            // The exception's ToString, including its stack trace, is added on a new line.
            Log(severity, message + Environment.NewLine + ex);
		}
	}

	public class LoggerEventArgs : EventArgs
	{
		public LoggerEventArgs(string message, Severity severity)
		{
			Message = message;
			Severity = severity;
			Object = null;
		}

		/// <summary>
		/// An object entry gets an empty Message, which LogObject with a tag then overwrites.
		/// </summary>
		public LoggerEventArgs(object logObject, Severity severity)
		{
			Message = "";
			Severity = severity;
			Object = logObject;
		}

		public string Message { get; set; }
		public Severity Severity { get; set; }
		public object Object { get; set; }
	}
}
