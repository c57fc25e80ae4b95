/*
 * Declares the kinds of metadata: container, video and audio.
 */
namespace BRINONOR.BAMP
{
    /// <summary>
    /// Arten von Metadaten.
    /// </summary>
    internal enum MetadataType
    {
        Container,
        Video,
        Audio
    }
}
