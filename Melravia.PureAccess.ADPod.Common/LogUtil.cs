using System;
using log4net;

namespace Melravia.PureAccess.ADPod.Common
{
	/// <summary>
	/// Utility class to log messages
	/// </summary>
	public static class LogUtil
	{
		/// <summary>
		/// Raised only by the Error overloads; Debug and Info never signal subscribers.
		/// </summary>
		public static event EventHandler AppExceptionThrown;

		/// <summary>
		/// The logger names must match logger entries in the log4net configuration, or messages
		/// fall back to the root logger's settings.
		/// </summary>
		private static readonly ILog _fileLogger = LogManager.GetLogger("FileLogger");
		private static readonly ILog _consoleLogger = LogManager.GetLogger("ConsoleLogger");

		/// <summary>
		/// Writes same message using both the console logger and file logger
		/// </summary>
		/// <param name="message">message to be written</param>
		public static void Debug(string message)
		{
			_fileLogger.Debug( message);
			_consoleLogger.Debug(message);
		}

		/// <summary>
		/// Write the same message and exception using both file logger and console logger
		/// </summary>
		/// <param name="message">message to be written</param>
		/// <param name="exception">exceptio to be written</param>
		public static void Debug(string message, Exception exception)
		{
			_fileLogger.Debug(message, exception);
			_consoleLogger.Debug(message, exception);
		}

		/// <summary>
		/// Writes same message using both the console logger and file logger at the "Info" level
		/// </summary>
		/// <param name="message">message to be written</param>
		public static void Info(string message)
		{
			_fileLogger.Info(message);
			_consoleLogger.Info(message);
		}

		/// <summary>
		/// Write the same message and exception using both file logger and console logger at the  "Info" level
		/// </summary>
		/// <param name="message">message to be written</param>
		/// <param name="exception">exceptio to be written</param>
		public static void Info(string message, Exception exception)
		{
			_fileLogger.Info(message, exception);
			_consoleLogger.Info(message, exception);
		}

		/// <summary>
		/// Writes same message using both the console logger and file logger at the "Error" level
		/// </summary>
		/// <param name="message">message to be written</param>
		public static void Error(string message)
		{
			_fileLogger.Error(message);
			_consoleLogger.Error(message);
			try
			{
				// Any exception from a handler is caught and logged, so a failing subscriber never
				// breaks the caller that logged the error.
				if (AppExceptionThrown != null)
				{
					// The event sender is the message text prefixed with " ADException: ", not a
					// LogUtil instance, so handlers must read the sender as a string.
					AppExceptionThrown(" ADException: " + message   , EventArgs.Empty);
				}
			}
			catch (Exception e)
			{
				_fileLogger.Error("Logger Couldn't Send Event",e);
				_consoleLogger.Error("Logger Couldn't Send Event",e);
			}
		}

		/// <summary>
		/// Write the same message and exception using both file logger and console logger at the  "Error" level
		/// </summary>
		/// <param name="message">message to be written</param>
		/// <param name="exception">exceptio to be written</param>
		public static void Error(string message, Exception exception)
		{
			_fileLogger.Error(message, exception);
			_consoleLogger.Error(message, exception);
			try
			{
				if (AppExceptionThrown != null)
				{
					// A null exception throws here before the event is raised; the catch below
					// then logs that at Info level instead.
					AppExceptionThrown(" ADException: " + message + " Stack Trace: " + exception.StackTrace + " Source: " + exception.Source, EventArgs.Empty);
				}
			}
			catch (Exception e)
			{
				// Handler failures in this overload go to the Info level, while the message-only
				// overload logs them at Error.
				_fileLogger.Info("Logger Couldn't Send Event", e);
				_consoleLogger.Info("Logger Couldn't Send Event", e);
			}
		}
	}
}
