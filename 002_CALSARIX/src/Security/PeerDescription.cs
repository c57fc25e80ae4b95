using System;
using System.Collections.Generic;
using System.Text;
using CALSARIX.Security.Protocol;

namespace CALSARIX.Security
{
    /// <summary>
    /// Describes a local peer to others (the reply to an Info request): its name and
    /// named values such as "type", one "key=value" line each, the name first.
    /// </summary>
    public class PeerDescription
    {
        private const string NAME = "name";

        private Dictionary<string, string> values = new Dictionary<string, string>();

        public string Name
        {
            get { return GetValue(NAME); }
            set { values[NAME] = value; }
        }

        public void SetValue(string key, string value)
        {
            values[key] = value;
        }

        private string GetValue(string key)
        {
            return values.ContainsKey(key) ? values[key] : null;
        }

        public string Format()
        {
            StringBuilder buf = new StringBuilder();
            buf.Append(NAME).Append('=').Append(Name).Append(SecurityRequest.SEQ_CRLF);
            foreach (KeyValuePair<string, string> entry in values)
            {
                if (!entry.Key.Equals(NAME))
                {
                    buf.Append(entry.Key).Append('=').Append(entry.Value).Append(SecurityRequest.SEQ_CRLF);
                }
            }
            return buf.ToString();
        }

        /// <summary>
        /// Reads what Format wrote; null when the text is unreadable or has no name.
        /// </summary>
        public static PeerDescription Parse(string data)
        {
            if (data == null)
            {
                return null;
            }
            PeerDescription description = new PeerDescription();
            foreach (string line in data.Split(new string[] { SecurityRequest.SEQ_CRLF }, StringSplitOptions.RemoveEmptyEntries))
            {
                int pos = line.IndexOf('=');
                if (pos <= 0)
                {
                    return null;
                }
                description.SetValue(line.Substring(0, pos), line.Substring(pos + 1));
            }
            return description.Name != null ? description : null;
        }
    }
}
