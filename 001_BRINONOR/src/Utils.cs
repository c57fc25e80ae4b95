/*
 * Collects static helpers used across the app. They launch files, web pages and Explorer; size,
 * copy and move directories; format progress, speed and decimal numbers; parse command lines; hash
 * strings; make random names; and search the WPF visual tree of list views. The only shared state
 * is a logger and one Random instance. The number formatters build on one another: PrintSpeed
 * calls PrintRound, which calls Round and GetDecimalSeparator, and the result then goes through
 * AddSpaces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Security.Cryptography;

using log4net;

using BRINONOR.I18N;
using System.Text;
using CALSARIX.Webdav;

namespace BRINONOR
{
    class Utils
    {
        /// <summary>
        /// True only on an NT-family platform with a major version of 6 or more; any other platform
        /// returns false.
        /// </summary>
        internal static bool IsVerbSupported()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            if (osInfo.Platform != PlatformID.Win32NT)
            {
                return false;
            }

            return (osInfo.Version.Major >= 6);
        }

        /// <summary>
        /// Shell execution lets the system open the URL with its registered handler. Unlike in
        /// OpenFile, exceptions from Start are not caught here.
        /// </summary>
        internal static void OpenWebPage(String url)
        {
            Process process = new Process();
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.FileName = url;
            process.Start();
        }

        internal static void OpenFile(String file)
        {
            // A failure to launch is logged and shown to the user in an error dialog on the main
            // window instead of being thrown.
            try
            {
                Process process = new Process();
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.FileName = file;
                process.Start();
            }
            catch (Exception e)
            {
                logger.Warn("OpenFile: exception is occurred", e);
                MessageWindow.ShowError(MainWindow.Get(), BMEXI18N.error, BMEXI18N.failed_to_open_file);
            }
        }

        internal static void ShowFile(String file)
        {
            // Builds /select,"path", so Explorer opens the containing folder with the file
            // selected. Failures are only logged.
            StringBuilder arguments = new StringBuilder();
            arguments.Append("/select");
            arguments.Append(",").Append("\"");
            arguments.Append(file).Append("\"");

            try
            {
                Process.Start("explorer", arguments.ToString());
            }
            catch (Exception e)
            {
                logger.Warn("ShowFIles: exception is occurred", e);
            }
        }


        /// <summary>
        /// A null path is ignored, and an existing directory is left as it is.
        /// </summary>
        internal static void CreateDirectory(String path)
        {
            if (path != null)
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
        }


        /// <summary>
        /// Sums file lengths in bytes under path, recursing into subdirectories. If the directory
        /// cannot be listed the result is 0, and any entry that throws while being read is skipped,
        /// so the total can be below the real size.
        /// </summary>
        internal static long GetDirectorySize(String path)
        {
            long size = 0;

            IEnumerable<String> fileSystemEntries = null;
            try
            {
                fileSystemEntries = Directory.EnumerateFileSystemEntries(path);
            }
            catch (Exception e)
            {
                return 0;
            }

            foreach (String name in fileSystemEntries)
            {
                try
                {
                    if (Directory.Exists(name))
                    {
                        size += GetDirectorySize(name);
                    }
                    else
                    {
                        FileInfo info = new FileInfo(name);
                        size += info.Length;
                    }
                }
                catch (Exception e)
                {
                }
            }

            return size;
        }

        /// <summary>
        /// Scales a 64-bit progress value into int range by dividing by powers of 1024 until total
        /// fits. E.g. total 5,000,000,000 needs one step, giving factor 1024, so progress
        /// 2,500,000,000 returns 2,441,406. Only progress is returned; total is not scaled.
        /// </summary>
        internal static int ProgressLongToInt(Int64 progress, Int64 total)
        {
            Int64 nFacor = 1;

            while (total / nFacor >= Int32.MaxValue)
            {
                nFacor *= 1024;
            }

            progress /= nFacor;
            return (int)progress;
        }

        internal static String PrintSpeed(double speed, int nChars)
        {
            String[] units = { "Kbit/sec", "Mbit/sec", "Gbit/sec" };
            String unit = "B";

            // The input is multiplied by 8000 before the unit loop. Each step divides by 1000 and
            // moves up one unit while the value is at least 1000. E.g. speed 2.5 gives 20000, then
            // 20 Kbit/sec, printed "20.00 Kbit/sec"; speed 0.1 gives 800, which keeps unit "B".
            double v = speed * 8 * 1000;
            foreach (String u in units)
            {
                if (v / 1000 < 1)
                {
                    break;
                }

                v = v / 1000;
                unit = u;
            }

            // AddSpaces only pads, so a string longer than nChars is returned whole.
            String str = PrintRound(v) + " " + unit;
            str = AddSpaces(str, nChars);
            return str;
        }

        /// <summary>
        /// Always prints two decimals. E.g. 3.456 floors to "3.45" and 3.5 becomes "3.50". For 20
        /// there is no separator, so "." and "00" are appended, giving "20.00".
        /// </summary>
        internal static String PrintRound(double v)
        {
            String str = "" + Round(v, 2);
            // The number is converted with the current culture, so the separator may be a comma;
            // GetDecimalSeparator finds whichever one appears.
            char decimalSeparator = GetDecimalSeparator(str);
            int nSeparatorPos = str.IndexOf(decimalSeparator);
            if (nSeparatorPos < 0)
            {
                return str + decimalSeparator + "00";
            }

            int n = 2 - (str.Length - nSeparatorPos - 1);
            for (; n > 0; n--)
            {
                str = str + "0";
            }

            return str;
        }

        internal static double Round(double v, int digits)
        {
            // Floors rather than rounding to nearest. E.g. 1.999 with 2 digits gives 1.99, and
            // negative values move away from zero, so -1.231 gives -1.24.
            double nRadix = Math.Pow(10, digits);
            return Math.Floor(v * nRadix) / nRadix;
        }

        /// <summary>
        /// Left-pads with spaces to nChars characters; -1, or a string already that long, leaves it
        /// unchanged. E.g. "5%" with 4 gives "  5%".
        /// </summary>
        internal static String AddSpaces(String str, int nChars)
        {
            if (nChars != -1 && str.Length < nChars)
            {
                StringBuilder builder = new StringBuilder();
                for (int i = str.Length; i < nChars; i++)
                {
                    builder.Append(' ');
                }

                str = builder.ToString() + str;
            }
            return str;
        }

        /// <summary>
        /// Returns the comma if s contains one, else the period if present, and a period when
        /// neither appears.
        /// </summary>
        internal static char GetDecimalSeparator(String s)
        {
            char[] separators =  {',','.'};
            foreach (char separator in separators)
            {
                if (s.IndexOf(separator) >= 0)
                {
                    return separator;
                }
            }

            return '.';
        }

        internal static bool IsAppRunning(String app)
        {
            // Doubled backslashes are collapsed and case is ignored. Then app is matched as a
            // substring of each process's main module path, so a partial path or a bare file name
            // also matches.
            app = app.Replace(@"\\", @"\").ToLower();

            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    // The current process is skipped so the app does not find itself.
                    if (process.Id == Process.GetCurrentProcess().Id)
                    {
                        continue;
                    }

                    // Reading modules can throw, e.g. for a process that has exited or cannot be
                    // accessed; such processes are skipped by the empty catch.
                    String path = process.Modules[0].FileName.ToLower();
                    if (path.Contains(app))
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                }
            }

            return false;
        }

        private static readonly ILog logger = LogManager.GetLogger("Utils");

        internal static String[] GetCommandLineArgs()
        {
            return ParseCommandLineArgs(Environment.CommandLine);
        }

        /// <summary>
        /// Splits a command line on spaces and tabs, treating a double-quoted span as one argument
        /// without its quotes. currChar holds the state: a blank while reading unquoted text, a
        /// quote inside quotes, and '\0' right after a closing quote. E.g. app.exe "a b" c yields
        /// app.exe, a b and c.
        /// </summary>
        internal static String[] ParseCommandLineArgs(String cmd)
        {
            List<String> args = new List<String>();
            int start = 0;
            // A space state at the start lets an unquoted first argument count.
            char currChar = ' ';

            for (int i = 0; i < cmd.Length; i++)
            {
                if (cmd[i] == '"')
                {
                    if (currChar == '"')
                    {
                        args.Add(cmd.Substring(start, i - start));
                        currChar = '\0';
                    }
                    else
                    {
                        start = i + 1;
                        currChar = cmd[i];
                    }
                }
                else if (cmd[i] == ' ' || cmd[i] == '\t')
                {
                    if (currChar != '"')
                    {
                        // The blank that ends an argument also starts the next one.
                        String arg = cmd.Substring(start, i - start).Trim();
                        // The '\0' check drops the text before this blank when that text closed a
                        // quoted argument, which was already added.
                        if (currChar != '\0' && arg.Length > 0)
                        {
                            args.Add(arg);
                        }
                        start = i;
                        currChar = cmd[i];
                    }
                }
            }

            // Adds a trailing unquoted argument. An unclosed quote also lands here, giving the
            // text from after the quote to the end.
            if (currChar != '\0' && cmd.Substring(start).Trim().Length > 0)
            {
                args.Add(cmd.Substring(start).Trim());
            }

            return args.ToArray();
        }

        /// <summary>
        /// The old directory is deleted only after the whole copy returns. If the copy throws, the
        /// exception propagates and the source stays.
        /// </summary>
        internal static void MoveDirectory(String oldDir, String newDir)
        {
            // Copy each file into the new directory.
            CopyDirectory(new DirectoryInfo(oldDir), new DirectoryInfo(newDir));

            Directory.Delete(oldDir, true);
        }

        internal static void CopyDirectory(String oldDir, String newDir)
        {
            CopyDirectory(new DirectoryInfo(oldDir), new DirectoryInfo(newDir));
        }

        /// <summary>
        /// Creates the target if needed, overwrites files of the same name, and recurses into each
        /// subdirectory. Files already in the target that the source lacks are kept.
        /// </summary>
        internal static void CopyDirectory(DirectoryInfo source, DirectoryInfo target)
        {

            if (!Directory.Exists(target.FullName))
            {
                Directory.CreateDirectory(target.FullName);
            }

            // Copy each file into it's new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                CopyDirectory(diSourceSubDir, nextTargetSubDir);
            }
        }

        private static Random random = new Random();

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes of str as 64 lowercase hex characters.
        /// </summary>
        public static string ComputeHash(string str)
        {
            var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(str));
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
                    
            return sb.ToString();
        }

        public static String RandomFileName()
        {
            return "" + Random(1000, 1000000);
        }

        /// <summary>
        /// The result lies in [min, max), with max excluded, so RandomFileName yields 1000 to
        /// 999999. Next throws ArgumentOutOfRangeException if max is below min.
        /// </summary>
        public static int Random(int min, int max)
        {
            return min + random.Next(max - min);
        }


        /// <summary>
        /// Maps the list item under point p back to its data item, or returns null when no item is
        /// there.
        /// </summary>
        public static object GetObjectAtPoint(ListView control, Point p)
        {
            ListViewItem item = GetContainerAtPoint(control, p);
            if (item == null)
            {
                return null;
            }
            return control.ItemContainerGenerator.ItemFromContainer(item);
        }

        public static ListViewItem GetContainerAtPoint(ListView control, Point p)
        {
            // Starts from the deepest visual hit and walks up the parents until it reaches a
            // ListViewItem or the tree root. The as-cast yields null when the root is not an item.
            HitTestResult hit = VisualTreeHelper.HitTest(control, p);
            if (hit == null)
                return null;
            DependencyObject obj = hit.VisualHit;
            while (VisualTreeHelper.GetParent(obj) != null && !(obj is ListViewItem))
                obj = VisualTreeHelper.GetParent(obj);
            return obj as ListViewItem;
        }


        /// <summary>
        /// In list mode, the vertical offset and viewport height are used directly as item indices.
        /// In thumbnail mode, the range comes from the VirtualizingTilePanel found under the list's
        /// ItemsPresenter, and 0,0 is returned if there is none. end is then clamped to the last
        /// index, so an empty list gives end -1.
        /// </summary>
        public static void GetVisibleRange(ScrollViewer scrollViewer, PageMode mode,
                ListView listView, out int start, out int end)
        {
            start = 0;
            end = 0;

            switch (mode)
            {
                case PageMode.ListMode:
                    start = (int)scrollViewer.VerticalOffset;
                    end = (int)(scrollViewer.VerticalOffset + scrollViewer.ViewportHeight);
                    break;
                case PageMode.ThumbMode:
                    {
                        ItemsPresenter presenter = GetVisualChild<ItemsPresenter>(listView);
                        VirtualizingTilePanel tilePanel = GetVisualChild<VirtualizingTilePanel>(presenter);
                        if (tilePanel == null)
                        {
                            return;
                        }

                        tilePanel.GetVisibleRange(out start, out end);
                        break;
                    }
            }

            if (end >= listView.Items.Count)
            {
                end = listView.Items.Count - 1;
            }
            
        }

        /// <summary>
        /// Depth-first search that returns the first T in child order, searching each child's
        /// subtree before the next sibling. parent itself is not tested, and the result is null if
        /// nothing matches.
        /// </summary>
        public static T GetVisualChild<T>(DependencyObject parent) where T : Visual
        {
            T child = default(T);

            int numVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < numVisuals; i++)
            {
                Visual v = (Visual)VisualTreeHelper.GetChild(parent, i);
                child = v as T;
                if (child == null)
                {
                    child = GetVisualChild<T>(v);
                }
                if (child != null)
                {
                    break;
                }
            }
            return child;
        }

        /// <summary>
        /// Does nothing when the list has no ScrollViewer in its visual tree.
        /// </summary>
        public static void ScrollToHome(ListView listview)
        {
            ScrollViewer scrollViewer = GetScrollViewer(listview);
            if (scrollViewer == null)
            {
                return;
            }

            scrollViewer.ScrollToHome();
        }


        /// <summary>
        /// Works like GetVisualChild but tests o itself first, so a ScrollViewer passed in is
        /// returned as is.
        /// </summary>
        public static ScrollViewer GetScrollViewer(DependencyObject o)
        {
            if (o is ScrollViewer)
            { 
                return o as ScrollViewer;  
            }
            
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
            {
                var child = VisualTreeHelper.GetChild(o, i);
 
                var result = GetScrollViewer(child);
                if(result == null)
                {
                    continue;
                }
                else
                {
                    return result;
                }
            }

            return null;
        }
    }
}
