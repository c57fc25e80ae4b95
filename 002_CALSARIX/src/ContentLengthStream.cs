/*
 * Wraps a read stream so that no more than a set number of bytes is read from it, then reports the
 * limit through the base class. DoRead cuts each request down to the bytes still allowed and
 * counts what was actually read. Once the count reaches the limit it calls FireLengthLimitReached,
 * after which IsLengthLimitReached makes every further read return -1. Seeking, writing and length
 * changes do nothing, while Position and Length report the running count and the limit.
 */
using System;
using log4net;
using System.IO;

namespace CALSARIX
{
	/// <summary>
	/// Stream that cuts off content at specified length.
	/// When max content length is reached, acts as stream end and 
	/// sets lengthLimitReachedDelegate flag.
	/// </summary>
	public class ContentLengthStream : LengthLimitStream
	{
		long contentLength = 0;
		/// <summary>
		/// Bytes actually delivered so far; it is compared with contentLength both to detect the
		/// end and to tell whether the source ended early.
		/// </summary>
		long totalRead = 0;

		/// <summary>
		/// Creates cut off stream.
		/// </summary>
		/// <param name="stream">Underlaying stream to cut off</param>
		/// <param name="lengthLimitReachedDelegate">Will be called when length is reached</param>
		/// <param name="closeUnderlayingStream">Determines if underlaying stream should be closed when limit is reached</param>
		/// <param name="contentLength">Maximum stream length in bytes</param>
		public ContentLengthStream(Stream stream, LengthLimitReachedDelegate lengthLimitReachedDelegate, bool closeUnderlayingStream, long contentLength) :
			base(stream, lengthLimitReachedDelegate, closeUnderlayingStream)
		{
			this.contentLength = contentLength;
		}

		/// <summary>
		/// Determines if stream was truncated
		/// (fewer bytes were read than content length specified in constructor)
		/// </summary>
		/// <returns>True if stream was truncated</returns>
		public bool IsTruncated()
		{
			// Example: a limit of 100 with a source that ends after 60 bytes leaves totalRead at
			// 60, so this returns true.
			return (totalRead < contentLength);
		}

		/// <summary>
		/// Reads a single byte
		/// </summary>
		/// <returns>Byte value or -1 if maximum content length is reached</returns>
		public override int ReadByte()
		{
			byte[] b = new byte[1];
			// Goes through Read so that the single byte counts toward the limit like any other
			// read.
			if (Read(b, 0, 1) != 1)
				return -1;
			else
				return b[0];		
		}

		/// <summary>
		/// Reads bytes from stream
		/// </summary>
		/// <param name="b">Buffer where to store bytes</param>
		/// <param name="off">Offset in buffer</param>
		/// <param name="len">Length of bytes to read</param>
		/// <returns>Number of bytes read. -1 if there are no bytes to read.</returns>
		public override int Read(byte[] b, int off, int len)
		{
			return DoRead(b, off, len);
		}

		/// <summary>
		/// Machinery for Read and Seek
		/// </summary>
		/// <param name="b">Buffer where to store bytes, or null for seek</param>
		/// <param name="off">Offset in buffer</param>
		/// <param name="len">Length of bytes to read</param>
		/// <returns>-1 if there are no bytes to read, 0 or more for Read and number of bytes to skip for seek</returns>
		private int DoRead(byte[] b, int off, int len)
		{
			if (IsLengthLimitReached())
				return -1;

			int bytesToRead = len;
			// precommitBytesToRead - to prevent overflows
			int precommitBytesToRead = (int)Math.Min(Int32.MaxValue, contentLength - totalRead);
			int commitBytesToRead = Math.Min(bytesToRead, precommitBytesToRead);

			int bytesRead = 0;
			if (b != null)
				bytesRead = stream.Read(b, off, commitBytesToRead);
			else
				bytesRead = (int)stream.Seek(commitBytesToRead, SeekOrigin.Current);

			// A zero result from the inner stream leaves the count unchanged.
			if (bytesRead > 0)
				totalRead += bytesRead;

			// Firing in the same call that reaches the limit lets the last chunk be returned
			// normally, while the next call returns -1.
			if (totalRead >= contentLength)
				FireLengthLimitReached();

			return bytesRead;
		}

		public override bool CanSeek
		{
			get
			{
				return false;
			}
		}
	
		public override bool CanWrite
		{
			get
			{
				return false;
			}
		}
	
		public override void Flush()
		{
		}
	
		public override long Length
		{
			get
			{
				return contentLength;
			}
		}
	
		public override long Position
		{
			get
			{
				return totalRead;
			}
			set
			{
			}
		}
	
		public override long Seek(long offset, SeekOrigin origin)
		{
			return totalRead;
		}

		public override void SetLength(long value)
		{		
		}
	
		public override void Write(byte[] buffer, int offset, int count)
		{
		}
	}
}
