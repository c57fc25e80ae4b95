/*
 * WebDAV server types: a progress callback, a request handler signature, PROPFIND modes, and two
 * internal hooks for observing connections and adding request headers.
 */
using System;
using System.Collections.Generic;


namespace CALSARIX.Webdav
{
	public delegate void HTTPProgressDelegate(long sent, long total);
	public delegate void HandleRequestDelegate(HTTPServerRequest request, HTTPServerResponse response);

	interface IHTTPConnectionMonitor
	{
		void Request(Uri uri, HTTPMethod method, Dictionary<string, string> headers, System.Net.IPEndPoint remoteAddress);
		void Finished(System.Net.IPEndPoint socketAddress);
	}

	public enum PropfindType
	{
		Allprop,
		Propname,
		Prop
	}

	/// <summary>
	/// Like IHTTPConnectionMonitor, this interface has no access modifier, so it is internal by
	/// default.
	/// </summary>
	interface IRequestFilter
	{
		Dictionary<string, string> AddHeaders(string method, Dictionary<string, string> headers);
	}
}
