/*
 * Declares an exception type that carries an optional message and adds no other data or behaviour.
 */
using System;
using log4net;
using CALSARIX;

using CALSARIX.Webdav;
using CALSARIX.Security.Protocol;

namespace CALSARIX.Security
{
	public class AlreadyPairedException : Exception
	{
		public AlreadyPairedException()
		{
		}

		public AlreadyPairedException(string msg) : base(msg)
		{

		}
	}
}
