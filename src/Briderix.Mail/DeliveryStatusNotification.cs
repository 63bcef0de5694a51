/*
 * Delivery Status Notification settings that Smtp reads when it builds commands. Options picks the
 * NOTIFY value on each RCPT TO line, and ReturnMessage picks RET=FULL or HDRS. A non-empty
 * EnvelopeID adds ENVID to MAIL FROM.
 */
using System;
using System.ComponentModel;
using System.Net.Mail;

namespace Briderix.Mail
{
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class DeliveryStatusNotification
	{
		internal DeliveryStatusNotification()
		{
			Options = DeliveryNotificationOptions.None;
			// Starts empty rather than null, because Smtp reads its Length.
			EnvelopeID = string.Empty;
		}

		[DefaultValue(DeliveryNotificationOptions.None),	Description("Specifies what Delivery Status Notification will be sent.")]
		public DeliveryNotificationOptions Options { get; set; }

		[DefaultValue(""),	Description("String used to identify the message.")]
		public string EnvelopeID { get; set; }

		[Description("Specify whether the entire message should be returned."), DefaultValue(false)]
		public bool ReturnMessage { get; set; }
	}
}
