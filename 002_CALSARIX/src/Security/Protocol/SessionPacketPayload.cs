/*
 * Builds, serialises, encrypts and parses the payload of a session packet. The wire form opens
 * with a clear header of session id, service id, plaintext length and the plaintext itself, with
 * SecurityRequest.SEQ_CRLF between fields. A section holding hash, token and optional protected
 * data follows; Encrypt encrypts it with the session key, while Format writes it in the clear. The
 * hash covers the request type name, session id, service id, plaintext and protected data, and is
 * recomputed whenever plaintext or protected data is set. Decrypt and Parse keep the received hash
 * unchanged, so it can be compared with CalculateHash.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using CALSARIX;
using log4net;

using CALSARIX.Security;

namespace CALSARIX.Security.Protocol
{
	/// <summary>
	/// Session packet payload
	/// </summary>
	public class SessionPacketPayload
	{
		private static readonly ILog logger =
			LogManager.GetLogger("SessionPacketPayload");

		private SecurityRequestType type;
		private string token;
		private int sessionId;
		private byte[] key;
		private string serviceId;
		private string plaintextData;
		private string protectedData;
		/// <summary>
		/// Hash of the packet fields: recomputed by RecalculateHash for payloads built here, and
		/// taken from the packet for parsed ones.
		/// </summary>
		private string hash;

		public SessionPacketPayload(SecurityRequestType type, Session session) :
			this(type, session, null)
		{
		}

		public SessionPacketPayload(SecurityRequestType type, Session session, string serviceId)
		{
			this.type = type;
			this.sessionId = session.Id;
			this.token = session.Token;
			this.key = session.Key;
			this.serviceId = serviceId;
			// Plaintext and protected data are still null at this point, so the hash covers only
			// type, session id and service id until either is set.
			RecalculateHash();
		}

		/// <summary>
		/// Parsed payload
		/// </summary>
		private SessionPacketPayload(int sessionId, string serviceId, string hash, string token, string plaintextData, string protectedData)
		{
			// Type and key keep their default values, and the received hash is stored without
			// being recomputed. Setting PlaintextData or ProtectedData later recomputes the hash
			// using the default type.
			this.sessionId = sessionId;
			this.serviceId = serviceId;
			this.hash = hash;
			this.token = token;
			this.plaintextData = plaintextData;
			this.protectedData = protectedData;
		}

		/// <summary>
		/// SessionToken
		/// </summary>
		public string Token
		{
			get
			{
				return token;
			}
		}

		/// <summary>
		/// Gets Unique session ID
		/// </summary>
		public int SessionId
		{
			get
			{
				return sessionId;
			}
		}

		/// <summary>
		/// Service Unique ID
		/// </summary>
		public string ServiceId
		{
			get
			{
				return serviceId;
			}
		}

		/// <summary>
		/// Checks if session id was set or has default value
		/// </summary>
		public bool HasSessionId()
		{
			// -1 marks an unset session id.
			return sessionId != -1;
		}

		/// <summary>
		/// Checks if service id was set or has default value
		/// </summary>
		public bool HasServiceId()
		{
			return serviceId != null;
		}

		/// <summary>
		/// Changes encryption key
		/// </summary>
		/// <param name="key">New encryption key</param>
		public void SetKey(byte[] key)
		{
			// The key is used only by Encrypt.
			this.key = key;
		}

		/// <summary>
		/// Gets or sets the plaintext data.
		/// </summary>
		/// <value>
		/// Plain text data
		/// </value>
		public string PlaintextData
		{
			get
			{
				return plaintextData;
			}
			set
			{
				plaintextData = value;
				RecalculateHash();
			}
		}

		/// <summary>
		/// Sets protected data
		/// </summary>
		/// <param name="protectedData">Protected data</param>
		public void SetProtectedData(byte[] protectedData)
		{
			// The bytes are stored as a hex string, which is the form both the hash and the
			// encrypted section carry.
			this.ProtectedData = Utils.BytesToHexString(protectedData);
		}

		/// <summary>
		/// Gets or sets the protected data.
		/// </summary>
		/// <value>
		/// Protected data as hex string
		/// </value>
		public string ProtectedData
		{
			get
			{
				return protectedData;
			}
			set
			{
				protectedData = value;
				RecalculateHash();
			}
		}

		/// <summary>
		/// Decrypts and parses session packet
		/// </summary>
		/// <param name="key">Decryption key</param>
		/// <param name="data">Encrypted session packet</param>
		/// <returns>Decrypted session packet payload</returns>
		public static SessionPacketPayload Decrypt(byte[] key, string data)
		{
			// StringSplitOptions.None keeps empty fields, so an empty service id still occupies
			// the second slot. Only the first three pieces are used, because the plaintext may
			// itself contain separators; it is cut out by its declared length instead.
			string[] fields = data.Split(new string[] { SecurityRequest.SEQ_CRLF }, StringSplitOptions.None);
			try
			{
				int sessionId = Convert.ToInt32(fields[0]);

				string serviceId = fields[1];
				if (serviceId.Length == 0)
					serviceId = null;

				int plaintextLength = Convert.ToInt32(fields[2]);

				string plaintextData = null;
				// Offset of the plaintext: the three header fields plus three separators. Example:
				// fields 12, an empty string and 5 give 3 characters plus three separator lengths,
				// and the plaintext is the next 5 characters.
				int offset = fields[0].Length + SecurityRequest.SEQ_CRLF.Length + fields[1].Length + SecurityRequest.SEQ_CRLF.Length + fields[2].Length + SecurityRequest.SEQ_CRLF.Length;
				if (plaintextLength != 0)
				{
					plaintextData = data.Substring(offset, plaintextLength);
				}

				int sectionOffset = offset + plaintextLength;
				// Everything after the plaintext belongs to the encrypted section.
				string encData = data.Substring(sectionOffset);

				string plaindata = Crypto.Decrypt(key, encData);
				int hashEndPos = plaindata.IndexOf(SecurityRequest.SEQ_CRLF);
				// In the decrypted text, the first separator ends the hash and the next one ends
				// the token.
				int tokenEndPos = plaindata.IndexOf(SecurityRequest.SEQ_CRLF, hashEndPos + SecurityRequest.SEQ_CRLF.Length);

				string hash = plaindata.Substring(0, hashEndPos);
				string sessionToken = plaindata.Substring(hashEndPos + SecurityRequest.SEQ_CRLF.Length, tokenEndPos - hashEndPos - SecurityRequest.SEQ_CRLF.Length);

				string protectedData = null;
				// has protected data
				if (tokenEndPos < plaindata.Length - SecurityRequest.SEQ_CRLF.Length)
				{
					// Protected data exists only when text follows the separator after the token.
					protectedData = plaindata.Substring(tokenEndPos + SecurityRequest.SEQ_CRLF.Length);
				}

				return new SessionPacketPayload(sessionId, serviceId, hash, sessionToken, plaintextData, protectedData);
			}
			catch (Exception e)
			{
				// Any failure, whether from number parsing, substring bounds or decryption,
				// surfaces as a SecureCommException carrying the original message.
				throw new SecureCommException(e.Message);
			}
		}

		/// <summary>
		/// No encryption
		/// </summary>
		/// <param name="data">Session packet</param>
		/// <returns>SessionPacket</returns>
		public static SessionPacketPayload Parse(string data)
		{
			// Reads a payload whose hash and token are in the clear, as written by Format;
			// protected data is not read.
			string[] fields = data.Split(new String[] { SecurityRequest.SEQ_CRLF }, StringSplitOptions.None);
			if (fields.Length < 3)
				throw new SecureCommException("Invalid session packet payload: " + data);

			try
			{
				int sessionId = Convert.ToInt32(fields[0]);

				string serviceId = fields[1];
				if (serviceId.Length == 0)
					serviceId = null;

				int plaintextLength = Convert.ToInt32(fields[2]);

				string plaintextData = null;

				int offset = fields[0].Length + SecurityRequest.SEQ_CRLF.Length + fields[1].Length + SecurityRequest.SEQ_CRLF.Length + fields[2].Length + SecurityRequest.SEQ_CRLF.Length;
				if (plaintextLength != 0)
				{
					plaintextData = data.Substring(offset, plaintextLength);
				}

				int sectionOffset = offset + plaintextLength;

				string clearSection = data.Substring(sectionOffset);
				int hashEndPos = clearSection.IndexOf(SecurityRequest.SEQ_CRLF);
				int tokenEndPos = clearSection.IndexOf(SecurityRequest.SEQ_CRLF, hashEndPos + SecurityRequest.SEQ_CRLF.Length);

				string hash = clearSection.Substring(0, hashEndPos);
				string sessionToken = clearSection.Substring(hashEndPos + SecurityRequest.SEQ_CRLF.Length, tokenEndPos - hashEndPos - SecurityRequest.SEQ_CRLF.Length);

				return new SessionPacketPayload(sessionId, serviceId, hash, sessionToken, plaintextData, null);
			}
			catch (Exception e)
			{
				throw new SecureCommException(e.Message);
			}
		}

		/// <summary>
		/// Formats session packet payload
		/// No encryption
		/// </summary>
		/// <returns>Formatted</returns>
		public string Format()
		{
			// Same header layout as Encrypt, but hash and token follow in the clear and protected
			// data is left out. A null service id is written as an empty field.
			StringBuilder buf = new StringBuilder();
			buf.Append(sessionId).Append(SecurityRequest.SEQ_CRLF);
			buf.Append(serviceId).Append(SecurityRequest.SEQ_CRLF);
			if (plaintextData != null)
			{
				buf.Append(plaintextData.Length).Append(SecurityRequest.SEQ_CRLF);
				buf.Append(plaintextData);
			}
			else
			{
				// A length of 0 with no data after it is what the parsers read back as null
				// plaintext.
				buf.Append("0").Append(SecurityRequest.SEQ_CRLF);
			}
			buf.Append(hash).Append(SecurityRequest.SEQ_CRLF);
			buf.Append(token).Append(SecurityRequest.SEQ_CRLF);
			return buf.ToString();
		}

		/// <summary>
		/// Formats and encrypts session packet payload
		/// </summary>
		/// <returns>Encrypted formatted</returns>
		public string Encrypt()
		{
			StringBuilder buf = new StringBuilder();
			buf.Append(sessionId).Append(SecurityRequest.SEQ_CRLF);
			buf.Append(serviceId).Append(SecurityRequest.SEQ_CRLF);
			if (plaintextData != null)
			{
				buf.Append(plaintextData.Length).Append(SecurityRequest.SEQ_CRLF);
				buf.Append(plaintextData);
			}
			else
			{
				buf.Append("0").Append(SecurityRequest.SEQ_CRLF);
			}

			// Only hash, token and protected data are encrypted. The header is put in front of
			// them in the clear, and a reader finds where the encrypted part starts from the
			// plaintext length.
			StringBuilder encBuf = new StringBuilder();
			encBuf.Append(hash).Append(SecurityRequest.SEQ_CRLF);
			encBuf.Append(token).Append(SecurityRequest.SEQ_CRLF);
			if (protectedData != null)
			{
				encBuf.Append(protectedData);
			}
			string encString = Crypto.Encrypt(key, encBuf.ToString());
			StringBuilder enc = new StringBuilder();
			enc.Append(buf.ToString());
			enc.Append(encString);
			return enc.ToString();
		}

		public string getHash()
		{
			return hash;
		}

		private void RecalculateHash()
		{
			this.hash = CalculateHash(type, sessionId, serviceId, plaintextData, protectedData);
		}

		/// <summary>
		/// The type enters the hash as its enum member name.
		/// </summary>
		public static string CalculateHash(SecurityRequestType type, int sessionId, string serviceId, string plaintextData, string protectedData)
		{
			return CalculateHash(Enum.GetName(typeof(SecurityRequestType), type), sessionId, serviceId, plaintextData, protectedData);
		}

		public static string CalculateHash(string type, int sessionId, string serviceId, string plaintextData, string protectedData)
		{
			// Fields are joined without separators, and null fields are skipped; the token is not
			// part of the hash.
			StringBuilder buf = new StringBuilder();
			buf.Append(type);
			buf.Append(sessionId);
			if (serviceId != null)
			{
				buf.Append(serviceId);
			}
			if (plaintextData != null)
			{
				buf.Append(plaintextData);
			}
			if (protectedData != null)
			{
				buf.Append(protectedData);
			}
			return Crypto.ComputeHash(buf.ToString());
		}
	}
}
