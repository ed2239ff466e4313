/*
 * Shortcuts for a LogDelegate: Info logs at Information with no exception, and Exception logs the
 * exception at Critical.
 */
using System.Diagnostics;
using System;

namespace Zendedex.DirectoryServices.Logging
{
	public static class LogDelegateExtensions
	{
		public static void Info(this LogDelegate ld, string message)
		{
			ld(TraceEventType.Information, message, null);
		}

		public static void Exception(this LogDelegate ld, Exception ex, string message)
		{
			ld(TraceEventType.Critical, message, ex);
		}
	}
}
