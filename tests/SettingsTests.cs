/*
 * Checks that settings survive a restart. Each test points Settings.APP_PATH at its own temp
 * folder and builds new Settings instances through the non-public constructor to act as separate
 * starts. It then compares what a later instance reads with what an earlier one saved.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Xunit;
using BRINONOR;

namespace Tests
{
    /// <summary>
    /// Settings kept in config.xml under a temp APP_PATH; each Start is a new start of the program.
    /// </summary>
    [Collection("Settings")]
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance, so no test reads another test's config.xml.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));

        public SettingsTests()
        {
            // Must be set before the first Start call, because each new Settings works under this
            // path.
            Settings.APP_PATH = dir;
            // Windows always has the Run key that Save writes to; Mono's registry may not.
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Close();
        }

        public void Dispose()
        {
            File.Delete(dir + "\\config.xml");
            Directory.Delete(dir, true);
        }

        internal static Settings Start()
        {
            // The constructor is not public, so reflection reaches it with nonPublic set to true;
            // each call builds a fresh instance.
            return (Settings)Activator.CreateInstance(typeof(Settings), true);
        }

        [Fact]
        public void NewIdIsSavedAtFirstStartAndKeptAtTheNext()
        {
            // The first start finds no config.xml and must save the id it makes; the second start
            // must read that same id back.
            string id = Start().DeviceId;
            Assert.Equal(id, Start().DeviceId);
        }

        [Fact]
        public void SavedSettingsLoadAgainWithEveryField()
        {
            Settings s = Start();
            s.DeviceName = "my pc";
            s.BackupsDirectory = Path.Combine(dir, "backups");
            s.InboxDirectory = Path.Combine(dir, "inbox");
            s.MobileStorageDirectory = Path.Combine(dir, "mobile");
            s.StartOnBoot = true;
            s.SetModeSetting("Photos_Mode", PageMode.ThumbMode);
            s.SetModeSetting("Music_Mode", PageMode.ListMode);
            s.Save();

            Settings again = Start();
            // StartOnBoot is read, then turned off and saved before any assertion runs. This
            // undoes the Run key entry written by the first Save even if an assertion then fails.
            bool onBoot = again.StartOnBoot;
            again.StartOnBoot = false;
            again.Save();
            Assert.True(onBoot);
            Assert.Equal(s.DeviceId, again.DeviceId);
            Assert.Equal("my pc", again.DeviceName);
            Assert.Equal(s.BackupsDirectory, again.BackupsDirectory);
            Assert.Equal(s.InboxDirectory, again.InboxDirectory);
            Assert.Equal(s.MobileStorageDirectory, again.MobileStorageDirectory);
            Assert.Equal(PageMode.ThumbMode, again.GetModeSetting("Photos_Mode", PageMode.ListMode));
            Assert.Equal(PageMode.ListMode, again.GetModeSetting("Music_Mode", PageMode.ThumbMode));
            Assert.True(Directory.Exists(again.InboxDirectory));
        }

        [Fact]
        public void FlagAbsentFromSavedConfigReadsAsFalse()
        {
            Start();
            XmlDocument doc = new XmlDocument();
            doc.Load(dir + "\\config.xml");
            Assert.False(XMLUtils.LoadValueBool(doc.DocumentElement, "flag"));
        }
    }
}
