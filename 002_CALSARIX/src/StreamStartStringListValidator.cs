using System.Text;

namespace CALSARIX
{
    /// <summary>
    /// Accepts data that starts with one of the given strings (e.g. HTTP method names) and fails
    /// as soon as the data can no longer start with any of them. Once the start is accepted,
    /// all further data is valid.
    /// </summary>
    public class StreamStartStringListValidator : IStreamDataValidator
    {
        private string[] strings;
        private bool started;

        public StreamStartStringListValidator(string[] strings)
        {
            this.strings = strings;
        }

        public bool IsValid(StringBuilder buf)
        {
            if (started) return true;
            foreach (string s in strings)
            {
                int len = System.Math.Min(s.Length, buf.Length);
                if (Utils.Substring(buf, 0, len).Equals(s.Substring(0, len)))
                {
                    started = (len == s.Length);
                    return true;
                }
            }
            return false;
        }
    }
}
