using System;
using System.IO;
using CALSARIX.Devices;
using CALSARIX.Webdav;

namespace BRINONOR
{
    /// <summary>
    /// A backup of a device in its own folder. It is unfinished while the "unfinished" marker
    /// file lies in that folder; Finish removes the marker.
    /// </summary>
    public class Backup
    {
        private const string UNFINISHED = "unfinished";

        private Backup(Device device, string id, string directory, bool finished)
        {
            Device = device;
            Id = id;
            Directory = directory;
            Finished = finished;
            ObjectKinds = new string[0];
        }

        public string Id { get; private set; }

        public Device Device { get; private set; }

        public string Directory { get; private set; }

        public string[] ObjectKinds { get; set; }

        public DateTime Date { get; set; }

        public long Size { get; set; }

        public bool Finished { get; private set; }

        public bool HasObjectKind(string objectKind)
        {
            return Array.IndexOf(ObjectKinds, objectKind) >= 0;
        }

        /// <summary>
        /// Called as a file's bytes arrive; nothing shows a backup's progress, so nothing is kept.
        /// </summary>
        public void FileUploadProgress(UploadRequest uploadRequest, long delta, long count)
        {
        }

        /// <summary>
        /// Removes the unfinished marker.
        /// </summary>
        public void Finish()
        {
            File.Delete(Path.Combine(Directory, UNFINISHED));
            Finished = true;
        }

        public static bool HasUnfinishedFile(string directory)
        {
            return File.Exists(Path.Combine(directory, UNFINISHED));
        }

        public static Backup NewFinishedBackup(Device device, string id, string directory)
        {
            return new Backup(device, id, directory, true);
        }

        /// <summary>
        /// Creates the backup folder with the unfinished marker in it.
        /// </summary>
        public static Backup NewUnfinishedBackup(Device device, string id, string directory, long reservedSize)
        {
            System.IO.Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, UNFINISHED), "");
            return new Backup(device, id, directory, false);
        }
    }
}
