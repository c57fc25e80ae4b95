/*
 * Lists the kinds of content that can be shared.
 */
using System.Windows.Controls;

namespace BRINONOR.Share
{
    public enum ShareContentType
    {
        Photo,
        Video,
        Music,
        Document,
        File,
    }
}
