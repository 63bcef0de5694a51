/*
 * Abstract base for forward-only streams. It reports read and write support, refuses seeking,
 * setting the length and reading Length, and passes Flush and Close on to the inner stream when
 * there is one. streamPosition backs the Position getter, and nothing in this class advances it.
 */
using System;
using System.IO;

namespace ImapCommands {

	internal abstract class ForwardingStream : Stream {
		protected Stream innerStream;
		protected long streamPosition = 0;
		
		public override void Flush () {
			if (innerStream != null) {
				innerStream.Flush ();
			}
		}

		/// <summary>
		/// Close forwards to the inner stream and does not call the base Stream.Close.
		/// </summary>
		public override void Close () {
			if (innerStream != null) {
				innerStream.Close ();
			}
		}
		
		public override bool CanSeek {
			get { return false; }
		}

		public override bool CanRead {
			get { return true; }
		}
		
		public override bool CanWrite {
			get { return true; }
		}
		
		public override long Length {
			get { throw new NotSupportedException(); }
		}

		public override void SetLength (long value) {
			throw new NotSupportedException(LocalizedStrings.LocalizeString("seekingExceptionText"));
		}

		public override long Position {
			get { return streamPosition; }
			set { throw new NotSupportedException(LocalizedStrings.LocalizeString("seekingExceptionText")); }
		}

		public override long Seek (long offset, SeekOrigin origin) {
			throw new NotSupportedException (LocalizedStrings.LocalizeString ("seekingExceptionText"));
		}
	}
}
