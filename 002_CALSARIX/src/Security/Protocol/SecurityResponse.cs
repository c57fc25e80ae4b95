/*
 * Immutable outcome of a security request with optional text data; the one-argument constructor
 * leaves Data null, which HTTPTransport then writes as a bare result line with no CRLF.
 */
namespace CALSARIX.Security.Protocol
{
    public class SecurityResponse
    {
        public SecurityResponse(SecurityResponseResult result)
            : this(result, null)
        {
        }

        public SecurityResponse(SecurityResponseResult result, string data)
        {
            this.Result = result;
            this.Data = data;
        }

        public SecurityResponseResult Result
        {
            get;
            private set;
        }

        public string Data
        {
            get;
            private set;
        }

        public override string ToString()
        {
            return "SecurityResponse [result=" + this.Result + ", data=" + this.Data + "]";
        }
    }
}
