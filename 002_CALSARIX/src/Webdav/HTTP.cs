namespace CALSARIX.Webdav
{
    /// <summary>
    /// HTTP protocol constants.
    /// </summary>
    public static class HTTP
    {
        public const string CRLF = HTTPServer.CRLF;
    }
}
