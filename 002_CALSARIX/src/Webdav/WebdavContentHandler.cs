using System.IO;

namespace CALSARIX.Webdav
{
    /// <summary>
    /// Embedded handler base class to tell WebdavServer how to process a request.
    /// </summary>
    public abstract class WebdavContentHandler : IUploadHandler
    {
        private string endpoint;
        /// <summary>
        /// Returns whether a file should be accepted based on information given
        /// in the request header.
        /// </summary>
        public abstract HTTPStatus AcceptFile(UploadRequest uploadRequest);
        /// <summary>
        /// Returns the <code>FileStream</code> where to write the incoming data to.
        /// </summary>
        public abstract FileStream StoreFile(UploadRequest uploadRequest);
        /// <summary>
        /// Called when the incoming data was written to the <code>FileStream</code>
        /// and should be closed.
        /// </summary>
        public abstract void CloseFile(UploadRequest uploadRequest, FileStream fileSt);
        /// <summary>
        /// Returns the number of bytes already transferred for this upload request.
        /// This method is called if the connection to the source gets lost and
        /// the content handler should decide whether to resume the transfer.
        /// </summary>
        public abstract long GetUploadedSize(UploadRequest uploadRequest);
        /// <summary>
        /// Called when the given upload request was received completely.
        /// </summary>
        public abstract void FileReceived(UploadRequest uploadRequest);
        /// <summary>
        /// Called when an unrecoverable error occurred during receiving an
        /// upload request.
        /// </summary>
        public abstract void RequestError(UploadRequest uploadRequest, System.Exception e);
        /// <summary>
        /// Reports the progress of the current file transfer.
        /// </summary>
        /// <param name="uploadRequest"></param>
        /// <param name="delta">the number of bytes transferred since the last report</param>
        /// <param name="count">the number of bytes transferred since the beginning of the transfer</param>
        public abstract void RequestProgress(UploadRequest uploadRequest, long delta, long count);

        public virtual void POST(HTTPServerRequest request, HTTPServerResponse response)
        {
            response.MethodNotAllowed(HTTPMethod.POST);
        }

        public virtual void GET(HTTPServerRequest request, HTTPServerResponse response)
        {
            response.MethodNotAllowed(HTTPMethod.GET);
        }

        public virtual void MKCOL(HTTPServerRequest request, HTTPServerResponse response)
        {
            response.MethodNotAllowed(HTTPMethod.MKCOL);
        }

        public virtual void PROPFIND(HTTPServerRequest request, HTTPServerResponse response)
        {
            response.MethodNotAllowed(HTTPMethod.PROPFIND);
        }

        public virtual void DELETE(HTTPServerRequest request, HTTPServerResponse response)
        {
            response.MethodNotAllowed(HTTPMethod.DELETE);
        }

        public virtual void PROPPATCH(HTTPServerRequest request, HTTPServerResponse response)
        {
            response.MethodNotAllowed(HTTPMethod.PROPPATCH);
        }

        public virtual void COPY(HTTPServerRequest request, HTTPServerResponse response)
        {
            response.MethodNotAllowed(HTTPMethod.COPY);
        }

        public virtual void MOVE(HTTPServerRequest request, HTTPServerResponse response)
        {
            response.MethodNotAllowed(HTTPMethod.MOVE);
        }

        public virtual void AddOptions(HTTPServerResponse response)
        {
        }

        public string Endpoint
        {
            get
            {
                return endpoint;
            }
            set
            {
                string old = endpoint;
                this.endpoint = value;
                if ((old != null && !old.Equals(endpoint)) || (old == null && endpoint != null))
                {
                    EndpointChanged();
                }
            }
        }

        public System.Uri Uri
        {
            get;
            set;
        }

        public virtual void Start()
        {
        }

        public virtual void Stop()
        {
        }

        protected virtual void EndpointChanged()
        {
        }

        protected string RemoveEndpointFromPath(string path)
        {
            string endpoint = this.Endpoint;
            if (endpoint.Length > 0)
            {
                if (path.Length < (1 + endpoint.Length))
                {
                    return null;
                }
                path = path.Substring(1 + endpoint.Length);
            }

            if (path.Length == 0)
            {
                return null;
            }
            return path;
        }
    }
}
