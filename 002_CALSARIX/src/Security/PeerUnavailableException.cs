/*
 * Plain exception type, told apart only by its class.
 */
using System;
namespace CALSARIX.Security
{
    public class PeerUnavailableException : Exception
    {
        public PeerUnavailableException(String msg) : base(msg)
        {
        }
    }
}
