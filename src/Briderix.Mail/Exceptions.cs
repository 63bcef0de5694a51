using System;
using System.Runtime.Serialization;

namespace Briderix.Mail
{
	/// <summary>
	/// The execption that is thrown when a communication error occures at the network layer.
	/// </summary>
	[Serializable]
	public class DataException : ApplicationException
	{
		/// <summary>
		/// DataRead is excluded from serialization, so a deserialized exception carries no data.
		/// </summary>
		[NonSerialized]
		public readonly Data DataRead;

		internal DataException(Data data, string message, Exception innerException) : base(message, innerException)
		{
			DataRead = data;
		}
	}

	
	/// <summary>
	/// The execption that is thrown when a communication error occures at the network layer.
	/// </summary>
	[Serializable]
	public class ProtocolException : ApplicationException
	{
		internal ProtocolException() : base("A communications protocol error has occurred.")
		{
		}

		internal ProtocolException(string message) : base(message)
		{
		}

		internal ProtocolException(string message, Exception innerException) : base(message, innerException)
		{
		}

		/// <summary>
		/// Needed so the runtime can rebuild the exception from serialized data.
		/// </summary>
		protected ProtocolException(SerializationInfo args, StreamingContext context) : base(args, context)
		{
		}
	}
}
