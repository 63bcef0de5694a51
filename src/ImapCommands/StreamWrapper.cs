/*
 * Forwards every overridden Stream member straight to innerStream and adds no buffering or state
 * of its own. The field is internal and writable, so code in the same assembly can replace the
 * inner stream, and later calls go to the new one.
 */
using System.IO;

namespace ImapCommands
{
    internal class StreamWrapper : Stream
    {
        internal Stream innerStream;

        /// <summary>
        /// A null innerStream is accepted here and fails only on the first forwarded call, with a
        /// NullReferenceException.
        /// </summary>
        public StreamWrapper(Stream innerStream)
        {
            this.innerStream = innerStream;
        }

        public override bool CanRead
        {
            get { return innerStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return innerStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return innerStream.CanWrite; }
        }

        public override long Length
        {
            get { return innerStream.Length; }
        }

        public override long Position
        {
            get { return innerStream.Position; }
            set { innerStream.Position = value; }
        }

        public override void Flush()
        {
            innerStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return innerStream.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            innerStream.Write(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return innerStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            innerStream.SetLength(value);
        }

        /// <summary>
        /// Close only closes the inner stream. Members not overridden here, such as ReadByte, use
        /// the base Stream versions built on Read and Write.
        /// </summary>
        public override void Close()
        {
            innerStream.Close();
        }
    }
}
