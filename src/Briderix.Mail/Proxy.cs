/*
 * Holds proxy settings (the kind, the endpoint and the login) as a serializable object that
 * designers show as expandable properties.
 */
using System;
using System.ComponentModel;

namespace Briderix.Mail
{
	[Serializable]
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class Proxy
	{
		/// <summary>
		/// A fresh instance means no proxy, with an empty endpoint and empty strings rather than
		/// null. This matches the DefaultValue attributes below, so a designer sees a new instance
		/// as unchanged.
		/// </summary>
		public Proxy()
		{
			Type = ProxyType.None;
			RemoteEndPoint = new IPEndPoint();
			Username = string.Empty;
			Password = string.Empty;
		}

		[DefaultValue(ProxyType.None)]
		[Description("The kind of proxy to connect through.")]
		public ProxyType Type { get; set; }

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("IPEndPoint of the proxy server.")]
		public IPEndPoint RemoteEndPoint { get; set; }

		[DefaultValue("")]
		[Description("Username used to log in to the proxy.")]
		public string Username { get; set; }

		[DefaultValue("")]
		[Description("Password used to log in to the proxy.")]
		public string Password { get; set; }
	}
}
