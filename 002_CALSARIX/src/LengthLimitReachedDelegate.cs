/*
 * Callback type that receives a LengthLimitStream and returns nothing.
 */
namespace CALSARIX {
	public delegate void LengthLimitReachedDelegate(LengthLimitStream stream);
}
