/*
 * Wraps a stream in HTTP chunked transfer coding, in one direction fixed at construction. In write
 * mode, Write gathers bytes in an in-memory buffer. Once 512 or more bytes are pending, it emits
 * them as hex-sized chunks of at most 5120 bytes. Close or WriteLastChunk appends the zero-size
 * terminating chunk once. In read mode, Read parses chunk headers and copies chunk data into the
 * caller's buffer across chunk boundaries. After the zero-size chunk it consumes the trailer and
 * signals the base stream's length limit, after which CanRead is false.
 */
using System;
using System.Text;
using System.IO;
using log4net;
using CALSARIX.Webdav;

namespace CALSARIX
{
    /// <summary>
    /// Read-side state of one chunk: the size from its header and how many of its data bytes are
    /// still unread. A size of 0 marks the terminating chunk.
    /// </summary>
    class Chunk
    {
        public Chunk(int size)
        {
            this.Size = size;
            this.RemainingSize = size;
        }

        /// <summary>
        /// Size of chunk
        /// </summary>
        internal int Size { get; private set; }

        /// <summary>
        /// Is chunk last chunk
        /// </summary>
        internal bool IsLast { get { return Size == 0; } }


        /// <summary>
        /// Counts down as Read consumes data. At 0, Read skips the CRLF after the data and parses
        /// the next header.
        /// </summary>
        internal int RemainingSize { get; set; }
    }


    /// <summary>
    /// Stream for writing bytes with chunking codings
    /// </summary>
    public class ChunkedStream : LengthLimitStream
    {
        private static readonly ILog logger = LogManager.GetLogger("ChunkedStream");

        private const int MIN_CHUNK_SIZE = 512;
        private const int MAX_CHUNK_SIZE = 5*1024;
        
        /// <summary>
        /// True means write-only with buf allocated; false means read-only with buf left null.
        /// </summary>
        private bool writable;
        /// <summary>
        /// Chunk being read; null until the first header is parsed.
        /// </summary>
        private Chunk currentChunk;

        /// <summary>
        /// Bytes accepted by Write but not yet emitted as chunks; WriteChunks empties it.
        /// </summary>
        MemoryStream buf;

        /// <summary>
        /// Makes WriteLastChunk write the terminator at most once, even when Close follows an
        /// explicit WriteLastChunk call.
        /// </summary>
        private bool lastChunkWritten;

        public ChunkedStream(Stream stream, LengthLimitReachedDelegate lengthLimitReachedDelegate, bool closeUnderlayingStream , bool writable) : base (stream, lengthLimitReachedDelegate , closeUnderlayingStream)
        {
            this.writable = writable;
            if (writable)
            {
                buf = new MemoryStream();
            }
        }

      
        public override bool CanRead
        {
            get { return !IsLengthLimitReached() && !writable; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return writable; }
        }

        /// <summary>
        /// Emits whatever is buffered, even below MIN_CHUNK_SIZE, then flushes the underlying
        /// stream. In read mode it does nothing.
        /// </summary>
        public override void Flush()
        {
            if (!writable) return;
            WriteChunks();
            stream.Flush();
        }

        /// <summary>
        /// Frames count bytes of buf starting at offset as one chunk: hex size line, data, CRLF.
        /// GetBuffer is the backing array, so offsets count from the start of the buffered data.
        /// </summary>
        private void WriteChunk(int offset, int count)
        {
            WriteChunkHeader(count);
            stream.Write(buf.GetBuffer(), offset, count);
            stream.Write(HTTPServer.ENCODING.GetBytes("\r\n"), 0, 2);
        }

        private void WriteChunks()
        {
            if (buf.Length > 0)
            {
                long count = buf.Length;
                int position = 0;
                while (count > 0)
                {
                    int chunkSize = (int)Math.Min(count, MAX_CHUNK_SIZE);
                    WriteChunk(position, chunkSize);
                    count -= chunkSize;
                    position += chunkSize;
                }
                buf.SetLength(0);
            }

        }

        public override long Length
        {
            get { return 0; }
        }

        public override long Position
        {
            get
            {
                return 0;
            }
            set
            {}
        }

        /// <summary>
        /// In write mode the terminating chunk goes out before the base stream closes, so the peer
        /// sees where the body ends.
        /// </summary>
        public override void Close()
        {
            if (writable)
            {
                WriteLastChunk();
                buf.Close();
            }
            base.Close();
        }

        /// <summary>
        /// Fills up to count bytes, crossing chunk boundaries as needed. Example: with input 5 CRLF
        /// hello CRLF 0 CRLF CRLF and count 10, it reads header 5 and copies hello. It then skips
        /// the CRLF, reads header 0 and stops. Finally it consumes the empty trailer line, fires
        /// the limit and returns 5. A failed underlying read returns the bytes gathered so far.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (writable)
            {
                throw new InvalidOperationException("ChunkedStream is not readable");
            }
            if (IsLengthLimitReached())
            {
                return -1;
            }

            int total = 0;
            int remaining = count;
            while (remaining > 0)                
            {
                // A header must be parsed before the first chunk and after each chunk whose data
                // is used up.
                if (currentChunk == null || currentChunk.RemainingSize == 0)
                {
                    if (currentChunk != null)
                    {
                        // the line break that ends the chunk data
                        new StreamSplitter(stream, System.Text.Encoding.ASCII).SkilUntil("\r\n");
                    }
                    ReadChunkHeader();
                }
                if (currentChunk.IsLast) break;
                
                int nrBytes = Math.Min(remaining, currentChunk.RemainingSize);
                // May return fewer than nrBytes; the loop asks again for the rest.
                int read = stream.Read(buffer, offset + total, nrBytes);
                if (read <= 0)
                {
                    logger.Warn("Read: underlaying stream read is failed");
                    return total;
                }
                currentChunk.RemainingSize -= read;
                total += read;
                remaining -= read;

                if (currentChunk.RemainingSize < 0)
                {
                    logger.Warn("Read: invalid chunk RemainingSize " + currentChunk.RemainingSize);
                    currentChunk.RemainingSize = 0;
                }
            }

            // After the terminator, the trailer lines are consumed so the underlying stream sits
            // past the body, and the base stream is told the body is complete.
            if (currentChunk.IsLast)
            {
                ReadTrailer();
                FireLengthLimitReached();
            }
            
            return total;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return 0;
        }

        public override void SetLength(long value)
        {}

        /// <summary>
        /// Small writes are coalesced. Example: six 100-byte writes emit nothing until the sixth,
        /// which sends one 600-byte chunk with header 258 and flushes the underlying stream.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!writable)
            {
                throw new InvalidOperationException("ChunkedStream is not writable");
            }

            buf.Write(buffer, offset, count);

            if (buf.Length >= MIN_CHUNK_SIZE)
            {
                WriteChunks();
                Flush();
            }
                
        }

        public override void WriteByte(byte value)
        {
            base.WriteByte(value);
        }

        /// <summary>
        /// Reads trailer lines until the empty line that ends the message, or until no further line
        /// can be read.
        /// </summary>
        private void ReadTrailer()
        {
            StreamSplitter splitter = new StreamSplitter(stream, System.Text.Encoding.ASCII);
            string line;
            while (splitter.ReadUntil("\r\n", out line))
            {
                if (line.Length == 0) return;
            }
            
        }
        /// <summary>
        /// Reads chunk header
        /// </summary>
        private void ReadChunkHeader()
        {
            // Parses a size line: everything from ';' on is a chunk extension and is dropped, and
            // the rest is read as hex. Example: 1a;name=x gives 26. An unreadable line, an empty
            // size or a non-hex size raises IOException, so Read fails instead of returning data.
            StreamSplitter splitter = new StreamSplitter(stream , System.Text.Encoding.ASCII);
            string line;
            if (!splitter.ReadUntil("\r\n", out line))
            {
               logger.Warn("ReadChunkHeader: failed to read chunk header");
               throw new System.IO.IOException("failed to read chunk header");
            }
            string chunkHeaderStr;
            int posExtension = line.IndexOf(';');
            if (posExtension >= 0)
            {
                chunkHeaderStr = line.Substring(0, posExtension);
            }
            else
            {
                chunkHeaderStr = line;
            }
            if (chunkHeaderStr.Length < 1)
            {
                logger.Warn("ReadChunkHeader: invalid chunk header " + line);
                throw new System.IO.IOException("invalid chunk header " + line);
            }
            int chunkSize = 0;
            try
            {
                chunkSize = Convert.ToInt32(chunkHeaderStr , 16);
            }
            catch (Exception ex)
            {
                logger.Warn("ReadChunkHeader: invalid chunk size " + chunkHeaderStr, ex);
                throw new System.IO.IOException("invalid chunk size " + chunkHeaderStr);
            }
            currentChunk = new Chunk(chunkSize);
        }

        /// <summary>
        /// Writes the size in lowercase hex followed by CRLF. A size of 0 produces the line that
        /// starts the terminator.
        /// </summary>
        private void WriteChunkHeader(long chunkSize)
        {
            if (!writable)
            {
                throw new InvalidOperationException("ChunkedStream is not writable");
            }
            StringBuilder builder = new StringBuilder();
            string chunkHeader = Convert.ToString(chunkSize, 16);
            builder.Append(chunkHeader);

            builder.Append("\r\n");
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(builder.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Terminating chunk with no trailer fields: 0 CRLF, then the empty line CRLF.
        /// </summary>
        private void WriteTrailer ()
        {
            WriteChunkHeader(0);
            byte[] bytes = HTTPServer.ENCODING.GetBytes("\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Pending data is emitted as chunks before the terminator, since bytes written after it
        /// are not part of the body. Being public, it lets the body end while the stream stays
        /// open.
        /// </summary>
        public void WriteLastChunk()
        {
           if (!lastChunkWritten)
            {
                WriteChunks();
                WriteTrailer();
                Flush();
                lastChunkWritten = true;
            }
        }


 
    }
}
