/*
 * Contract with one method, IsValid, which reports whether buffered StringBuilder text passes a
 * check.
 */
using System.Text;

namespace CALSARIX {
	public interface IStreamDataValidator {
		bool IsValid(StringBuilder buf);
	}
}
