/*
 * Exception type with one constructor, which takes a message string.
 */
using System;

namespace CALSARIX.Security {
	public class SecureCommException : Exception {
		public SecureCommException(string msg) : base(msg) {
		}
	}
}
