/*
 * Turns files chosen in a dialog or dropped onto the list into one PutClientTransactionBatch sent
 * from the local device to the current device. Both send paths first give each local path a remote
 * name through CreateRemoteName, which keeps names unique within the batch. They then create a
 * PutClientTransaction per file, register the batch with the transaction manager, start it and
 * move to ProgressPage. Dropped files pass through GetDropFilenames, which keeps only existing
 * regular files, and wait in listViewFilesToSend until the send button is pressed.
 */
using BRINONOR.Controls;
using BRINONOR.I18N;
using CALSARIX;
using CALSARIX.Transactions;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace BRINONOR
{

    /// <summary>
    /// Collects files, picked or dropped, and sends them to the current device.
    /// </summary>
    public partial class SendPage : Page
    {
        #region Constructors
        public SendPage()
        {
            InitializeComponent();
        }

        #endregion

        #region Events

        /// <summary>
        /// Initializes a new sending in the UI
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonFiles_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = BMEXI18N.select_files_to_send;
            dialog.Multiselect = true;
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                PutClientTransactionBatch batch = new PutClientTransactionBatch(
                        CALSARIXObjects.Get().LocalDevice, CurrentDevice.Get());
                TwowayMap<string, string> remoteNames = new TwowayMap<string, string>();
                // All names are reserved before any transaction is made, so two files called
                // report.txt in different folders get report.txt and report-1.txt, and the second
                // loop only looks each one up.
                foreach (string file in dialog.FileNames)
                {
                    string remoteName = CreateRemoteName(remoteNames, file);
                    remoteNames.Add(file, remoteName);
                }

                foreach (string file in dialog.FileNames)
                {
                    new PutClientTransaction(batch, file, remoteNames.GetForward(file));
                }
                // The batch is registered with the manager before Start and before ProgressPage is
                // built, since that page reads its list from the manager when it is constructed.
                CALSARIXObjects.Get().LocalDevice.TransactionManager.AddOutgoingTransactionBatch(batch);
                batch.Start();
                MainWindow.Get().Navigate(new ProgressPage());
            }
        }

        private void listViewFilesToSend_Drop(object sender, System.Windows.DragEventArgs e)
        {
            string[] files = GetDropFilenames(e);
            // Null means the drop held no file list, or only folders and missing paths, and then
            // nothing is added.
            if (files == null)
            {
                return;
            }
            foreach (string file in files)
            {
                FilePresentation filePresentation = new FilePresentation(file);
                this.listViewFilesToSend.Items.Add(filePresentation);
            }
        }

        private void buttonSend_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // An empty list is refused with an error message, so no empty batch is started.
            if (this.listViewFilesToSend.Items.Count == 0)
            {
                MessageWindow.ShowError(MainWindow.Get(), BMEXI18N.error, BMEXI18N.no_files_are_selected);
                return;
            }
            PutClientTransactionBatch batch = new PutClientTransactionBatch(
                    CALSARIXObjects.Get().LocalDevice, CurrentDevice.Get());
            TwowayMap<string, string> remoteNames = new TwowayMap<string, string>();
            foreach (FilePresentation file in listViewFilesToSend.Items)
            {
                string remoteName = CreateRemoteName(remoteNames, file.RelativeUri);
                remoteNames.Add(file.RelativeUri, remoteName);
            }

            foreach (FilePresentation file in listViewFilesToSend.Items)
            {
                new PutClientTransaction(batch, file.RelativeUri, remoteNames.GetForward(file.RelativeUri));
            }
            CALSARIXObjects.Get().LocalDevice.TransactionManager.AddOutgoingTransactionBatch(batch);
            batch.Start();
            MainWindow.Get().NavigateBack();
            MainWindow.Get().Navigate(new ProgressPage());
        }
        #endregion
        #region Private Methods
        /// <summary>
            /// Creates new name for file, that not cotain in remote names
            /// </summary>
            /// <param name="remoteNames"></param>
            /// <param name="file"></param>
            /// <returns></returns>
        internal static string CreateRemoteName(TwowayMap<string, string> remoteNames, string file)
        {
            // Starts from the bare file name and, while that name is already taken, inserts -i
            // before the first dot or appends it when there is no dot. Each change builds on the
            // last attempt: with a.txt and a-1.txt taken, a.txt becomes a-1.txt and then
            // a-1-2.txt. For archive.tar.gz the suffix lands before .tar, giving archive-1.tar.gz.
            string remoteName = Path.GetFileName(file);
            int i = 1;
            while (remoteNames.ContainsBackward(remoteName))
            {
                int dotIndex = remoteName.IndexOf('.');
                if (dotIndex >= 0)
                {
                    string beforeDot = remoteName.Substring(0, dotIndex);
                    string afterDot = remoteName.Substring(dotIndex + 1);
                    remoteName = beforeDot + "-" + i + "." + afterDot;
                }
                else
                {
                    remoteName = remoteName + "-" + i;
                }
                i++;
            }
            return remoteName;
        }

        private string[] GetDropFilenames(System.Windows.DragEventArgs e)
        {
            // The true argument also accepts data that can be converted to the file-drop format,
            // and without any such data the drop is ignored.
            if (!e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop, true))
            {
                return null;
            }
            List<string> result = new List<string>();
            string[] filenames = e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop, true) as string[];
            foreach (string file in filenames)
            {
                // Directories are skipped, so only plain files are sent.
                if (File.Exists(file) && !Directory.Exists(file))
                {
                    result.Add(file);
                }
            }
            if (result.Count == 0)
            {
                return null;
            }
            return result.ToArray();
        }
        #endregion

    }
}
