/*
 * Progress data for a POP3 transfer that adds the PopMessage being fetched.
 */
namespace Briderix.Mail {
	public class PopProgressEventArgs : ProgressEventArgs {

		//
		// Internal constructor
		//
		internal PopProgressEventArgs(PopMessage message, long totalBytesTransferred, long totalBytesToTransfer, bool done)
			: base(totalBytesTransferred, totalBytesToTransfer, done) {
				this.Message = message;
		}

		//
		// Message being processed
		//
		public PopMessage Message { get; private set; }

	}

}
