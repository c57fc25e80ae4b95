/*
 * Carries a single security-protocol message: a request type plus either text data (optionally
 * with a service token) or a session packet payload. Which of these is present depends on the
 * constructor used, and the private setters keep the values fixed afterwards. GetTypeByName maps a
 * received name back to the enum. ToString renders all fields for logging.
 */
using System.Linq;

namespace CALSARIX.Security.Protocol
{
    public class SecurityRequest
    {
        public const string SEQ_CRLF = "\r\n";

        /// <summary>
        /// With this constructor, ServiceToken and Payload stay null, so HasPayload is false and
        /// ToString omits the token.
        /// </summary>
        public SecurityRequest(SecurityRequestType type, string data)
        {
            this.Type = type;
            this.Data = data;
        }

        public SecurityRequest(SecurityRequestType type, string serviceToken, string data)
        {
            this.Type = type;
            this.ServiceToken = serviceToken;
            this.Data = data;
        }

        /// <summary>
        /// Data stays null here. ToString prints it as empty because string concatenation treats
        /// null as an empty string.
        /// </summary>
        public SecurityRequest(SecurityRequestType type, SessionPacketPayload payload)
        {
            this.Type = type;
            this.Payload = payload;
        }

        public SecurityRequestType Type
        {
            get;
            private set;
        }

        public string Data
        {
            get;
            private set;
        }

        public string ServiceToken
        {
            get;
            private set;
        }

        /// <summary>
        /// This is true only for requests built with the payload constructor and given a non-null
        /// payload.
        /// </summary>
        public bool HasPayload()
        {
            return this.Payload != null;
        }

        public SessionPacketPayload Payload
        {
            get;
            private set;
        }

        public static SecurityRequestType GetTypeByName(string sType)
        {
            // This is a linear scan over every enum value, comparing each member's name with an
            // ordinal, case-sensitive Equals. A name that differs only in letter case does not
            // match.
            foreach (SecurityRequestType value in System.Enum.GetValues(typeof(SecurityRequestType)).Cast<SecurityRequestType>())
            {
                if (System.Enum.GetName(typeof(SecurityRequestType), value).Equals(sType))
                {
                    return value;
                }
            }
            // An unknown name or a null sType ends here, because Equals(null) is false for every
            // member name.
            return SecurityRequestType.Invalid;
        }

        public override string ToString()
        {
            // The service token appears only when it is set. Data and Payload print as empty text
            // when null, for example "SecureRequest [type=X, data=abc, payload=]".
            return 
                "SecureRequest " + 
                "[" +
                "type=" + this.Type + ", " +
                "data=" + this.Data +
                (ServiceToken != null ? ", serviceToken=" + this.ServiceToken : "") + 
                ", payload=" + this.Payload + 
                "]";
        }
    }
}
