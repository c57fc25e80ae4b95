using System;
using System.Xml;

namespace BRINONOR
{
    /// <summary>
    /// An update offered by update.xml: its version, the installer's address and the installer's
    /// SHA-256 hash (lower-case hex, as CALSARIX.Utils.ComputeHash gives it).
    /// </summary>
    internal class Update
    {
        internal Update(Version version, String url, String hash)
        {
            Version = version;
            Url = url;
            Hash = hash;
        }

        public Version Version { get; private set; }

        public String Url { get; private set; }

        public String Hash { get; private set; }

        /// <summary>
        /// True when this update is newer than productVersion; a "+..." suffix there is ignored,
        /// and a missing part counts as 0 (1.0.0 is 1.0.0.0).
        /// </summary>
        public bool IsUpdateNeeded(String productVersion)
        {
            return Full(Version).CompareTo(Full(new Version(productVersion.Split('+')[0]))) > 0;
        }

        private static Version Full(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }
    }

    /// <summary>
    /// Reads update.xml:
    /// &lt;update&gt;&lt;version&gt;1.2.0.0&lt;/version&gt;&lt;url&gt;http://.../setup.exe&lt;/url&gt;&lt;hash&gt;...&lt;/hash&gt;&lt;/update&gt;
    /// </summary>
    internal static class UpdateXml
    {
        private const String UPDATE = "update";
        private const String VERSION = "version";
        private const String URL = "url";
        private const String HASH = "hash";

        /// <summary>
        /// The update described by xml, or null when xml is not a valid update.xml.
        /// </summary>
        public static Update Parse(String xml)
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xml);
                if (!doc.DocumentElement.Name.Equals(UPDATE))
                    return null;
                String version = XMLUtils.LoadValue((XmlNode)doc.DocumentElement, VERSION);
                String url = XMLUtils.LoadValue((XmlNode)doc.DocumentElement, URL);
                String hash = XMLUtils.LoadValue((XmlNode)doc.DocumentElement, HASH);
                if (version == null || url == null || hash == null)
                    return null;
                return new Update(new Version(version), url, hash);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
