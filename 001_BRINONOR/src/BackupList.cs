/*
 * Keeps one shared registry of device backups stored under the configured backups directory. On
 * disk there is one folder per device id, and each holds one folder per backup id. Load fills the
 * finished list from disk and drops the folders of backups still marked unfinished. NewBackup
 * registers a backup in the in-progress list, and FinishBackup writes its metadata file and moves
 * it into the finished list. Both observable lists change through the main window's Dispatcher
 * when one is set, and each change also locks the list it touches. GetBackupsInProgressForDevice
 * builds a per-device view that follows later changes to the in-progress list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CALSARIX.Devices;
using CALSARIX.Transactions;
using CALSARIX.Webdav;
using log4net;


namespace BRINONOR
{
    /// <summary>
    /// List for device backups.
    /// </summary>
    public class BackupList
    {
        // Media list
        public const string PHOTOS = "photos";
        /// <summary>
        /// Each media name here, like the two kinds below, is also a subfolder name inside a backup
        /// folder; ReadBackupsObjectKinds reports only subfolders whose name is one of these five.
        /// </summary>
        public const string VIDEOS = "videos";
        public const string MUSIC = "music";

        // Valid object kinds
        public const string CONTACTS = "contacts";
        public const string DOCUMENTS = "documents";

        // Backup metadata
        private const string BACKUP_METADATA = "metadata";
        /// <summary>
        /// BACKUP_METADATA names the file inside each backup folder; FinishBackup writes it with
        /// the date and size keys, and Load skips any backup whose file lacks either key.
        /// </summary>
        private const string DATE = "date";
        private const string SIZE = "size";


        /// <summary>
        /// Logger.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger("BackupList");


        /// <summary>
        /// Valid object kinds.
        /// </summary>
        private static readonly HashSet<string> validObjectKinds = new HashSet<string>();


        /// <summary>
        /// Backup list instance.
        /// </summary>
        private static BackupList instance = new BackupList();


        /// <summary>
        /// Backups list.
        /// </summary>
        private ObservableCollection<Backup> backups;


        /// <summary>
        /// Backups in progress list.
        /// </summary>
        private ObservableCollection<Backup> backupsInProgress;


        /// <summary>
        /// Dispatcher of the main window, set at start; the lists change through it. Without one
        /// (in tests) they change on the calling thread.
        /// </summary>
        internal static Dispatcher Dispatcher { get; set; }


        /// <summary>
        /// Static class contructor.
        /// </summary>
        static BackupList()
        {
            // Static field initializers run before this body, so the instance already exists when
            // the set is filled; the constructor doesn't read the set, so this order has no
            // effect.
            validObjectKinds.Add(PHOTOS);
            validObjectKinds.Add(VIDEOS);
            validObjectKinds.Add(MUSIC);
            validObjectKinds.Add(CONTACTS);
            validObjectKinds.Add(DOCUMENTS);
        }


        /// <summary>
        /// Class contructor.
        /// </summary>
        private BackupList()
        {
            // During type initialization the Dispatcher property is still null, because setting it
            // first triggers this initialization, so the lists are created directly on the thread
            // that first uses the class.
            Invoke(() => 
            {
                backups = new ObservableCollection<Backup>();
                backupsInProgress = new ObservableCollection<Backup>();
            });
        }


        /// <summary>
        /// Loads all finished backups.
        /// </summary>
        internal void Load()
        {
            // If the backups directory doesn't exist yet there is nothing to load, and both lists
            // stay empty.
            string backupsDirPath = Settings.Get().BackupsDirectory;
            if (!Directory.Exists(backupsDirPath))
            {
                return;
            }

            string[] deviceDirs = Directory.GetDirectories(backupsDirPath);
            foreach (string deviceDir in deviceDirs)
            {
                // The folder name is taken as the device id; a folder whose id matches no known
                // device is skipped but left on disk.
                string deviceId = Path.GetFileName(deviceDir);
                Device device = CALSARIXObjects.Get().LocalDevice.DeviceList.GetDeviceById(deviceId);

                if (device == null) {
                    logger.Warn("Load: no device for directory " + deviceDir);
                    continue;
                }

                string[] backupDirs = Directory.GetDirectories(deviceDir);
                foreach (string backupDir in backupDirs)
                {
                    // A backup folder that still has the unfinished marker is deleted instead of
                    // loaded. A failed delete is ignored and the folder is only skipped, so the
                    // next Load tries to delete it again.
                    if (Backup.HasUnfinishedFile(backupDir))
                    {
                        logger.Info("Load: backup is not finished, removing it");

                        try
                        {
                            Directory.Delete(backupDir, true);
                        }
                        catch (Exception) { }

                        continue;
                    }

                    string backupId = Path.GetFileName(backupDir);
                    // A backup with no metadata file, or whose metadata lacks the date or size
                    // key, stays on disk but is not listed.
                    Dictionary<string, string> metadata =
                        ReadBackupMetadata(backupDir);
                    if (metadata == null)
                    {
                        logger.Warn("Load: backup has no metadata file, skipping");
                        continue;
                    }
                    if (!metadata.ContainsKey(DATE))
                    {
                        logger.Warn("Load: backup has no date, skipping");
                        continue;
                    }
                    if (!metadata.ContainsKey(SIZE))
                    {
                        logger.Warn("Load: backup has no size, skipping");
                        continue;
                    }

                    string[] objectKinds = 
                        ReadBackupsObjectKinds(backupDir);
                    // The Backup is built and added on the dispatcher thread, and Invoke waits, so
                    // every accepted backup is in the finished list when Load returns. The date is
                    // stored as a Windows file time, the form FinishBackup writes with ToFileTime,
                    // and FromFileTime turns it back into local time.
                    Invoke(() =>
                    {
                        var backup = Backup.NewFinishedBackup(device, backupId, backupDir);
                        backup.ObjectKinds = objectKinds;

                        var date = DateTime.FromFileTime(Convert.ToInt64(metadata[DATE]));
                        var size = Convert.ToInt64(metadata[SIZE]);

                        backup.Date = date;
                        backup.Size = size;

                        lock (backups) backups.Add(backup);
                    });
                }
            }
        }


        /// <summary>
        /// Reads list of backup's object kinds.
        /// </summary>
        /// <param name="backupDir">Full path to backup folder.</param>
        /// <returns>Array of kinds.</returns>
        private string[] ReadBackupsObjectKinds(string backupDir)
        {
            // Only subfolders count, so the metadata file is never seen here. A folder holding
            // photos plus an extra tmp subfolder yields just photos, with a warning for tmp, in
            // the order GetDirectories returns them.
            List<string> backupObjectKinds = new List<string>();

            string[] objectKindDirs = Directory.GetDirectories(backupDir);
            foreach (string objectKindDir in objectKindDirs)
            {
                string objectKind = Path.GetFileName(objectKindDir);
                if (!validObjectKinds.Contains(objectKind))
                {
                    logger.Warn("Load: is not valid object kind, skipping " + objectKind);
                    continue;
                }

                backupObjectKinds.Add(objectKind);
            }

            return backupObjectKinds.ToArray();
        }


        /// <summary>
        /// Reads metadata of backup folder.
        /// </summary>
        /// <param name="backupDir">Full path to backup folder.</param>
        /// <returns>Metadata.</returns>
        private Dictionary<string, string> ReadBackupMetadata(string backupDir)
        {
            try
            {
                // Only a missing file becomes null; any other read error reaches Load.
                string metadata = File.ReadAllText(backupDir + "\\" + BACKUP_METADATA);
                return UploadRequest.DecodeMetadata(metadata);
            }
            catch (FileNotFoundException)
            {
                logger.Warn("ReadBackupMetadata: metadata file is not found");
                return null;
            }
        }


        /// <summary>
        /// Creates new backup.
        /// </summary>
        /// <param name="device">Device for backup.</param>
        /// <param name="reservedSize">Required disk space.</param>
        /// <returns>Backup instance.</returns>
        internal Backup NewBackup(Device device, long reservedSize)
        {
            // A fresh GUID string names both the backup and its folder, giving <backups
            // directory>\<device id>\<guid>.
            string backupId = Guid.NewGuid().ToString();
            string backupDir = GetDeviceBackupsDirectory(device) + "\\" + backupId;

            Backup backup = Backup.NewUnfinishedBackup(device, backupId, backupDir, reservedSize);
            // The add is queued rather than awaited, so with a Dispatcher set,
            // HasBackupsInProgress can still report false just after this returns; without one the
            // add happens here.
            BeginInvoke(
                () => { lock (backupsInProgress) backupsInProgress.Add(backup); });

            return backup;
        }


        /// <summary>
        /// Marks backup as finished.
        /// </summary>
        /// <param name="backup">Backup instance.</param>
        internal void FinishBackup(Backup backup)
        {
            // Kinds, date and size are all read from the folder as it is now, so this must run
            // after all content has been written. The size is measured before the metadata file is
            // written, so that file's bytes are not counted.
            backup.ObjectKinds = ReadBackupsObjectKinds(backup.Directory);

            backup.Date = DateTime.Now;
            backup.Size = Utils.GetDirectorySize(backup.Directory);

            Dictionary<string, string> metadata = new Dictionary<string, string>();
            metadata[DATE] = backup.Date.ToFileTime().ToString();
            metadata[SIZE] = backup.Size.ToString();
            // The metadata is written before Finish and the list move, so a backup moved to the
            // finished list here already has the file Load needs to list it again.
            File.WriteAllText(backup.Directory + "\\" + BACKUP_METADATA,
                UploadRequest.EncodeMetadata(metadata));

            backup.Finish();
            // Removal from one list and addition to the other run in the same queued action, so
            // code on the dispatcher thread never sees the backup in both lists or in neither.
            BeginInvoke(() =>
            {
                lock (backupsInProgress) backupsInProgress.Remove(backup);
                lock (backups) backups.Add(backup);
            });
        }


        /// <summary>
        /// Checks whether there are backups in progress.
        /// </summary>
        /// <returns>True if exists, false otherwise.</returns>
        internal bool HasBackupsInProgress()
        {
            // The lock matters because callers may be off the dispatcher thread while queued adds
            // and removes run on it.
            lock (backupsInProgress)
            {
                return backupsInProgress.Count != 0;
            }
        }


        /// <summary>
        /// Removes backup.
        /// </summary>
        /// <param name="backup">Backup instance.</param>
        internal void RemoveBackup(Backup backup)
        {
            // The list is chosen by the Finished flag when the queued action runs, not when
            // RemoveBackup is called. The folder meanwhile is deleted at once on the calling
            // thread, so it can be gone before the entry leaves its list; a failed delete is
            // logged and the entry is still removed.
            BeginInvoke(() =>
            {
                if (backup.Finished)
                {
                    lock (backups) backups.Remove(backup);
                }
                else
                {
                    lock (backupsInProgress) backupsInProgress.Remove(backup);
                }
            });

            try
            {
                Directory.Delete(backup.Directory, true);
            }
            catch (Exception e)
            {
                logger.Error("RemoveBackup: exception is occurred", e);
            }
        }


        /// <summary>
        /// Removes all backups in progress.
        /// </summary>
        internal void RemoveBackupsInProgress()
        {
            // The whole pass runs on the dispatcher and waits for it. Each folder is deleted
            // before the list is cleared, and a failed delete is logged without stopping the rest.
            Invoke(() => 
            { 
                lock (backupsInProgress)
                {
                    foreach (Backup backup in backupsInProgress)
                    {
                        try
                        {
                            Directory.Delete(backup.Directory, true);
                        }
                        catch (Exception e)
                        {
                            logger.Error("RemoveBackupsInProgress: exception is occurred", e);
                        }
                    }
                    // Clear raises a Reset event, and the handlers added by
                    // GetBackupsInProgressForDevice lock this same list again on this thread,
                    // which works because Monitor locks are reentrant.
                    backupsInProgress.Clear();
                }
            });
        }


        /// <summary>
        /// Returns a finished backup list
        /// </summary>
        /// <returns>Collection of Backup instances.</returns>
        internal ObservableCollection<Backup> GetBackups()
        {
            // The live collection is returned, not a copy; it changes through the dispatcher as
            // backups are loaded, finished and removed.
            return backups;
        }


        /// <summary>
        /// Returns a backups in progress list.
        /// </summary>
        /// <returns>Collection of Backup instances.</returns>
        internal ObservableCollection<Backup> GetBackupsInProgress()
        {
            return backupsInProgress;
        }


        /// <summary>
        /// Gets all backups for specified device.
        /// </summary>
        /// <param name="device">Device instance.</param>
        /// <returns>Collection of Backup instances.</returns>
        internal ObservableCollection<Backup> GetBackupsForDevice(Device device)
        {
            // Unlike GetBackupsInProgressForDevice, this returns a one-time copy that doesn't
            // follow later changes to the finished list.
            ObservableCollection<Backup> deviceBackups = new ObservableCollection<Backup>();
            foreach (Backup backup in backups)
            {
                if (backup.Device == device)
                {
                    deviceBackups.Add(backup);
                }
            }

            return deviceBackups;
        }


        /// <summary>
        /// Gets all backups in progress for specified device.
        /// </summary>
        /// <param name="device">Device instance.</param>
        /// <returns>Collection of Backup instances.</returns>
        internal ObservableCollection<Backup> GetBackupsInProgressForDevice(Device device)
        {
            var backupsInProgressForDevice = new ObservableCollection<Backup>();
            // The handler copies each change in the shared list into the per-device collection and
            // keeps only this device's backups; Move actions fall to the default branch and change
            // nothing.
            this.backupsInProgress.CollectionChanged +=
                new System.Collections.Specialized.NotifyCollectionChangedEventHandler(
                    (sender, e) =>
                    {
                        switch (e.Action)
                        {
                            case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                                foreach (Backup backup in e.NewItems)
                                {
                                    if (backup.Device == device)
                                        backupsInProgressForDevice.Add(backup);
                                }
                                break;

                            case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                                foreach (Backup backup in e.OldItems)
                                {
                                    if (backup.Device == device)
                                        backupsInProgressForDevice.Remove(backup);
                                }
                                break;

                            // A Reset, as raised by Clear in RemoveBackupsInProgress, carries no
                            // item list, so the view is rebuilt from the shared list's current
                            // contents.
                            case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                                backupsInProgressForDevice.Clear();
                                lock (backupsInProgress)
                                {
                                    foreach (Backup backup in backupsInProgress)
                                    {
                                        if (backup.Device == device)
                                            backupsInProgressForDevice.Add(backup);
                                    }
                                }
                                break;

                            case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                                foreach (Backup backup in e.OldItems)
                                {
                                    if (backup.Device == device)
                                        backupsInProgressForDevice.Remove(backup);
                                }
                                foreach (Backup backup in e.NewItems)
                                {
                                    if (backup.Device == device)
                                        backupsInProgressForDevice.Add(backup);
                                }
                                break;

                            default:
                                return;
                        }
                    });

            // Starts the view with the device's backups that are already in progress.
            lock (backupsInProgress)
            {
                foreach (Backup backup in backupsInProgress)
                {
                    if (backup.Device == device)
                    {
                        backupsInProgressForDevice.Add(backup);
                    }
                }
            }

            return backupsInProgressForDevice;
        }


        /// <summary>
        /// Gets backup by id for specified device.
        /// </summary>
        /// <param name="device">Device instance.</param>
        /// <returns>Backup instance.</returns>
        internal Backup GetBackupForDeviceById(Device device, string id)
        {
            // Only finished backups are searched. Ids are compared with string.Equals, which is
            // ordinal and case-sensitive, and null is returned when nothing matches.
            lock (backups)
            {
                foreach (Backup backup in backups)
                {
                    if (backup.Device == device && backup.Id.Equals(id))
                        return backup;
                }

                return null;
            }
        }


        /// <summary>
        /// Checks whether object kind is valid.
        /// </summary>
        /// <param name="objectKind">Object kind value.</param>
        /// <returns>True if valid, false otherwise.</returns>
        internal static bool IsValidObjectKind(string objectKind)
        {
            // The HashSet uses the default case-sensitive comparer, so "Photos" is not a valid
            // kind while "photos" is.
            return validObjectKinds.Contains(objectKind);
        }


        /// <summary>
        /// Checks whether there enough free space for backup.
        /// </summary>
        /// <param name="backupSize">Backup size in bytes.</param>
        /// <returns>True if enough, false otherwise.</returns>
        internal static bool CheckFreeSpace(long backupSize)
        {
            // The comparison is strict: a backup of exactly the free byte count, for example 500
            // bytes against 500 free, is refused.
            long free = CALSARIX.Utils.GetFreeSpace(Settings.Get().BackupsDirectory);
            return backupSize < free;
        }


        /// <summary>
        /// Runs the action through the Dispatcher and waits for it.
        /// </summary>
        private static void Invoke(Action action)
        {
            // as a Delegate: Mono's WindowsBase has no Invoke(Action)
            if (Dispatcher != null)
                Dispatcher.Invoke((Delegate)action);
            else
                action();
        }


        /// <summary>
        /// Queues the action on the Dispatcher.
        /// </summary>
        private static void BeginInvoke(Action action)
        {
            // Without a Dispatcher the action runs before BeginInvoke returns, so list changes
            // become synchronous instead of queued.
            if (Dispatcher != null)
                Dispatcher.BeginInvoke(action);
            else
                action();
        }


        /// <summary>
        /// Gets backup list instance.
        /// </summary>
        /// <returns>Backup list instance.</returns>
        internal static BackupList Get()
        {
            // All callers share this one instance, which is created during type initialization.
            return instance;
        }


        /// <summary>
        /// Gets backups folder for specifed device.
        /// </summary>
        /// <param name="device">Device instance.</param>
        /// <returns>Full path to folder.</returns>
        internal static string GetDeviceBackupsDirectory(Device device)
        {
            string backupsDirPath = Settings.Get().BackupsDirectory;
            // For example, a backups directory D:\Backups and device id 42 give D:\Backups\42.
            return backupsDirPath + "\\" + device.Id;
        }
    }
}
