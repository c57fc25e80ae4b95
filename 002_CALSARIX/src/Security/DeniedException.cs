/*
 * Message-only exception type with no extra state of its own.
 */
using System;
namespace CALSARIX.Security
{
    public class DeniedException : Exception
    {
        public DeniedException(String msg) : base(msg)
        {
        }
    }
}
