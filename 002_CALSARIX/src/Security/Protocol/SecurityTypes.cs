/*
 * Enumerations of security protocol request kinds and response outcomes; Invalid sits last, after
 * every real request type.
 */
namespace CALSARIX
{
	namespace Security
	{
		namespace Protocol
		{
			public enum SecurityRequestType
			{
				Info,
				Pair,
				RemovePairing,
				PairConfirm,
				UntrustedSessionOpen,
				SessionOpen,
				SessionClose,
				ServiceOpen,
				ServiceRequest,
				ServiceClose,

				Invalid
			}

			public enum SecurityResponseResult
			{
				Succeeded,
				Pending,
				Denied,
				Error,
			}
		}
	}
}
