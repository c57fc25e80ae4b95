/*
 * Runs a small HTTP/1.x server on a TCP socket and turns each incoming request into an
 * HTTPServerRequest/HTTPServerResponse pair. Start binds the listening socket, then one background
 * thread accepts connections and hands each one to a pool of MAX_THREADS workers. Each worker
 * parses requests on its connection one after another for as long as they ask for keep-alive.
 * Requests with a multipart/form-data body have their fields parsed first. PUT requests are
 * handled as file uploads: a table shared by all workers maps each upload to an Upload object,
 * whose own thread writes the body portions one at a time. Every other request goes to the
 * HandleRequest event.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.IO;

using log4net;

namespace CALSARIX.Webdav {
/// <summary>
/// Each call to Start must be balanced by Stop before the server can be started again; a second
/// Start while running only logs and returns.
/// </summary>
public class HTTPServer {
	public const string DATE_FORMAT = "r";
	/// <summary>
	/// Receive timeout in milliseconds, set on every accepted client socket.
	/// </summary>
	public const int RECEIVE_TIMEOUT = 15000;
	/// <summary>
	/// Linger time in seconds, used on close so that unsent response bytes can still go out.
	/// </summary>
	public const int SO_LINGER = 5;
	public const int MAX_THREADS = 5;
	/// <summary>
	/// Size of the copy buffer for PUT bodies; each read asks for at most this many bytes or the
	/// bytes still expected, whichever is smaller.
	/// </summary>
	private const int RECEIVE_BUFFER_SIZE = 1024;

	public const string CRLF = "\r\n";

	private static readonly ILog logger = LogManager.GetLogger("HTTPServer");

	/// <summary>
	/// Started is raised after Bind and before Listen, with the URI and endpoint of the bound
	/// socket.
	/// </summary>
	public event ServerStartedDelegate Started;
	public event ServerStoppedDelegate Stopped;
	/// <summary>
	/// Receives every parsed request except PUT; if no handler is attached, the server answers 200
	/// with the text "Ok".
	/// </summary>
	public event HandleRequestDelegate HandleRequest;

	public int Port { get { return socketAddress.Port; } }
	public IPEndPoint SocketAddress { get { return socketAddress; } }
	public ISocketFilter SocketFilter { get; set; }
	/// <summary>
	/// Built from the bound address as it stands, so a server bound to IPAddress.Any reports that
	/// address.
	/// </summary>
	public Uri ServerUri {
		get {
			return new Uri ("http://" + socketAddress.Address.ToString() + ":" + socketAddress.Port);
		}
	}
	public IUploadHandler UploadHandler { get; set; }
	internal IHTTPConnectionMonitor HTTPConnectionMonitor { get; set; }
	public bool DebugRequests { get; set; }
	public string DebugTag { get; set; }
	public static readonly Encoding ENCODING = Encoding.UTF8;

	/// <summary>
	/// Replaced on each bind attempt during the port search, and again after binding to port 0.
	/// </summary>
	private IPEndPoint socketAddress;
	// port search
	private int startPort;
	/// <summary>
	/// Number of extra ports to try after startPort; zero means bind exactly socketAddress.
	/// </summary>
	private int portRange;
	private Thread serverThread;
	private ThreadPoolExecutor clientsExecutor;
	private Socket serverSocket;
	/// <summary>
	/// Set before the listening socket is closed, so the accept loop's failure can be told apart
	/// from a real error.
	/// </summary>
	private bool stop = false;


	/// <summary>
	/// With a nonzero portRange, Start tries ports startPort through startPort + portRange and
	/// keeps the first one that binds.
	/// </summary>
	public HTTPServer(IPAddress address, int startPort, int portRange) {
		this.socketAddress = new IPEndPoint (address, startPort);
		this.startPort = startPort;
		this.portRange = portRange;
		this.SocketFilter = new DefaultSocketFilter ();
	}

	public HTTPServer(IPEndPoint socketAddress) {
		this.socketAddress = socketAddress;
		this.SocketFilter = new DefaultSocketFilter ();
	}

	/// <summary>
	/// Port 0 lets the system pick a free port; the chosen port is read back after binding.
	/// </summary>
	public HTTPServer() {
		this.socketAddress = new IPEndPoint (IPAddress.Any, 0);
		this.SocketFilter = new DefaultSocketFilter ();
	}

	/// <summary>
	/// The socket is opened before the accept thread starts, because that thread calls Accept on
	/// serverSocket right away. The worker pool is created only once and reused across restarts.
	/// </summary>
	public virtual void Start() {
		if (serverThread != null) {
			logger.Debug ("Start: already started");
			return;
		}
		if (clientsExecutor == null) {
			clientsExecutor = new ThreadPoolExecutor (MAX_THREADS);
		}
		stop = false;
		OpenServerSocket ();
		StartServerThread ();
		clientsExecutor.Start ();
	}

	/// <summary>
	/// Order matters here: stop is set first, then the workers stop, and then closing the socket
	/// makes the blocked Accept throw. At that point the thread sees stop and exits without logging
	/// an error.
	/// </summary>
	public virtual void Stop() {
		if (serverThread == null) {
			return;
		}
		logger.Debug ("Stop");
		stop = true;
		clientsExecutor.Stop ();
		Utils.SafeClose (serverSocket);
		Utils.SafeStopThread (serverThread);
		serverThread = null;
		// the connections of the uploads in progress are cut: a later Start begins without them
		lock (uploads) {
			uploads.Clear ();
		}
		if (Stopped != null) {
			Stopped ();
		}
	}

	private void OpenServerSocket() {
		serverSocket = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		if (portRange != 0) {
			// The range is inclusive. For example, startPort 8080 with portRange 2 tries 8080,
			// 8081 and 8082, then throws IOException.
			for (var port = startPort; port <= startPort + portRange; port++) {
				try {
					this.socketAddress = new IPEndPoint (socketAddress.Address, port);
					serverSocket.Bind(socketAddress);
					if (Started != null) {
						Started (ServerUri, socketAddress);
					}
					serverSocket.Listen (50);
					logger.Info ("Start: " + (DebugTag != null ? DebugTag : "") + " listening on " + socketAddress);
				} catch(SocketException) {
					logger.Debug ("Start: failed to listen on " + socketAddress + ". Trying other port");
					continue;
				}
				return;
			}
			logger.Error ("Start: failed to find free port for listening");
			throw new IOException ("Failed to find free port for listening");
		} else {
			serverSocket.Bind (socketAddress);
			if (Started != null) {
				Started (ServerUri, socketAddress);
			}
			serverSocket.Listen (50);
			// if arbitrary port is requested, socketAddress is updated while binding
			socketAddress = (IPEndPoint)serverSocket.LocalEndPoint;
			logger.Info ("Start: " + (DebugTag != null ? DebugTag : "") + " listening on " + socketAddress);
		}
	}

	/// <summary>
	/// Accepts connections in a loop and gives each accepted socket to the worker pool, so a slow
	/// client never blocks further accepts.
	/// </summary>
	private void StartServerThread() {
		serverThread = new Thread (() => {
			try {
				while (!stop) {
					Socket clientSocket = serverSocket.Accept ();
					clientsExecutor.Submit (delegate {
						ProcessClientConnection (clientSocket);
					});
				}
			} catch (ThreadInterruptedException) {
			} catch (ThreadAbortException) {
			} catch (Exception e) {
				// should be socket closed exception when stopping the server 
				if (!stop) {
					logger.Error ("server thread exception", e);
				}
			}
		});
		serverThread.IsBackground = true;
		serverThread.Start ();
	}

	/// <summary>
	/// Runs on a pool thread and owns the client connection until the finally block disconnects and
	/// closes it, whatever way the processing ended.
	/// </summary>
	private void ProcessClientConnection(Socket clientSocket) {
		Stream st = null;
		ISocketConnection connection = null;
		try {
			logger.Debug ("ProcessClientConnection: " + (DebugTag != null ? DebugTag : "") + " connection from " + clientSocket.RemoteEndPoint);
			// Set a 15 second timeout for receiving data.
			clientSocket.ReceiveTimeout = RECEIVE_TIMEOUT;
			clientSocket.LingerState = new LingerOption (true, SO_LINGER);
			// SocketFilter wraps the raw socket; by default it is a DefaultSocketFilter. The
			// connection's Stream is used for all reads and writes from here on.
			connection = SocketFilter.Accept (clientSocket);
			st = connection.Stream;
			// A null stream ends processing at once, but the finally block still closes the
			// connection.
			if (st == null) {
				return;
			}
			// Each loop pass handles exactly one request; a false result, a timeout or an
			// exception ends the connection.
			while (ProcessRequest (clientSocket, connection)) {
				logger.Debug ("ProcessClientConnection: " + (DebugTag != null ? DebugTag : "") + " resusing connection");
			}
		} catch (TimeoutException) {
			logger.Debug ("ProcessClientConnection: TimeoutException");
		} catch (ObjectDisposedException) {
			logger.Debug ("ProcessClientConnection: ObjectDisposedException");
		} catch (Exception e) {
			logger.Error ("ProcessClientConnection: exception is occurred when processing a request", e);
		} finally {
			logger.Debug ("ProcessClientConnection: closing connection");
			if (connection != null) {
				connection.Disconnect ();
				connection.Close ();
			}
		}
	}

	// returns false to close connection
	private bool ProcessRequest(Socket clientSocket, ISocketConnection clientConnection) {
		// keepAlive becomes true only for a literal "keep-alive" Connection value. If no
		// Connection header is sent, the result is false and even HTTP/1.1 connections are closed
		// after one request.
		Stream st = clientConnection.Stream;
		string uri = null;
		HTTPMethod method = HTTPMethod.Invalid;
		Dictionary<string, string> headers;
		Dictionary<string, string> parms = new Dictionary<string, string> (StringComparer.OrdinalIgnoreCase);
		long contentLength = -1;
		string connection = "close";
		bool keepAlive = false;
		try {
			ParseRequestHeaders (st, false, DebugRequests, out uri, out method, out headers);
			if (!Uri.IsWellFormedUriString(uri, UriKind.Absolute)) {
				logger.Warn ("ProcessRequest: invalid uri: " + uri);
				BadRequest ();
			}

			// Requests whose URI contains a "/../" segment are refused with 400 before any handler
			// sees them.
			if (uri.Contains ("/../")) {
				logger.Warn ("ProcessRequest: invalid uri: " + uri);
				BadRequest ();
			}
			var requestUri = new Uri (uri);
			if (!headers.ContainsKey ("content-type")) {
				headers ["content-type"] = "application/octet-stream";
			}
			if (headers.ContainsKey ("content-length")) {
				// Convert.ToInt64 throws on a non-numeric value, which lands in the general
				// exception handler of ProcessClientConnection and closes the connection.
				contentLength = Convert.ToInt64 (headers ["content-length"]);	
			}
			if (headers.ContainsKey ("connection")) {
				connection = headers ["connection"];
				if (!HTTPHeaders.IsValidConnectionValue (headers ["connection"])) {
					BadRequest ();
				}
				// The comparison is exact and case-sensitive, so "Keep-Alive" leaves keepAlive
				// false.
				keepAlive = connection.Equals ("keep-alive");
			}
			if (HTTPConnectionMonitor != null) {
				HTTPConnectionMonitor.Request (requestUri, method, headers, (IPEndPoint)clientSocket.RemoteEndPoint);
			}
			if (headers ["content-type"].Contains ("multipart/form-data")) {
				if (method != HTTPMethod.POST) {
					BadRequest ();
				}
				// The boundary is everything after "boundary=". For example, "multipart/form-data;
				// boundary=XyZ" gives "XyZ"; the parsed fields go into parms for the request.
				var index = headers ["content-type"].IndexOf ("boundary=");
				var boundary = headers ["content-type"].Substring (index + "boundary=".Length);
				ParseMultipartFormData (requestUri, (IPEndPoint)clientSocket.RemoteEndPoint, contentLength, st, boundary, parms);
			}
			var request = new HTTPServerRequest (requestUri, method, headers, parms, (IPEndPoint)clientSocket.RemoteEndPoint, st);
			HTTPServerResponse response = new HTTPServerResponse (this, request, st);
			response.KeepAlive = keepAlive;
			// PUT never reaches HandleRequest. The connection stays open only if both the upload
			// handling and the client's Connection header allow it.
			if (method == HTTPMethod.PUT) {
				if (contentLength == -1) {
					response.Write(HTTPStatus.LENGTH_REQUIRED, "text/plain", "Content-length is required");
					return keepAlive;
				} else {
					return HandlePUT (request, response) && keepAlive;
				}
			} else {
				if (HandleRequest != null) {
					try {
						// IOException is rethrown so that ProcessClientConnection drops the
						// connection. Any other handler failure becomes a 500 answer on a
						// connection that is still usable.
						HandleRequest.Invoke (request, response);
					} catch (IOException e) {
						// client/connection has or may be closed
						// re-throw exception to stop processing this request
						throw e;
					} catch (Exception e) {
						response.Write (HTTPStatus.INTERNAL_ERROR, "text/plain", "An error is occurred");
						logger.Warn ("ProcessRequest: exception in HandleRequest", e);
					}
				} else {
					response.Write (HTTPStatus.OK, "text/plain", "Ok");
				}
			}

		} catch (RequestException e) {
			// RequestException comes from BadRequest or RequestError during parsing or checks; its
			// status is written with a fresh response on the same stream.
			HTTPServerResponse response = new HTTPServerResponse (st);
			response.Write (e.Status, "text/plain", "An error is occurred");
		} finally {
			if (HTTPConnectionMonitor != null) {
				HTTPConnectionMonitor.Finished ((IPEndPoint)clientSocket.RemoteEndPoint);
			}
		}
		// Also reached after a RequestException answer, so keep-alive holds if the Connection
		// header was read before the error.
		return keepAlive;
	}

	/// <summary>
	/// Reads CRLF-terminated lines until the empty line that ends the headers. part counts the
	/// lines read: 0 is the request-line and every later line is a header line. With upnp set,
	/// request targets that are neither a path, "*" nor an http(s) URI are refused.
	/// </summary>
	public static void ParseRequestHeaders(Stream st, bool upnp, bool debugRequests, out string uri, out HTTPMethod method, out Dictionary<string, string> headers) {
		int part = 0;
		uri = null;
		method = HTTPMethod.Invalid;
		headers = new Dictionary<string, string> (StringComparer.OrdinalIgnoreCase);
		string name = null, value = null;
		// The names of the known methods are passed to ReadUntil as a validator for the stream's
		// start.
		StreamSplitter splitter = new StreamSplitter(st, ENCODING);
		StreamStartStringListValidator validator = new StreamStartStringListValidator (HTTPMethodUtils.GetMethodNames ());
		string line;
		while (splitter.ReadUntil (CRLF, out line, validator)) {
			if (debugRequests) {
				logger.Debug ("ParseRequestHeaders: line: " + line);
			}
			if (part == 0) { // request-line
				var requestLineParts = line.Split (' ');
				if (requestLineParts.Length != 3) {
					logger.Debug ("ParseRequestHeaders: invalid request-line: " + line);
					BadRequest ();
				}
				method = HTTPMethodUtils.GetMethodByName (requestLineParts [0]);
				if (method == HTTPMethod.Invalid) {
					logger.Debug ("ParseRequestHeaders: invalid request-line: " + line);
					BadRequest ();
				}
				if (!requestLineParts [2].Equals ("HTTP/1.1") && !requestLineParts [2].Equals ("HTTP/1.0")) {
					logger.Debug ("ParseRequestHeaders: invalid request-line: " + line);
					RequestError (HTTPStatus.HTTP_VERSION_IS_NOT_SUPPORTED);
				}
				uri = requestLineParts [1];
				// Without upnp, an unusual request target is accepted here and left to the URI
				// checks made by the caller.
				if (!uri.StartsWith("/") && !IsAcceptableScheme(uri) && !uri.Equals("*")) {
					if (upnp) {
						logger.Debug ("ParseRequestHeaders: invalid request-line: " + line);
						BadRequest ();
					}
				}
				part++;
			} else { // headers
				// the line should be empty after all headers
				if (line.Length == 0) {
					if (part == 0) {
						logger.Debug ("ParseRequestHeaders: empty request-line");
						BadRequest ();
					}
					break;
				} else if (line [0] != ' ' && line[0] != '\t') { // header-line
					if (name != null && value != null) {
						headers [name] = value;
					}
					if (!ParseHeaderLine (line, out name, out value)) {
						logger.Debug ("ParseRequestHeaders: invalid header line: " + line);
						BadRequest ();
					}
				} else { // continue of line
					if (name == null || value == null) {
						logger.Debug ("ParseRequestHeaders: invalid header line: " + line);
						BadRequest ();
					}
					// A folded line is appended with its leading space or tab kept. For example,
					// "X: a" followed by " b" gives the value "a b".
					value += line;
				}
				part++;
			}
		}
		// Reached when the stream ended before a complete request-line was read.
		if (uri == null || method == HTTPMethod.Invalid) {
			if (line != null) {
				logger.Debug ("ParseRequestHeaders: invalid request-line: " + line);
			}
			BadRequest ();
		}
		if (name != null && value != null) {
			headers [name] = value;
		}
		// Host header should be in requests of HTTP/1.1, but not in HTTP/1.0
		if (!headers.ContainsKey ("host") && uri.StartsWith("/")) {
			BadRequest ();
		}
		if (headers.ContainsKey ("host")) {
			var host = headers ["host"];
			if (!uri.StartsWith ("/") && !uri.Equals ("*")) {
				if(upnp) {
					BadRequest ();
				}
			}
			uri = "http://" + host + uri;
		}
		if (debugRequests) {
			logger.Debug ("ParseHeaders: success");
		}
	}

	/// <summary>
	/// Reads the body as a sequence of parts separated by "--" + boundary. Plain fields are stored
	/// in parms under their form name, and file parts are copied to fileSt when one is open or
	/// skipped otherwise. A body with no stored field is answered with 400.
	/// </summary>
	public void ParseMultipartFormData(Uri uri, IPEndPoint remoteAddress, long contentLength, Stream st, string boundary, Dictionary<string, string> parms) {
		int partLen = 0;
		string name = null;
		string value = null;
		string contenttype = null;
		string filename = null;
		FileStream fileSt = null;
		// the body ends at Content-Length: what follows the closing boundary is read up to there, no further
		StreamSplitter splitter = new StreamSplitter(contentLength != -1 ? new ContentLengthStream (st, null, false, contentLength) : st, ENCODING);
		string line;
		// The first line must be exactly "--" + boundary; any preamble text is refused.
		splitter.ReadUntil (CRLF, out line);
		if (!line.Equals ("--" + boundary)) {
			logger.Error ("ParseMultipartFormData: expected boundary, but received: " + line);
			BadRequest ();
		}
		// Each pass reads one part's headers and its content up to the next CRLF--boundary.
		while (contentLength == -1 || partLen < contentLength) {
			ParsePartHeaders (splitter, out name, out filename, out contenttype);
			if (filename != null) {
				if (fileSt != null) {
					try {
						splitter.TransferUntil (fileSt, CRLF + "--" + boundary);
					} finally {
						fileSt.Close ();
					}
				} else {
					splitter.SkilUntil (CRLF + "--" + boundary);
				}
			} else if (name != null) {
				splitter.ReadUntil (CRLF + "--" + boundary, out value);
				parms [name] = value;
			}
			// The two characters after a boundary decide what follows: "--" marks the closing
			// boundary, CRLF starts another part, and anything else, or the end of the stream, is
			// a 400.
			string afterBoundary = splitter.Read (2);
			if (afterBoundary == null) {
				logger.Error ("ParseMultipartFormData: truncated data, -- is not found");
				BadRequest();
			}
			if (afterBoundary.Equals ("--")) { // end boundary?
				break;
			}
			if (!afterBoundary.Equals (CRLF)) {
				logger.Error ("ParseMultipartFormData: invalid data after boundary: " + afterBoundary);
				BadRequest();
			}
		}

		if (contentLength != -1) {
			splitter.ReadAll (); // CRLF or more after the closing boundary
		}
		if(parms.Count == 0) {
			BadRequest();
		}
	}

	/// <summary>
	/// Reads part header lines up to the empty line and keeps only Content-Disposition and
	/// Content-Type; outputs stay null for headers not present.
	/// </summary>
	private void ParsePartHeaders(StreamSplitter splitter, out string name, out string filename, out string contenttype) {

		name = filename = contenttype = null;

		string line;
		string headerName = null, headerValue = null;
		while (splitter.ReadUntil (CRLF, out line)) {
			if (line.Length == 0) {
				return;
			}
			if (!ParseHeaderLine (line, out headerName, out headerValue)) {
				logger.Debug ("Invalid part header line: " + line);
				BadRequest ();
			} 
			if (headerName.Equals ("content-disposition", StringComparison.InvariantCultureIgnoreCase)) {
				ParseContentDisposition (headerValue, out name, out filename);
			} else if (headerName.Equals ("content-type", StringComparison.InvariantCultureIgnoreCase)) {
				contenttype = headerValue;
			}
			
		}
	}

	/// <summary>
	/// Splits on ';' and strips one quote from each end of a value. For example, `form-data;
	/// name="a"; filename="b.txt"` gives name "a" and filename "b.txt". Parameter names are matched
	/// case-sensitively.
	/// </summary>
	private void ParseContentDisposition(string line, out string name, out string filename) {
		name = null;
		filename = null;
		var parts = line.Split (';');
		foreach (var part in parts) {
			var s = part.Trim ();
			int pos = s.IndexOf ('=');
			if (pos > 0) {
				var n = s.Substring (0, pos);
				var v = s.Substring (pos + 1);
				if (v.StartsWith ("\"")) {
					v = v.Substring (1);
				}
				if (v.EndsWith ("\"")) {
					v = v.Substring (0, v.Length - 1);
				}
				if (n.Equals ("name")) {
					name = v;
				} else if (n.Equals ("filename")) {
					filename = v;
				}
			}
		}
	}


	/// <summary>
	/// Keyed by GetUploadId. It is shared across worker threads, so every access takes a lock on
	/// it, and Stop clears it.
	/// </summary>
	private Dictionary<string, Upload> uploads = new Dictionary<string, Upload>();

	// Upload represents single file uploaded to the server, the file is uploaded in several portions
	private class Upload {
		/// <summary>
		/// Each Upload runs one worker thread at a time, and that thread handles queued writes in
		/// order. Write adds a request to the queue, closes the stream of the write in progress so
		/// that it stops, then blocks until its own write is done.
		/// </summary>
		private Thread thread;
		private ThreadStart work;
		private bool running; // under writeOps lock: false once the thread has found no write left
		private IUploadHandler uploadHandler;
		private FileStream fileSt;

		private long position;

		/// <summary>
		/// One queued PUT body. status stays null when the write was cut off by a newer request,
		/// and the caller then answers nothing.
		/// </summary>
		class WriteOp {
			internal HTTPServerRequest request;
			internal UploadRequest uploadRequest;
			internal HTTPStatus? status; // null if no final http status
		}
		private Object startLock = new Object();
		private Object writeOpLock = new Object();
		private WriteOp currentWriteOp;
		private List<WriteOp> writeOps = new List<WriteOp> ();

		public Upload(IUploadHandler uploadHandler, FileStream fileSt) {
			this.uploadHandler = uploadHandler;
			this.fileSt = fileSt;
			// Loops until HasWriteOps finds the queue empty. Each op is taken from the head under
			// the queue lock and becomes currentWriteOp so that it can be cancelled. Its waiter is
			// pulsed in every outcome.
			work = () => {
				while(HasWriteOps()) {
					WriteOp writeOp = null;
					lock(writeOps) {
						writeOp = writeOps[0];
						writeOps.RemoveAt(0);
					}
					try {
						lock(writeOpLock) {
							currentWriteOp = writeOp;
						}
						HandleWriteOp(writeOp);;
					} catch (Exception e) {
						// e.g. the file of a finished upload is closed: the write fails, the process goes on
						uploadHandler.RequestError(writeOp.uploadRequest, e);
						// Overwrites any status HandleWriteOp had set before the failure.
						writeOp.status = HTTPStatus.INTERNAL_ERROR;
					} finally {
						lock(writeOpLock) {
							currentWriteOp = null;
						}
						lock(writeOp) {
							Monitor.Pulse(writeOp);
						}
					}

				}
			};
			thread = new Thread (work);
			thread.IsBackground = true;
		}

		/// <summary>
		/// Blocks the calling connection thread until the worker has finished this op. The return
		/// value is the HTTP status to answer with, or null when nothing should be answered.
		/// </summary>
		public HTTPStatus? Write(HTTPServerRequest request, UploadRequest uploadRequest) {
			WriteOp writeOp = new WriteOp () { request = request, uploadRequest = uploadRequest };
			// held from the start, so that the write thread's Pulse can't come before the Wait
			lock(writeOp) {
				lock (writeOps) {
					writeOps.Add (writeOp);
				}
				// A newer portion from the client replaces any write still reading an older
				// request.
				CancelCurrentWriteOp ();
				StartWriteOp ();
				Monitor.Wait(writeOp);
			}
			return writeOp.status;
		}

		public long GetPosition() {
			return position;
		}

		/// <summary>
		/// running and the queue are checked under the same lock as in HasWriteOps. So a new op is
		/// either seen by the thread still looping, or a new thread is started for it.
		/// </summary>
		private void StartWriteOp() {
			lock (writeOps) {
				if (running) {
					return;
				}
				running = true;
				// A Thread object can be started only once, so after its first run it is replaced.
				if ((thread.ThreadState & ThreadState.Unstarted) == 0) {
					// the thread has ended with the queue empty: a later write needs a new one
					thread = new Thread (work);
					thread.IsBackground = true;
				}
				thread.Start ();
			}
		}

		/// <summary>
		/// Closing the request stream makes the worker's pending Read throw
		/// ObjectDisposedException, which ends that write with a null status.
		/// </summary>
		private void CancelCurrentWriteOp() {
			lock(writeOpLock) {
				if (currentWriteOp != null) {
					try {
						currentWriteOp.request.Stream.Close();
					} catch (Exception) {
					}
				}
			}
		}

		/// <summary>
		/// Sets running to false exactly when the worker is about to exit, under the lock that
		/// StartWriteOp checks.
		/// </summary>
		private bool HasWriteOps() {
			lock (writeOps) {
				running = writeOps.Count != 0;
				return running;
			}
		}

		/// <summary>
		/// Without Content-Range, the whole body is written from offset 0. With it, the range must
		/// end at the full size, which must equal Content-Length. For example, Start 100, Count 100
		/// needs FullSize 200 and Content-Length 200, and then 100 bytes are read. Writing must
		/// also not start past the current end of the file.
		/// </summary>
		private void HandleWriteOp(WriteOp writeOp) {
			long contentLength = writeOp.request.ContentLength;
			long fileOffset = 0;
			ContentRange range = writeOp.request.ContentRange;
			if (range != null) {
				// check ContentRange
				contentLength = range.Count;
				fileOffset = range.Start;
				if (range.FullSize != range.Start + range.Count) {
					logger.Debug ("HandlePUT: invalid Content-Range " + range.Format ());
					writeOp.status = HTTPStatus.BAD_REQUEST;
					return;
				}
				if (writeOp.request.ContentLength != range.Start + range.Count) {
					logger.Debug ("HandlePUT: invalid Content-Range " + range.Format () + ", Content-Length " + writeOp.request.ContentLength);
					writeOp.status = HTTPStatus.BAD_REQUEST;
					return;
				}
				if (range.Start < 0 || range.Count < 0 || range.Start > fileSt.Length) {
					logger.Debug ("HandlePUT: Content-Range " + range.Format () + " is out of file bounds, file length " + fileSt.Length);
					writeOp.status = HTTPStatus.BAD_REQUEST;
					return;
				}
				fileSt.Seek (range.Start, SeekOrigin.Begin);
			}
			// what lies after the write's start is from an older file or an older attempt
			fileSt.SetLength (fileOffset);
			// position counts bytes in the file, so it is compared below with the request's
			// Content-Length, the full file size.
			this.position = fileOffset;
			logger.Debug ("HandlePUT: " + writeOp.uploadRequest);
			var buffer = new byte[RECEIVE_BUFFER_SIZE];
			int read;
			long remaining = contentLength;
			try {
				while (remaining > 0) {
					try {
						// A read of zero or fewer bytes means the client stopped sending; the
						// portion received so far is kept.
						if ((read = writeOp.request.Stream.Read (buffer, 0, (int)Math.Min(buffer.Length, remaining))) <= 0) {
							break;
						}
					} catch (ObjectDisposedException) {
						// the stream is closed when a newer request cancels this write
						return;
					}
					this.position += read;
					remaining -= read;
					uploadHandler.RequestProgress (writeOp.uploadRequest, read, this.position);
					if (this.position > writeOp.request.ContentLength) {
						logger.Warn ("HandlePUT: position > Content-Length: " + position + " " + writeOp.request.ContentLength + (writeOp.request.ContentRange != null ? " " + writeOp.request.ContentRange.Format() : ""));
					}
					fileSt.Write (buffer, 0, read);
				}

				// For example, with Content-Length 500 and only 300 bytes sent, the result is 206
				// and the upload can be resumed. With all 500 bytes the result is 201 and
				// FileReceived is called.
				if (this.position == writeOp.request.ContentLength) {
					logger.Debug ("HandlePUT: file " + writeOp.request.Uri + " is received. " + this.position + " bytes");
					uploadHandler.FileReceived (writeOp.uploadRequest);
					writeOp.status = HTTPStatus.CREATED;
				} else {
					logger.Debug ("HandlePUT: file part " + writeOp.request.Uri + " is received. " + this.position + " bytes");
					writeOp.status = HTTPStatus.PARTIAL_CONTENT;
				}
				// Called after every portion that is handled without error, whether or not the
				// file is complete.
				uploadHandler.CloseFile (writeOp.uploadRequest, fileSt);
			} catch (Exception e) {
				uploadHandler.RequestError (writeOp.uploadRequest, e);
				writeOp.status = HTTPStatus.INTERNAL_ERROR;
			}
		}
	}

	/// <summary>
	/// The result says whether the connection may stay open, as far as the upload is concerned.
	/// false is returned when no response was written, or for the 403 probe answer.
	/// </summary>
	private bool HandlePUT(HTTPServerRequest request, HTTPServerResponse response) {
		if (request.ContentLength == -1) {
			response.Write (HTTPStatus.LENGTH_REQUIRED, "text/plain", "Content-length is required");
			return true;
		}
		if (UploadHandler == null) {
			logger.Debug ("HandlePUT: no UploadHandler, rejecting upload");
			response.Write (HTTPStatus.FORBIDDEN);
			return true;
		}
		// The local path without its leading '/' is the file name handed to the upload handler.
		string fileName = request.Uri.LocalPath.Substring (1);
		UploadRequest uploadRequest = new UploadRequest (request.RemoteAddress, request.Uri, HTTPMethod.PUT, fileName, request.ContentType, request.ContentLength);
		ContentRange range = request.ContentRange;
		// The client's IP address joined with the full request URI, so the same file from the same
		// host continues the same Upload.
		string uploadId = GetUploadId (uploadRequest);
		Upload upload;
		// The table lock is held across AcceptFile and StoreFile, so two connections can't both
		// create an Upload for the same id.
		lock (uploads) {
			if (uploads.ContainsKey (uploadId)) {
				// the upload is in progress, we don't call AcceptFile in this case
				upload = uploads [uploadId];
			} else {
				// new file upload, check if the file has been uploaded earlier
				if (range != null && range.FullSize == -1) {
					// Content-Range PUT request for a new file: return Range header with offset
					if (IsUploadCancelled (uploadRequest)) {
						response.Write (HTTPStatus.FORBIDDEN);
						return false;
					} else {
						// it could be a file from earlier upload by retaining incomplete file
						long offset = UploadHandler.GetUploadedSize (uploadRequest);
						long end = offset - 1;
						if (end < 0) {
							end = 0;
						}
						// Tells the client which bytes are already stored. For example, 1000
						// stored bytes give "bytes=0-999", and 0 bytes give "bytes=0-0".
						response.AddHeader ("range", "bytes=0-" + end);
						response.Write (HTTPStatus.PERMANENT_REDIRECT, null, null);
						return true;
					}
				}
				// Only CREATED or OK lets the upload go on; any other status from the handler is
				// sent back as the answer.
				HTTPStatus status = UploadHandler.AcceptFile (uploadRequest);
				if (status != HTTPStatus.CREATED && status != HTTPStatus.OK) {
					logger.Debug ("HandlePUT: file is not accepted " + status);
					response.Write (status);
					return true;
				}
				FileStream fileSt = UploadHandler.StoreFile (uploadRequest);
				if (fileSt == null) {
					logger.Debug ("HandlePUT: upload is not accepted " + status);
					response.Write (status);
					return true;
				}
				upload = new Upload (UploadHandler, fileSt);
				uploads [uploadId] = upload;
				// continue Content-Range PUT processing below
			}
			// A Content-Range request with an unknown full size is a status probe: the position is
			// reported and no body is read.
			if (range != null && range.FullSize == -1) {
				// upload is in progress: return Range header with offset
				long offset = upload.GetPosition ();
				response.AddHeader ("range", "bytes=0-" + Math.Max (offset - 1, 0));
				response.Write (HTTPStatus.PERMANENT_REDIRECT, null, null);
				return true;
			}
		}
		// Runs outside the table lock, so other uploads and probes are not blocked while this body
		// is received.
		HTTPStatus? writeStatus = upload.Write (request, uploadRequest);
		if (writeStatus != null) {
			// the upload is left before its answer, which can't be written once the client has cut the connection
			lock (uploads) {
				uploads.Remove (uploadId);
			}
			response.Write (writeStatus.Value);
			return true;
		} else {
			// A cancelled write produces no answer, and the connection is closed.
			return false;
		}
	}

	private bool IsUploadCancelled(UploadRequest uploadRequest) {
		return true;
	}

	public static string GetUploadId(UploadRequest uploadRequest) {
		return uploadRequest.RemoteAddress.Address.ToString() + uploadRequest.Uri.ToString();
	}

	/// <summary>
	/// Throws; a call to it never returns, and the catch block in ProcessRequest turns it into a
	/// response.
	/// </summary>
	private static void BadRequest() {
		RequestError (HTTPStatus.BAD_REQUEST);
	}

	private static void RequestError(HTTPStatus status) {
		throw new RequestException (status);
	}

	/// <summary>
	/// Splits at the first ':' only, so a value may itself contain colons. For example, "Host:
	/// h:80" gives the name "Host" and the value "h:80".
	/// </summary>
	private static bool ParseHeaderLine(string line, out string name, out string value) {
		name = null;
		value = null;
		int index = line.IndexOf (':');
		if (index == -1) {
			return false;
		}
		name = line.Substring (0, index).Trim ();
		value = line.Substring (index + 1).TrimStart ();
		return true;
	}

	private static bool IsAcceptableScheme(string uri) {
		String uriLower = uri.ToLower ();
		return uriLower.StartsWith ("http://") || uriLower.StartsWith ("https://");
	}

}

}
