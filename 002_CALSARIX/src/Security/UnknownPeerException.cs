/*
 * Exception type that carries only a message and is raised for peers that cannot be identified.
 */
using System;

namespace CALSARIX.Security
{
    class UnknownPeerException : Exception
    {
        public UnknownPeerException(string msg)
            : base(msg)
        {
        }
    }
}
