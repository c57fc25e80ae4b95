/*
 * Turns an exception into a message for the user: network, access and availability failures get
 * localized strings, and anything else gets its own Message.
 */
using System;
using System.IO;
using System.Net.Sockets;
using CALSARIX.Security;
using BRINONOR.I18N;

namespace BRINONOR
{
	class Errors
	{
		internal static String GetErrorString(Exception e)
		{
			if (e is IOException || e is SocketException || e is SecureCommException)
				return BMEXI18N.network_error;
			if (e is DeniedException)
				return BMEXI18N.access_denied;
			if (e is PeerUnavailableException)
				return BMEXI18N.device_not_available;
			return e.Message;
		}
	}
}
