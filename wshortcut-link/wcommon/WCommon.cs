/*
 * Collects shared helpers as static members of one class, with no mutable state between calls.
 * Fixed strings name packages, processes, files and an event-log source. Path helpers find the
 * program's own folder and create parent folders. Elevation helpers check for administrator rights
 * and relaunch under the "runas" verb. Process helpers kill or close programs by name, and
 * event-log helpers register a source and write entries. CheckSettings deletes a per-user
 * configuration file that fails to load.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Configuration;
using System.Security.Principal;
using System.Reflection;
using wcommon;

namespace wcommon
{
    public class WCommon
    {
        /// <summary>
        /// Callback signatures for reporting a string, completion, and integer progress.
        /// </summary>
        public delegate void StringRerport(string value);
        public delegate void VoidCompleted();
        public delegate void IntegerReport(int progress);

        public static readonly string APP_REMOTEFOLDE_URL = "https://storage.googleapis.com/downloads.torvibex.com/torvibex-win";

        public static readonly string APPS_PACKAGENAME = "apps";
        public static readonly string INSTALLERSCRIPTS_PACKAGENAME = "installer-scripts";

        public static readonly string APP_AUTOUPDATE_NAME = "wautoupdate";
        public static readonly string APP_AUTOUPDATE_FOLDER = APP_AUTOUPDATE_NAME;
        /// <summary>
        /// Gives a second folder name next to the first: "wautoupdate" and "wautoupdate1".
        /// </summary>
        public static readonly string APP_AUTOUPDATE_FOLDER1 = APP_AUTOUPDATE_NAME + "1";
        public static readonly string APP_LAUNCHERPROCESS_NAME = "wlauncher";
        public static readonly string APP_LAUNCHERFILE_NAME = APP_LAUNCHERPROCESS_NAME; // on Windows without .exe
        public static readonly string APP_BROWSERINSTALLPROCESS_NAME = "ChromeStandaloneSetup64";
        public static readonly string APP_BROWSERINSTALLFILE_NAME = APP_BROWSERINSTALLPROCESS_NAME + ".exe";
        public static readonly string APP_BROWSERAPPPROCESS_NAME = "chrome";
        public static readonly string APP_SETUPPROCESS_NAME = "wsetup";
        public static readonly string APP_UPDATERPROCESS_NAME = "wupdater";
        public static readonly string APP_UPDATERFILE_NAME = APP_UPDATERPROCESS_NAME; // on Windows without .exe
        public static readonly string APP_SHORTCUTPROCESS_NAME = "wshortcut";
        public static readonly string APP_SHORTCUTFILE_NAME = APP_SHORTCUTPROCESS_NAME; // on Windows without .exe

        public static readonly string TORVIBEX_APP_URL = "https://www.torvibex.com/apps/";
        public static readonly string TORVIBEX_EVENTLOG_SOURCE = "Torvibex";
        public static readonly string TORVIBEX_EVENTLOG_LOGNAME = "Application";

        public static readonly int EVENTID_WLAUNCHER_STARTINGPOS = 1100;

        /// <summary>
        /// Cuts the path at its last backslash, so "C:\a\b.lnk" gives "C:\a". Forward slashes are
        /// not treated as separators here.
        /// </summary>
        public static string GetParentFolder(string folderPath)
        {
            int lastIndex = folderPath.LastIndexOf('\\');
            return folderPath.Substring(0, lastIndex);
        }

        public static string GetAppFolder()
        {
            string appFolder = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
            if (appFolder.StartsWith("file:\\"))
                appFolder = appFolder.Substring("file:\\".Length);
            return appFolder;
        }

        public static bool AutoElevate()
        {
            // Returns false both when the elevated copy starts and when it fails to start. It
            // returns true only when the current process already has administrator rights.
            if (!IsAdministrator())
            {
                string[] args = System.Environment.GetCommandLineArgs();
                string arguments = "";
                // Starts at 1 because index 0 is the program path, which is passed separately as
                // the file to start.
                for (int i = 1; i < args.Length; i++)
                {
                    // Arguments are re-quoted one by one, with trailing backslashes doubled so that
                    // they do not escape the closing quote; an argument that itself contains a quote
                    // is not escaped.
                    string backslashes = new string('\\', args[i].Length - args[i].TrimEnd('\\').Length);
                    arguments += "\"" + args[i] + backslashes + "\" ";
                }

                // Relaunches the same executable. The "runas" verb makes Windows show the
                // elevation prompt.
                ProcessStartInfo proc = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName)
                {
                    Verb = "runas",
                    Arguments = arguments
                };
                try
                {
                    Process.Start(proc);
                }
                catch (Exception ex)
                {
                    // Declining the elevation prompt surfaces here as an exception, so it is
                    // reported instead of ending the program.
                    Console.WriteLine("Please run this program with Admin rights to see all properties: " + ex.Message);
                }
                return false;
            }
            else
                return true; // we are already elevated
        }

        public static bool IsAdministrator()
        {
            // Under UAC, an administrator running without elevation has a filtered token, and this
            // returns false.
            return (new WindowsPrincipal(WindowsIdentity.GetCurrent()))
            .IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static Process RunAsAdmin(ProcessStartInfo startInfo)
        {
            // Changes the caller's ProcessStartInfo in place. Any failure to start, including a
            // declined prompt, is swallowed and gives null.
            startInfo.Verb = "runas";

            try
            {
                return Process.Start(startInfo);
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Returns the parent folder of path and creates it if it is missing. It returns null when
        /// no usable parent exists or creation did not take effect. For example, "C:\a\b.txt" gives
        /// "C:\a".
        /// </summary>
        public static string EnsureParentFolderExist(string path)
        {
            if(path == null)
            {
                return null;
            }
            // Normalizes separators first, so "C:/a/b.txt" is handled like "C:\a\b.txt".
            path = path.Replace("/", "\\");

            int lastBackslashPos = path.LastIndexOf("\\");
            // A path with no backslash ("a.txt", -1) or only a leading one ("\a.txt", 0) has no
            // parent to return.
            if (lastBackslashPos <= 0)
            {
                return null;
            }
            string parentFolder = path.Substring(0, lastBackslashPos);
            // Rejects a one-character parent, as from "C\x".
            if(parentFolder.Length < 2)
            {
                return null;
            }
            // For a UNC path, "\\srv\f" gives "\\srv". That has no backslash after index 2, so the
            // server name is returned without a directory check. "\\srv\share\f" goes on to the
            // existence check.
            if (parentFolder.StartsWith("\\\\"))
            {
                if (parentFolder.Length < 3)
                {
                    return null;
                }
                if (parentFolder.IndexOf("\\", 2) <= 0)
                {
                    return parentFolder;
                }
            }else
            {
                // A drive such as "C:" is a root and is returned as is.
                if(parentFolder.IndexOf("\\") < 0 && parentFolder.EndsWith(":"))
                {
                    return parentFolder;
                }
            }
            DirectoryInfo parentFolderInfo = new DirectoryInfo(parentFolder);
            if(!parentFolderInfo.Exists)
            {
                Directory.CreateDirectory(parentFolder);
                // Checks again after creating, so a folder that still cannot be seen gives null.
                if (!new DirectoryInfo(parentFolder).Exists)
                {
                    return null;
                }
            }
            return parentFolder;
        }
        public static string EnsureAppFolderExist()
        {
            // Creates the program's own folder if it is missing, and returns it either way.
            string appFolder = GetAppFolder();
            DirectoryInfo appFolderInfo = new DirectoryInfo(appFolder);
            if(!appFolderInfo.Exists)
            {
                Directory.CreateDirectory(appFolder);
            }
            return appFolder;
        }

        /// <summary>
        /// Kills every process with this name except the current one, so a program can stop its
        /// other instances without ending itself. One that has exited meanwhile is skipped; one
        /// that can't be killed is thrown about once the others are killed.
        /// </summary>
        public static void TerminateApp2(string processName)
        {
            Process current = Process.GetCurrentProcess();
            var prcsSameName = Process.GetProcessesByName(processName);
            Exception failure = null;

            foreach (Process myProcess in prcsSameName)
            {
                if (myProcess.Id != current.Id)
                {
                    try
                    {
                        myProcess.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // It exited after the listing.
                    }
                    catch (Exception ex)
                    {
                        // Only the last failure is kept; earlier ones are overwritten before the
                        // single throw below.
                        failure = ex;
                    }
                }
                // Every listed Process object is disposed, including the entry for the current
                // process.
                myProcess.Dispose();
            }
            current.Dispose();
            if (failure != null)
            {
                throw failure;
            }
        }

        public static void CloseApp(string processName)
        {
            var prcsSameName = Process.GetProcessesByName(processName);

            foreach (Process myProcess in prcsSameName)
            {
                // Asks each main window to close rather than forcing it. This does not wait, and a
                // process without a main window is left running.
                myProcess.CloseMainWindow();
            }
        }

        public static void DeleteEventLogSourceIfNeeded()
        {
            // Checking, creating and deleting event sources usually needs administrator rights.
            if (EventLog.SourceExists(TORVIBEX_EVENTLOG_SOURCE))
            {
                EventLog.DeleteEventSource(TORVIBEX_EVENTLOG_SOURCE);
            }
        }
        public static void CreateEventLogSourceIfNeeded()
        {
            if (!EventLog.SourceExists(TORVIBEX_EVENTLOG_SOURCE))
            {
                // Registers the source against the Application log, so entries written with this
                // source land there.
                EventLog.CreateEventSource(TORVIBEX_EVENTLOG_SOURCE, TORVIBEX_EVENTLOG_LOGNAME);
                Console.WriteLine("Created EventLog Source " + TORVIBEX_EVENTLOG_SOURCE);
            }
        }

        /// <summary>
        /// Writes one entry under the shared source to the Application log. The EventLog object is
        /// disposed after each entry.
        /// </summary>
        public static void WriteEventLog(EventLogEntryType type, int myApplicatinEventId, string message)
        {
            using (EventLog myLog = new EventLog())
            {
                myLog.Source = TORVIBEX_EVENTLOG_SOURCE;
                myLog.Log = TORVIBEX_EVENTLOG_LOGNAME;

                // Send an event of the given type to the log with a data array.
                // Category 1 and the four-byte data array are fixed for every entry.
                Int16 nCategory = 1;
                byte[] rawData = new byte[] { 1, 1, 1, 1 };

                Console.WriteLine("Writing to EventLog.. ");
                myLog.WriteEntry(message, type, myApplicatinEventId, nCategory, rawData);
            }

        }

        /// <summary>
        /// Returns true only when the per-user configuration failed to load and its file was
        /// deleted. The next load can then start from defaults.
        /// </summary>
        public static bool CheckSettings()
        {
            bool wasBroken = false;

            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch (ConfigurationErrorsException e)
            {
                string filename = string.Empty;
                // The failing file name may be on the exception itself or on an inner
                // configuration exception. The outer one is preferred.
                if (!String.IsNullOrEmpty(e.Filename))
                {
                    filename = e.Filename;
                }
                else if (e.InnerException is ConfigurationErrorsException exception && !String.IsNullOrEmpty(exception.Filename))
                {
                    filename = exception.Filename;
                }

                // When no file name is known or the file is already gone, nothing is deleted and
                // the result stays false.
                if (!String.IsNullOrEmpty(filename) && File.Exists(filename))
                {
                    // Get information about the configuration file.
                    var fileInfo = new FileInfo(filename);

                    // Setup a new file watcher to catch the settings file being deleted
                    using (var fileSystemWatcher = new FileSystemWatcher(fileInfo.Directory.FullName, fileInfo.Name))
                    {
                        // Delete the entire configuration file.
                        File.Delete(filename);

                        // Set before the wait, since the file has already been deleted by this
                        // point.
                        wasBroken = true;

                        // Wait for the file to be deleted
                        while (File.Exists(filename))
                        {
                            // The watcher only listens while it waits, so a deletion that completes
                            // just before is missed; each wait is short and the file is checked again.
                            fileSystemWatcher.WaitForChanged(WatcherChangeTypes.Deleted, 100);
                        }
                    }
                }
            }

            return wasBroken;
        }
    }
}
