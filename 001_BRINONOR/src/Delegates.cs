/*
 * Declares the list and thumbnail view modes pages switch between, plus callback signatures for
 * fullscreen changes and for updater availability, download progress, success and failure.
 */
using System.Windows;
using System.Windows.Controls;
using CALSARIX.Devices;
using CALSARIX.FileSystem;

namespace BRINONOR
{
    /// <summary>
    /// Describes the view mode of a page.
    /// </summary>
    public enum PageMode
    {
        ListMode,
        ThumbMode
    }

    public delegate void MainWindowFullscreenChanged();

    public delegate void UpdaterUpdateAvailable();

    public delegate void UpdaterDownloadProgress(int count, int total);

    public delegate void UpdaterDownloadSucceeded();

    public delegate void UpdaterDownloadFailed();
}
