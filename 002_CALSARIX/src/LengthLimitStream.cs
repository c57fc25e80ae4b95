using System.IO;

namespace CALSARIX
{
    /// <summary>
    /// Base of streams that end before their underlaying stream does (content length, last chunk).
    /// Subclasses call FireLengthLimitReached when their end is reached.
    /// </summary>
    public abstract class LengthLimitStream : Stream
    {
        protected Stream stream;
        private LengthLimitReachedDelegate lengthLimitReachedDelegate;
        private bool closeUnderlayingStream;
        private bool lengthLimitReached;

        /// <param name="stream">Underlaying stream</param>
        /// <param name="lengthLimitReachedDelegate">Called once when the limit is reached; may be null</param>
        /// <param name="closeUnderlayingStream">Whether the underlaying stream is closed when the limit is reached or this stream is closed</param>
        protected LengthLimitStream(Stream stream, LengthLimitReachedDelegate lengthLimitReachedDelegate, bool closeUnderlayingStream)
        {
            this.stream = stream;
            this.lengthLimitReachedDelegate = lengthLimitReachedDelegate;
            this.closeUnderlayingStream = closeUnderlayingStream;
        }

        public bool IsLengthLimitReached()
        {
            return lengthLimitReached;
        }

        protected void FireLengthLimitReached()
        {
            if (lengthLimitReached) return;
            lengthLimitReached = true;
            if (lengthLimitReachedDelegate != null)
            {
                lengthLimitReachedDelegate(this);
            }
            if (closeUnderlayingStream)
            {
                stream.Close();
            }
        }

        public override bool CanRead
        {
            get { return !IsLengthLimitReached(); }
        }

        public override void Close()
        {
            if (closeUnderlayingStream)
            {
                stream.Close();
            }
            base.Close();
        }
    }
}
