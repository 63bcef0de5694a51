/*
 * Holds the local and remote endpoints of a connection, shown as an expandable property in
 * designers. The default constructor makes two fresh endpoints; the other keeps the given remote
 * endpoint and builds the local one from its AddressFamily, so a null argument throws
 * NullReferenceException.
 */
using System;
using System.ComponentModel;

namespace Briderix.Mail
{
	[Serializable]
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class Session
	{
		public Session()
		{
			LocalEndPoint = new IPEndPoint();
			RemoteEndPoint = new IPEndPoint();
		}

		public Session(IPEndPoint remoteEP)
		{
			RemoteEndPoint = remoteEP;
			LocalEndPoint = new IPEndPoint(RemoteEndPoint.AddressFamily);
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Local IPEndPoint to bind to.")]
		public IPEndPoint LocalEndPoint { get; set; }

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("IPEndPoint of the remote server to connect to.")]
		public IPEndPoint RemoteEndPoint { get; set; }
	}
}
