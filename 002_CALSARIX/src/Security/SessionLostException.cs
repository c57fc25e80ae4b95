/*
 * An exception type that carries only a message, with no inner exception.
 */
using System;

namespace CALSARIX
{
    namespace Security
    {
        public class SessionLostException : Exception
        {
            public SessionLostException(string msg) : base(msg)
            {
            }
        }
    }
}
