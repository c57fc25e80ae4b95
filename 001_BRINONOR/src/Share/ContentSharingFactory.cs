/*
 * Holds one ContentSharing per share content type, built in the static constructor, and passes
 * setup and reload calls on to all of them. Each ContentSharing constructor already loads its XML,
 * so Load here reads the saved lists again later. Get throws KeyNotFoundException for a type not
 * registered here.
 */
using System.Collections.Generic;
using CALSARIX.Devices.Services;

namespace BRINONOR.Share {
    public class ContentSharingFactory {
        static Dictionary<ShareContentType, ContentSharing> contentSharings;

        static ContentSharingFactory() {
            contentSharings = new Dictionary<ShareContentType, ContentSharing>();
            contentSharings[ShareContentType.Photo] = new PhotoContentSharing();
            contentSharings[ShareContentType.Video] = new VideoContentSharing();
            contentSharings[ShareContentType.Music] = new MusicContentSharing();
            contentSharings[ShareContentType.Document] = new DocumentContentSharing();
            contentSharings[ShareContentType.File] = new FileContentSharing();
        }

        public static ContentSharing Get(ShareContentType contentType) {
            return contentSharings[contentType];
        }

        /// <summary>
        /// Every content type stores the same service and registers its own virtual directory with
        /// it.
        /// </summary>
        internal static void SetupBrowseDeviceService(BrowseDeviceService browseDeviceService) {
            foreach (var contentSharing in contentSharings.Values)
                contentSharing.SetupBrowseDeviceService(browseDeviceService);
        }
        
        internal static void Load(){
            foreach (var contentSharing in contentSharings.Values)
                contentSharing.Load();
        }
    }
}
