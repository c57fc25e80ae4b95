/*
 * Exception carrying only a message, distinguished solely by type.
 */
using System;
namespace CALSARIX.Security
{
    public class ServiceWaitException : Exception
    {
        public ServiceWaitException(String msg) : base(msg)
        {
        }
    }
}
