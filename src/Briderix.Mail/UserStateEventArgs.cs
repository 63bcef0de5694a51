/*
 * Event data for UserState: a message and an arbitrary state object, both fixed at construction,
 * which only this assembly can perform.
 */
using System;

namespace Briderix.Mail
{
	public class UserStateEventArgs : EventArgs
	{
		internal UserStateEventArgs(string message, object userState)
		{
			Message = message;
			UserState = userState;
		}

		public string Message { get; private set; }

		public object UserState { get; private set; }
	}
}
