/*
 * Tells document files by their extension, ignoring case: "Report.PDF" gives ".PDF", which matches
 * ".pdf". Only the last extension counts, so "notes.txt.bak" is not a document.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BRINONOR
{
    /// <summary>
    /// Tells document files by their extension.
    /// </summary>
    static class DocUtils
    {
        private static readonly HashSet<string> documentExtensions = new HashSet<string>(
            new[] { ".txt", ".rtf", ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx",
                    ".odt", ".ods", ".odp", ".csv" },
            StringComparer.OrdinalIgnoreCase);

        internal static bool IsDocument(string name)
        {
            return documentExtensions.Contains(Path.GetExtension(name));
        }
    }
}
