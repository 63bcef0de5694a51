/*
 * Adds a proxy configuration to the endpoint settings; both constructors create a new Proxy, so
 * the property is non-null unless a caller assigns null.
 */
using System;
using System.ComponentModel;

namespace Briderix.Mail
{
	[Serializable]
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class TcpSession : Session
	{
		public TcpSession()
		{
			Proxy = new Proxy();
		}

		public TcpSession(IPEndPoint remoteEP) : base(remoteEP)
		{
			Proxy = new Proxy();
		}

		[Category("Design")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Defines the optional server proxy configuration.")]
		public Proxy Proxy { get; set; }
	}
}
