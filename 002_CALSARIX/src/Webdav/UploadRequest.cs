/*
 * Describes one incoming upload: remote address, URI, method, file name, content type and length,
 * plus metadata carried in the URI's query string. EncodeMetadata and DecodeMetadata are the two
 * halves of that query format: key=value pairs joined by '&', each part passed through the
 * HTTPUtils URI-path coding. The sender builds the query with EncodeMetadata, and this constructor
 * reads it back with DecodeMetadata.
 */
using System;
using System.Net;
using System.Text;
using System.Collections.Generic;
using CALSARIX.Security;

namespace CALSARIX.Webdav
{
	public class UploadRequest
	{
		public UploadRequest(IPEndPoint remoteAddress,
			Uri uri, HTTPMethod method, string fileName,
			string contentType, long contentLength) 
		{
			RemoteAddress = remoteAddress;
			Uri = uri;
			Method = method;
			FileName = fileName;
			ContentType = contentType;
			ContentLength = contentLength;
			// Uri.Query is empty when there is no query, so Metadata stays null in that case and
			// readers must allow for it.
			if (uri.Query != null && uri.Query.Length > 0)
			{
				Metadata = DecodeMetadata(uri.Query);
			}
		}

		public IPEndPoint RemoteAddress { get; private set; }

        public Uri Uri { get; private set; }

        public HTTPMethod Method { get; private set; }
		
		public string FileName { get; private set; }

         public string ContentType { get; private set; }

		public long ContentLength { get; private set; }

        public Dictionary<string, string> Metadata { get; private set; }

		internal void Cancel()
		{
		}

		/// <summary>
		/// For example, {"a": "1", "b": "2"} becomes "a=1&amp;b=2", in dictionary enumeration
		/// order, and an empty dictionary gives "". The counter only places '&amp;' before every
		/// pair except the first.
		/// </summary>
		public static string EncodeMetadata(Dictionary<string, string> metadata)
		{
			StringBuilder b = new StringBuilder();
			int i = 0;
			foreach(string key in metadata.Keys)
			{
				if (i != 0)
				{
					// Use & instead of ';' to avoid stupid server side implicit parse
					b.Append('&');
				}
				b.Append(HTTPUtils.EncodeUriPath(key));
				b.Append('=');
				b.Append(HTTPUtils.EncodeUriPath(metadata[key]));
				i++;
			}
			return b.ToString();
		}

        /// <summary>
        /// Decodes query string to an array of metadata. All nonconforming parameters are silentry ignored.
        /// </summary>
        /// <returns>metadata</returns>
		public static Dictionary<string, string> DecodeMetadata(string query)
		{
            // Uri.Query keeps its leading '?', which is removed here before splitting.
            if (query.StartsWith("?"))
            {
                query = query.Substring(1);
            }

			Dictionary<string, string> metadata = new Dictionary<string, string>();

			string[] paramPairs = query.Split(new char[] { '&' });
			foreach(string pair in paramPairs)
			{
				// A piece is kept only if it splits into exactly two parts: "a=1" is kept, while
				// "flag", "a=b=c" and the empty piece from an empty query are dropped. When a key
				// repeats, the later value wins.
				string[] paramValue = pair.Split(new char[] { '=' });
				if (paramValue.Length == 2)
				{
                    string param = paramValue[0];
                    string value = paramValue[1];
					param = HTTPUtils.DecodeUriPath(param);
					value = HTTPUtils.DecodeUriPath(value);
					metadata[param] = value;
				}
			}
			return metadata;
		}

		public override string ToString() {
			return "UploadRequest [remoteAddress=" + RemoteAddress 
				+ ", uri=" + Uri + ", method=" + Method
				+ ", fileName=" + FileName + ", contentType=" + ContentType
				+ ", contentLength=" + ContentLength
				+ ", metadata=" + Utils.PrintDictionary(Metadata) + "]";
		}
	}
}
