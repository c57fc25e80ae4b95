using System;
using System.Collections.Generic;
using System.IO;

namespace CALSARIX.Webdav.Content
{
    /// <summary>
    /// Abstraction for access to entries of a directory
    /// </summary>
    public interface IDirectoryEntry
    {
        string BaseUri
        {
            set;
        }
        /// <summary>
        /// List entries  of directory
        /// Should returns 404 if path is not found, 500 IO error
        /// </summary>
        /// <param name="request"></param>
        /// <param name="path">Part of path after relative directory in uri</param>
        /// <param name="response"></param>
        void ListEntries(HTTPServerRequest request, string path, WebdavServerResponse response);

        /// <summary>
        /// Maps path into source for content stream on GET request
        /// </summary>
        /// <param name="request"></param>
        /// <param name="path">Part of path after relative directory in uri</param>
        /// <param name="response"></param>
        void GetFile(HTTPServerRequest request, string path, HTTPServerResponse response);


        /// <summary>
        /// Maps given Uri path to local filesystem path
        /// </summary>
        /// <param name="path">Uri path</param>
        /// <returns>Path for filesystem</returns>
        string MapPathToFile(string path);
       
    }
}
