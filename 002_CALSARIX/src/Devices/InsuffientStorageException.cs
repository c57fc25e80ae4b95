using System.IO;

namespace CALSARIX.Devices
{
    /// <summary>
    /// The remote device has no room for the file (HTTP 507).
    /// </summary>
    public class InsuffientStorageException : IOException
    {
        public InsuffientStorageException(string msg) : base(msg)
        {
        }
    }
}
