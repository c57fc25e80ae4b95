using System.Security.Cryptography;
using Org.BouncyCastle.Utilities;

namespace CALSARIX.Security
{
	public class Service
	{
		/// <summary>
		/// Sets a value indicating whether this <see cref="T:CALSARIX.Security.Service"/> encrypt traffic.
		/// </summary>
		/// <value><c>true</c> if encrypt traffic; otherwise, <c>false</c></value>
		public bool EncryptTraffic {
			get {
				return encryptTraffic;
			}
			set {
				encryptTraffic = value;
			}
		}

		public Session Session {
			get { return session; }
		}

		public string Id {
			get { return id; }
		}

		/// <summary>
		/// Gets the key.
		/// </summary>
		/// <value>The key.</value>
		public byte[] Key {
			get { return key; }
		}

		/// <summary>
		/// Gets or sets the plaintext data.
		/// </summary>
		/// <value>The plaintext data.</value>
		public string PlaintextData {
			get {
				return plaintextData;
			}
			set {
				plaintextData = value;
			}
		}

		/// <summary>
		/// Gets the token.
		/// </summary>
		/// <value>The token.</value>
		public string Token {
			get { return token; }
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="T:CALSARIX.Security.Service"/> is valid.
		/// <para>If <see cref="Clear"/> method was called, <see cref="Valid"/> will return false.</para>
		/// </summary>
		/// <value><c>true</c> if valid; otherwise, <c>false</c>.</value>
		public bool Valid{
			get {
				return key != null;
			}
		}

		/// <summary>
		/// Clear key information like session key if you do not need it anymore.
		/// </summary>
		public void Clear(){
  			Arrays.Fill (key, 0);
  			key = null;
		}

		private string id;
		private Session session;
		private byte[] key;
		private string plaintextData;
		private string token;
		private bool encryptTraffic;

		/// <summary>
		/// Initializes a new instance of the <see cref="CALSARIX.Security.Service"/> class.
		/// </summary>
		/// <param name="session">Session.</param>
		/// <param name="serviceId">Service id.</param>
		/// <param name="token">Token.</param>
		/// <param name="key">Key.</param>
		public Service(Session session, string serviceId, string token, byte[] key) {
			this.session = session;
			this.id = serviceId;
			this.key = key;			
			this.token = token;
			this.encryptTraffic = true;
		}		

		public AccessResponse AccessResponse { get; internal set; }

		public bool Connected { get; internal set; }

		public override string ToString ()
		{
			return "Service [id=" + id + ", session=" + session + ", plaintextData=" + plaintextData + ", token=" + token + ", encryptTraffic=" + encryptTraffic + ", connected=" + Connected + "]";
		}
	}
}
