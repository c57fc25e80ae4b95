using System;
using System.ComponentModel;
using System.IO;
using CALSARIX.Devices;
using CALSARIX.Webdav;

namespace BRINONOR
{
    /// <summary>
    /// A backup of a device in its own folder. It is unfinished while the "unfinished" marker
    /// file lies in that folder; Finish removes the marker.
    /// </summary>
    public class Backup : INotifyPropertyChanged
    {
        private const string UNFINISHED = "unfinished";

        /// <summary>
        /// Bytes received so far, against ReservedSize.
        /// </summary>
        private long received;

        private Backup(Device device, string id, string directory, long reservedSize, bool finished)
        {
            Device = device;
            Id = id;
            Directory = directory;
            ReservedSize = reservedSize;
            Finished = finished;
            ObjectKinds = new string[0];
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; private set; }

        public Device Device { get; private set; }

        public string Directory { get; private set; }

        public string[] ObjectKinds { get; set; }

        public DateTime Date { get; set; }

        public long Size { get; set; }

        /// <summary>
        /// Size announced for the backup when it started.
        /// </summary>
        public long ReservedSize { get; private set; }

        public bool Finished { get; private set; }

        /// <summary>
        /// Received part of ReservedSize in percent.
        /// </summary>
        public int Progress
        {
            get { return ReservedSize > 0 ? (int)(Math.Min(received, ReservedSize) * 100 / ReservedSize) : 0; }
        }

        public bool HasObjectKind(string objectKind)
        {
            return Array.IndexOf(ObjectKinds, objectKind) >= 0;
        }

        public void FileUploadProgress(UploadRequest uploadRequest, long delta, long count)
        {
            received += delta;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("Progress"));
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
            return new Backup(device, id, directory, 0, true);
        }

        /// <summary>
        /// Creates the backup folder with the unfinished marker in it.
        /// </summary>
        public static Backup NewUnfinishedBackup(Device device, string id, string directory, long reservedSize)
        {
            System.IO.Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, UNFINISHED), "");
            return new Backup(device, id, directory, reservedSize, false);
        }
    }
}
