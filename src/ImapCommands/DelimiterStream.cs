/*
 * Passes written bytes to an inner stream until a byte marker appears, and drops the marker
 * itself. WriteToLimit holds back bytes that may begin the marker and returns how many input bytes
 * it consumed, so a caller can send the rest elsewhere. Once the marker is found, CanWrite stays
 * false until Reset.
 */
using System.IO;

namespace ImapCommands {
	///<summary>Defines a stream that writes data until a particular marker is found.</summary>
	internal class DelimiterStream : StreamWrapper {
		private byte[] marker; //the stream's end marker
		private int markerPosition; //the current position in the marker

		///<summary>Initializes a new instance of DelimiterStream.</summary>
		public DelimiterStream(Stream innerStream, byte[] limit)
            : base(innerStream)
        {
            marker = limit;
        }
        public override bool CanWrite
        {
            get{return markerPosition != marker.Length;}
        }
        public void Reset()
        {
            markerPosition = 0;
        }

        public int WriteToLimit(byte[] buffer, int offset, int count)
        {
            if (!CanWrite)
            {
                return 0; 
            }
            int maximum = offset + count;
            int index;
            for (index = offset; index < maximum; index++)
            {
                if (markerPosition > 0 && buffer[index] != marker[markerPosition])
                {
                    // Only the part of a broken match carried over from earlier calls is written
                    // here. Matched bytes inside this buffer still lie in the range written at the
                    // end. The current byte is then tested against the marker's first byte.
                    int length = markerPosition - (index - offset);
                    if (length > 0)
                    {
                        Write(marker, 0, length);
                    }
                    markerPosition = 0;
                }
                if (buffer[index] == marker[markerPosition])
                {
                    markerPosition++;
                    if (markerPosition == marker.Length)
                    {
                        // Only the bytes before the marker are written. With marker "\r\nbegin "
                        // and input "ab\r\nbegin x", the space at index 9 completes the match:
                        // bytes = 9+1-8 = 2 writes "ab", and 10 is returned, leaving "x" for the
                        // caller.
                        int bytes = index - offset + 1 - markerPosition;
                        if (bytes > 0)
                        {
                            base.Write(buffer, offset, bytes);
                        }
                        return index - offset + 1;
                    }
                }
            }
            // Trailing bytes that may start the marker, counted by markerPosition, are held back
            // rather than written.
            int write = maximum - offset - markerPosition;
            if (write > 0)
            {
                Write(buffer, offset, write);
            }
            return count;
		}
		

		public override void Flush () {
			// A partial match that never completed is written out so its bytes are not lost. After
			// a full match, markerPosition equals the marker length and nothing is written.
			if (markerPosition < marker.Length) {
				Write(marker, 0, markerPosition);
				markerPosition = 0;
			}
			innerStream.Flush ();
        }
	}
}
