using System.IO;

namespace CALSARIX.Webdav
{
    public abstract class WebdavContentHandler : IUploadHandler
    {
        private string endpoint;
        public abstract HTTPStatus AcceptFile(UploadRequest uploadRequest);
        public abstract FileStream StoreFile(UploadRequest uploadRequest);
        public abstract void CloseFile(UploadRequest uploadRequest, FileStream fileSt);
        public abstract long GetUploadedSize(UploadRequest uploadRequest);
        public abstract void FileReceived(UploadRequest uploadRequest);
        public abstract void RequestError(UploadRequest uploadRequest, System.Exception e);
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
