/*
 * Relative path names for the shared content kinds. THUMBNAILS_PATH is where the browse service's
 * thumbnail handler is registered.
 */
using System;

namespace BRINONOR
{
    class Paths
    {
        internal const String PHOTOS_PATH = "photos";

        internal const String VIDEOS_PATH = "videos";

        internal const String MUSIC_PATH   = "music";

        internal const String CONTACTS_PATH   = "contacts";

        internal const String DOCUMENTS_PATH   = "documents";

        internal const String THUMBNAILS_PATH = "thumbnails";

        internal const String FILES_PATH = "files";

    }
}
