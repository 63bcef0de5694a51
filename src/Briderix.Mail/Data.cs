/*
 * Wraps a slice of a byte buffer together with the encoding used to read it and the direction it
 * travelled, and DataEventArgs hands such a slice, a message and a caller state object to event
 * handlers. The tests collect these from a connection's Log event and filter them on Direction and
 * on the decoded text.
 */
using System;
using System.Text;

namespace Briderix.Mail
{
	public class Data
	{
		public Data(byte[] buffer, int offset, int count) : this(buffer, offset, count, Encoding.Default)
		{
		}

		/// <summary>
		/// When only the encoding is given, there is no delimiter and the direction is
		/// DataDirection.In.
		/// </summary>
		public Data(byte[] buffer, int offset, int count, Encoding encoding) : this(buffer, offset, count, encoding, null, DataDirection.In)
		{
		}

		public Data(byte[] buffer, int offset, int count, Encoding encoding, byte[] delimiter, DataDirection direction)
		{
			Buffer = buffer;
			Offset = offset;
			Count = count;
			Encoding = encoding;
			Delimiter = delimiter;
			Direction = direction;
		}

		public byte[] Buffer { get; private set; }

		public int Offset { get; private set; }

		public int Count { get; private set; }

		public Encoding Encoding { get; private set; }

		public byte[] Delimiter { get; private set; }

		public DataDirection Direction { get; private set; }

		public override string ToString()
		{
			// Decodes just Count bytes starting at Offset with the stored encoding, so a slice of
			// a larger buffer prints without the bytes around it.
			return Encoding.GetString(Buffer, Offset, Count);
		}
	}

	public class DataEventArgs : EventArgs
	{
		public DataEventArgs(Data data, string message, object state)
		{
			Data = data;
			Message = message;
			State = state;
		}

		public Data Data { get; private set; }

		public string Message { get; private set; }

		public object State { get; private set; }
	}
}
