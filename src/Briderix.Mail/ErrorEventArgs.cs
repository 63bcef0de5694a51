/*
 * Carries the exception reported through the Error event, handed back by GetException.
 */
using System;

namespace Briderix.Mail
{
	public class ErrorEventArgs : EventArgs
	{
		private Exception exception;

		public ErrorEventArgs(Exception exception)
		{
			this.exception = exception;
		}

		public Exception GetException()
		{
			return exception;
		}
	}
}
