/*
 * Runs a backup from the Phone to the Pc the way a device does and checks what the Pc's BackupList
 * and the Phone's WebDAV view report. The constructor points Settings at the TwoDevices directory,
 * adds the backup service to the Pc and pairs the two devices. It then writes two files of fixed
 * size and content. Each test goes through StartBackup, then Put for each file, then optionally
 * Post with an Op, and reads the same BackupList object that Dispose clears of backups still in
 * progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using BRINONOR;
using CALSARIX.Devices;
using CALSARIX.FileSystem;
using CALSARIX.Security;
using CALSARIX.Transactions;
using CALSARIX.Webdav;

namespace Tests
{
    /// <summary>
    /// The Phone (A) backs up to the Pc (B) through B's "Backup" service, as a device does: open
    /// the service, AccessRequest listing the files, PUT each with ObjectKind, POST an Op.
    /// BackupsDirectory is a temp folder; BackupList runs without a Dispatcher.
    /// </summary>
    [Collection("Settings")]
    public class BackupTests : IDisposable
    {
        private readonly TwoDevices two = new TwoDevices();
        /// <summary>
        /// The object the assertions read and the one Dispose clears; it is obtained once per test
        /// instance through BackupList.Get().
        /// </summary>
        private readonly BackupList list = BackupList.Get();
        private readonly string photo, document;
        private readonly RemoteServices remote;

        public BackupTests()
        {
            // Set before Settings.Init on the next lines, so the settings the test uses are tied
            // to the TwoDevices directory.
            Settings.APP_PATH = two.Dir;
            // CreateSubKey opens the Run key when it exists and creates it when it does not, so
            // the key is present before Settings.Init runs; the handle is closed at once.
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Close();
            Settings.Init();
            // Backups go under the test directory, so the removal checks on backup.Directory only
            // look inside that tree.
            Settings.Get().BackupsDirectory = Path.Combine(two.Dir, "backups");
            two.Pc.AddLocalService(new BackupDeviceService());
            // The Phone can open the Pc's service only once they are paired; if pairing does not
            // finish, the constructor fails and so does every test.
            Assert.Equal(TransactionState.Finished, two.Pair(two.Phone).State);

            // The sizes 70000 and 1234 also seed Random in WriteFile, so both files get the same
            // bytes on every run; the restore check compares against them.
            photo = WriteFile("a.jpg", 70000);
            document = WriteFile("b.pdf", 1234);
            remote = new RemoteServices(two.Phone, two.PcOnPhone);
        }

        public void Dispose()
        {
            list.RemoveBackupsInProgress();
            two.Dispose();
        }

        private string WriteFile(string name, int size)
        {
            string file = Path.Combine(two.Dir, name);
            byte[] bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            return file;
        }

        /// <summary>Opens the service and sends an AccessRequest listing the files.</summary>
        private Service StartBackup(params string[] files)
        {
            Service service = remote.OpenService(BackupDeviceService.SERVICE_ID);
            AccessRequest request = new AccessRequest();
            foreach (string file in files)
                request.AddContent(Path.GetFileName(file), MimeTypes.GetFileMime(file), new FileInfo(file).Length);
            // A denied request stops the test here, before any file is sent.
            Assert.Equal(RequestAnswer.Allow, two.Phone.SendAccessRequest(service, request).RequestAnswer);
            return service;
        }

        private void Put(Service service, string file, string objectKind)
        {
            // The ObjectKind value sets the kind folder the file is listed under; the photo later
            // appears in /backup/restore/<id>/ under BackupList.PHOTOS.
            remote.SendFile(service, BackupDeviceService.ENDPOINT, null, file, Path.GetFileName(file),
                new Dictionary<string, string> { { "ObjectKind", objectKind } }, false);
            remote.EndSend();
        }

        private HTTPStatus Post(Service service, string op)
        {
            using (HTTPClient client = remote.CreateHTTPClient(service, false))
            {
                // The Op goes as a form field to the same endpoint the files were PUT to; only the
                // status is returned, and both client and response are disposed.
                client.Uri = new Uri(RemoteServices.GetServiceUri(service, BackupDeviceService.ENDPOINT));
                client.AddField("Op", op);
                using (HTTPResponse response = client.POST())
                    return response.Status;
            }
        }

        [Fact]
        public void FinishedBackupIsListedRestoredAndRemoved()
        {
            Service service = StartBackup(photo, document);
            Put(service, photo, BackupList.PHOTOS);
            Put(service, document, BackupList.DOCUMENTS);
            Assert.Equal(HTTPStatus.OK, Post(service, "FinishBackup"));

            // B's list: one finished backup for A with both kinds and the size of the files.
            Backup backup = Assert.Single(list.GetBackupsForDevice(two.PhoneOnPc));
            // Expected total: 70000 + 1234 = 71234 bytes, checked both in the list and in the
            // WebDAV listing.
            long size = new FileInfo(photo).Length + new FileInfo(document).Length;
            Assert.True(backup.Finished);
            Assert.False(list.HasBackupsInProgress());
            // Sorted first, because the order in which the kinds were recorded is not part of what
            // is checked.
            Assert.Equal(new[] { BackupList.DOCUMENTS, BackupList.PHOTOS }, backup.ObjectKinds.OrderBy(k => k));
            Assert.Equal(size, backup.Size);

            // A's listing of /backup/restore shows it; a file comes back with the same bytes.
            WebdavFileSystem fs = remote.OpenDeviceFileSystem(service);
            FileItem item = Assert.Single(fs.Ls("/backup/restore"));
            Assert.Equal(backup.Id, item.DisplayName);
            Assert.True(item.IsDirectory);
            Assert.Equal(size, item.Size);
            // The property is matched by how its name ends, not by its full name; its value is a
            // comma-separated list of kinds, split and sorted below.
            string kinds = item.GetPropNames().Where(n => n.EndsWith("ObjectKinds")).Select(item.GetProp).Single();
            Assert.Equal(new[] { BackupList.DOCUMENTS, BackupList.PHOTOS }, kinds.Split(',').OrderBy(k => k));
            FileItem listed = Assert.Single(fs.Ls("/backup/restore/" + backup.Id + "/" + BackupList.PHOTOS));
            Assert.Equal("a.jpg", listed.DisplayName);
            string restored = Path.Combine(two.Dir, "restored.jpg");
            fs.GetFile("/backup/restore/" + backup.Id + "/" + BackupList.PHOTOS + "/a.jpg", restored, null);
            Assert.Equal(File.ReadAllBytes(photo), File.ReadAllBytes(restored));

            // Removing it, as BackupsPage does, takes it off the list and off the disk.
            list.RemoveBackup(backup);
            Assert.Empty(list.GetBackupsForDevice(two.PhoneOnPc));
            Assert.False(Directory.Exists(backup.Directory));
            Assert.Empty(fs.Ls("/backup/restore"));
        }

        [Fact]
        public void UnfinishedBackupStaysInProgressUntilRemoved()
        {
            Service service = StartBackup(photo);
            Put(service, photo, BackupList.PHOTOS);

            // With no FinishBackup sent, the backup is listed only among those in progress; it is
            // absent from GetBackupsForDevice and from /backup/restore.
            Backup backup = Assert.Single(list.GetBackupsInProgressForDevice(two.PhoneOnPc));
            Assert.True(list.HasBackupsInProgress());
            Assert.False(backup.Finished);
            Assert.Empty(list.GetBackupsForDevice(two.PhoneOnPc));
            Assert.Empty(remote.OpenDeviceFileSystem(service).Ls("/backup/restore"));

            // On exit MainWindow drops the backups in progress.
            list.RemoveBackupsInProgress();
            Assert.False(list.HasBackupsInProgress());
            Assert.False(Directory.Exists(backup.Directory));

            // The device drops its own backup in progress with Op=RemoveBackup.
            two.Phone.CloseService(service);
            service = StartBackup(document);
            Put(service, document, BackupList.DOCUMENTS);
            backup = Assert.Single(list.GetBackupsInProgressForDevice(two.PhoneOnPc));
            // RemoveBackup is answered with ACCEPTED rather than the OK that FinishBackup gets,
            // and it deletes the folder just as RemoveBackupsInProgress did.
            Assert.Equal(HTTPStatus.ACCEPTED, Post(service, "RemoveBackup"));
            Assert.False(list.HasBackupsInProgress());
            Assert.False(Directory.Exists(backup.Directory));
            Assert.Empty(list.GetBackupsForDevice(two.PhoneOnPc));
        }
    }
}
