/*
 * Lets bytes already read from a stream be pushed back: Queue appends them to an in-memory buffer,
 * and Read returns them before any read reaches the wrapped stream.
 */
using System.Collections.Generic;
using System.IO;

namespace ImapCommands
{
    internal class QueuedReadStream : StreamWrapper
    {
        MemoryStream queue = new MemoryStream();

        public QueuedReadStream(System.IO.Stream innerStream) : base(innerStream) { }

        public void Queue(byte[] buffer, int offset, int count)
        {
            // Writing at the end and restoring the position keeps unread queued bytes in order.
            long position = queue.Position;
            queue.Position = queue.Length;
            queue.Write(buffer, offset, count);
            queue.Position = position;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (queue.Length == 0)
            {
                return base.Read(buffer, offset, count);
            }
            else
            {
                // A read from the queue returns only queued bytes, even if fewer than count.
                count = queue.Read(buffer, offset, count);
                if (queue.Position == queue.Length)
                {
                    // Once drained, the buffer is reset so later reads go to the inner stream.
                    queue.SetLength(0);
                }
                return count;
            }
        }
    }
}
