/*
 * Exception signalling an invalid password, with or without a message.
 */
using System;

namespace CALSARIX.Security
{
    public class InvalidPasswordException : Exception
    {
        public InvalidPasswordException()
		    : base()
	    {
	    }

        public InvalidPasswordException(string msg)
		    : base(msg)
	    {
	    }
    }
}
