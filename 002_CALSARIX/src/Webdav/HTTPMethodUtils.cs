using System;
using System.Collections.Generic;
using System.Linq;

namespace CALSARIX.Webdav
{
	/// <summary>
	/// Util class for converting <see cref="HTTPMethod"/> to it's string name
	/// </summary>
	public abstract class HTTPMethodUtils
	{
		private static readonly Dictionary<string, HTTPMethod> methods = new Dictionary<string, HTTPMethod>();

		static HTTPMethodUtils() {
			methods ["OPTIONS"] = HTTPMethod.OPTIONS;
			methods ["GET"] = HTTPMethod.GET;
			methods ["PUT"] = HTTPMethod.PUT;
			methods ["POST"] = HTTPMethod.POST;
			methods ["DELETE"] = HTTPMethod.DELETE;
			methods ["HEAD"] = HTTPMethod.HEAD;
			methods ["PROPFIND"] = HTTPMethod.PROPFIND;
			methods ["PROPPATCH"] = HTTPMethod.PROPPATCH;
			methods ["REPORT"] = HTTPMethod.REPORT;
			methods ["MKCOL"] = HTTPMethod.MKCOL;
			methods ["COPY"] = HTTPMethod.COPY;
			methods ["MOVE"] = HTTPMethod.MOVE;
			methods ["LOCK"] = HTTPMethod.LOCK;
			methods ["UNLOCK"] = HTTPMethod.UNLOCK;
			methods ["NOTIFY"] = HTTPMethod.NOTIFY;
			methods ["M-SEARCH"] = HTTPMethod.M_SEARCH;
		}

		/// <summary>
		/// Gets the http method by name
		/// </summary>
		/// <returns>The method by name.</returns>
		/// <param name="name">Http method name.</param>
		public static HTTPMethod GetMethodByName(string name) {
			if (!methods.ContainsKey (name)) {
				return HTTPMethod.Invalid;
			}
			return methods [name];
		}

		/// <summary>
		/// Gets the method name.
		/// </summary>
		/// <returns>The method name.</returns>
		/// <param name="method">Http method</param>
		public static string GetMethodName(HTTPMethod method) {
			string name = Enum.GetName(typeof(HTTPMethod), method);
			if (name.Equals("M_SEARCH")) {
				return "M-SEARCH";
			}
			return name;
		}

		/// <summary>
		/// Gets the method names.
		/// </summary>
		/// <returns>The method names.</returns>
		public static string[] GetMethodNames() {
			return methods.Keys.ToArray();
		}
	}
}
