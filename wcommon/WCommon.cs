/*
 * Holds the configuration names shared by the programs and the helpers built on them. Path helpers
 * locate the running assembly's folder and create a file's parent folder before it is written; the
 * downloader relies on the latter. Elevation helpers relaunch or start processes with the runas
 * verb. Process helpers stop other copies of a named program. The event log helpers register the
 * source that WriteEventLog then writes under. CheckSettings recovers from a per-user
 * configuration file that fails to load by deleting it.
 */
using System;
using System.IO;

using System.Diagnostics;
using System.Reflection;
using System.Configuration;
using System.Security.Principal;

namespace wcommon
{
    public partial class WCommon
    {
        /// <summary>
        /// Read from the RemoteFolderUrl app setting. The fallback applies only when the key is
        /// absent, because an empty value is not null and is kept.
        /// </summary>
        public static readonly string APP_REMOTEFOLDE_URL = ConfigurationManager.AppSettings["RemoteFolderUrl"] ?? "https://storage.googleapis.com/downloads.torvibex.example/torvibex-win";
        public static readonly string APPS_PACKAGENAME = "apps";
        public static readonly string INSTALLERSCRIPTS_PACKAGENAME = "installer-scripts";

        public static readonly string APP_AUTOUPDATE_NAME = "wautoupdate";
        public static readonly string APP_AUTOUPDATE_FOLDER = "wautoupdate";
        public static readonly string APP_AUTOUPDATE_FOLDER1 = "wautoupdate1";
        public static readonly string APP_LAUNCHERPROCESS_NAME = "wlauncher";
        /// <summary>
        /// Launcher file names carry no extension, so callers append ".exe" themselves, as MainForm
        /// does.
        /// </summary>
        public static readonly string APP_LAUNCHERFILE_NAME = APP_LAUNCHERPROCESS_NAME;

        public static readonly string APP_BROWSERINSTALLPROCESS_NAME = "ChromeStandaloneSetup64";
        /// <summary>
        /// Unlike the other file names, this one already includes ".exe".
        /// </summary>
        public static readonly string APP_BROWSERINSTALLFILE_NAME = APP_BROWSERINSTALLPROCESS_NAME + ".exe";
        public static readonly string APP_BROWSERAPPPROCESS_NAME = "chrome";

        public static readonly string APP_SETUPPROCESS_NAME = "wsetup";

        public static readonly string APP_UPDATERPROCESS_NAME = "wupdater";
        public static readonly string APP_UPDATERFILE_NAME = APP_UPDATERPROCESS_NAME;

        public static readonly string APP_SHORTCUTPROCESS_NAME = "wshortcut";
        public static readonly string APP_SHORTCUTFILE_NAME = APP_SHORTCUTPROCESS_NAME;

        public static readonly string TORVIBEX_APP_URL = "https://www.torvibex.example/apps/";

        public static readonly string TORVIBEX_EVENTLOG_SOURCE = "Torvibex";
        public static readonly string TORVIBEX_EVENTLOG_LOGNAME = "Application";

        public  static readonly int EVENTID_WLAUNCHER_STARTINGPOS = 1100;


        /// <summary>
        /// Cuts at the last directory separator, so "C:\a\b" gives "C:\a" and "C:\a\" gives "C:\a".
        /// A path with no separator makes LastIndexOf return -1, and Substring then throws.
        /// </summary>
        public static string GetParentFolder(string folderPath)
        {
            return folderPath.Substring(0, folderPath.LastIndexOf(Path.DirectorySeparatorChar));
        }

        public static string GetAppFolder()
        {
            // CodeBase is a file URI. GetDirectoryName turns its slashes into backslashes and
            // keeps a "file:" prefix, which the branches below strip.
            string codeBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
            if (codeBase.StartsWith(@"file:\"))
            {
                codeBase = codeBase.Substring(@"file:\".Length);
            }
            else if (codeBase.StartsWith("file:"))
            {
                codeBase = codeBase.Substring("file:".Length);
            }
            return codeBase;

        }

        /// <summary>
        /// Returns true when already running as administrator. Otherwise it starts an elevated copy
        /// with the same arguments, each quoted (trailing backslashes doubled so that they do not
        /// escape the closing quote), and returns false so the caller stops. It also returns false
        /// when elevation is refused.
        /// </summary>
        public static bool AutoElevate()
        {
            if (IsAdministrator() == false)
            {
                // Restart program and run as admin
                string[] cmdParms = Environment.GetCommandLineArgs();
                string cmdParm = "";
                // Index 0 is the program's own path and is skipped, because the relaunch names the
                // executable separately.
                for(int i=1; i < cmdParms.Length; i++)
                {
                    // Counts trailing backslashes and doubles them. An argument such as C:\dir\
                    // becomes "C:\dir\\", so its closing quote still ends the argument.
                    string backslashes = new string('\\', cmdParms[i].Length - cmdParms[i].TrimEnd('\\').Length);
                    cmdParm += "\"" + cmdParms[i] + backslashes + "\" ";
                }

                ProcessStartInfo ProcessInfo = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName);
                // The runas verb asks the user for elevation. If the user refuses, Process.Start
                // throws, and the catch below handles it.
                ProcessInfo.Verb = "runas";
                ProcessInfo.Arguments = cmdParm;

                try
                {
                    Process.Start(ProcessInfo);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Please run this program with Admin rights to see all properties: " + ex.Message);

                }

                return false; // already restarted, exit the flow
            }
            else
            {
                return true; //already admin. Continue flow

            }
        }

        public static bool IsAdministrator()
        {
            // A member of Administrators who is not elevated under UAC gets false here.
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
        /// <summary>
        /// Sets Verb on the caller's own startInfo object. Returns null when the start throws,
        /// including when elevation is refused.
        /// </summary>
        public static Process RunAsAdmin(ProcessStartInfo startInfo)
        {
            startInfo.Verb = "runas";
            try
            {
                return Process.Start(startInfo);
            }
            catch(Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Returns the parent folder, created if needed, or null when none can be derived.
        /// "C:\a\b.txt" creates and returns "C:\a". "b.txt" and "\b.txt" give null. "C:\b.txt"
        /// returns "C:".
        /// </summary>
        public static string EnsureParentFolderExist(string path)
        {
            if (path == null)
            {
                return null;
            }
            // Forward slashes are normalised so that URL-style paths split the same way.
            path = path.Replace("/", "\\");
            int n = path.LastIndexOf("\\");
            if (n <= 0)
            {
                return null;
            }
            String folderPath = path.Substring(0, n);
            if (folderPath.Length < 2)
            {
                return null;
            }
            // For a UNC path, "\\server\f" gives "\\server". It has no backslash after index 2, so
            // it is returned unchecked. "\\server\share\f" gives "\\server\share", which goes on
            // to the existence check below.
            if (folderPath.StartsWith(@"\\"))
            {
                if (folderPath.Length < 3)
                {
                    return null;
                }
                else if (folderPath.IndexOf(@"\", 2) <= 0)
                {
                    return folderPath;
                }

            }
            else
            {
                // A drive such as "C:" is treated as a root and returned without being checked.
                if (folderPath.IndexOf("\\") < 0 && folderPath.EndsWith(":"))
                {
                    return folderPath;

                }
            }
            
            DirectoryInfo folderInfo = new DirectoryInfo(folderPath);
            if (!folderInfo.Exists)
            {
                // CreateDirectory also creates missing intermediate folders. It throws on errors
                // such as denied access rather than returning, so the null below covers only a
                // folder that still does not appear.
                Directory.CreateDirectory(folderPath);
                folderInfo = new DirectoryInfo(folderPath);
                if (!folderInfo.Exists)
                {
                    return null;
                }
            }
            return folderPath;
        }

        public static string EnsureAppFolderExist()
        {
            string folderPath = GetAppFolder();
            DirectoryInfo folderInfo = new DirectoryInfo(folderPath);
            if (!folderInfo.Exists)
            {
                Directory.CreateDirectory(folderPath);
            }
            return folderPath;
        }


        /// <summary>
        /// Kills every process with this name (without ".exe") except the caller. Kill is
        /// immediate, so the target gets no chance to save. One that has exited meanwhile is
        /// skipped; one that can't be killed is thrown about once the others are killed.
        /// </summary>
        public static void TerminateApp2(string processName)
        {
            // Comparing by Id spares only the calling process. Other instances of the same program
            // are still killed.
            Process thisprocess = Process.GetCurrentProcess();
            Exception failure = null;
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                if (process.Id != thisprocess.Id)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // It exited after the listing.
                    }
                    catch (Exception ex)
                    {
                        // If several kills fail, only the last exception is kept and rethrown.
                        failure = ex;
                    }
                }
                // Each listed process handle is disposed, including the caller's own entry, which
                // is skipped.
                process.Dispose();
            }
            thisprocess.Dispose();
            if (failure != null)
            {
                throw failure;
            }
        }


        public static void CloseApp(string processName)
        {
            // Only asks each process to close its main window and does not wait. A process without
            // a main window is left running.
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                process.CloseMainWindow();
            }

        }

        public static void DeleteEventLogSourceIfNeeded()
        {
            // Checking for, deleting and creating sources needs administrator rights. MainForm
            // calls delete and then create so that the source is registered to the configured log.
            if (EventLog.SourceExists(TORVIBEX_EVENTLOG_SOURCE))
            {
                EventLog.DeleteEventSource(TORVIBEX_EVENTLOG_SOURCE);
            }
        }

        public static void CreateEventLogSourceIfNeeded()
        {
            // Create the source, if it does not already exist.
            if (!EventLog.SourceExists(TORVIBEX_EVENTLOG_SOURCE))
            {
                EventLog.CreateEventSource(TORVIBEX_EVENTLOG_SOURCE, TORVIBEX_EVENTLOG_LOGNAME);
                Console.WriteLine("Created EventLog Source " + TORVIBEX_EVENTLOG_SOURCE);
            }
        }

        public static void WriteEventLog(EventLogEntryType type, int myApplicatinEventId, string message)
        {
            using (EventLog myLog = new EventLog())
            {
                myLog.Source = TORVIBEX_EVENTLOG_SOURCE;
                myLog.Log = TORVIBEX_EVENTLOG_LOGNAME;

                // Every entry gets category 1 and the same fixed four bytes of raw data. Only the
                // type, event id and message vary.
                short myCategory = 1;
                byte[] myRawData = new byte[4] { 1, 1, 1, 1 };
                Console.WriteLine("Writing to EventLog.. ");
                myLog.WriteEntry(message, type, myApplicatinEventId, myCategory, myRawData);
            }
        }

        // check if the settings are pointing at an empty or invalid file
        // Return true if the file is deleted
        public static bool CheckSettings()
        {
            bool wasFileDeleted = false;
            try
            {
                // The result is discarded. The call only tests whether the per-user configuration
                // loads.
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);

            }
            catch (ConfigurationErrorsException ex)
            {
                string filename = string.Empty;

                // The failing file name is taken from the exception itself, or else from an inner
                // configuration exception. If neither has one, nothing is deleted and false is
                // returned.
                if (!string.IsNullOrEmpty(ex.Filename))
                    filename = ex.Filename;
                else
                {
                    var inner = ex.InnerException as ConfigurationErrorsException;
                    if (inner != null && !string.IsNullOrEmpty(inner.Filename))
                        filename = inner.Filename;
                }

                // Deletion happens only for a file that exists. Other exception types are not
                // caught and propagate to the caller.
                if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
                {
                    var fi = new FileInfo(filename);

                    // build a filesystem watch,
                    using (var watcher = new FileSystemWatcher(fi.Directory.FullName, fi.Name))
                    {
                        // make sure the file doesn't exist..
                        File.Delete(filename);

                        // The watcher only listens while WaitForChanged runs, so a deletion that
                        // completes just before it is missed; each wait is short and the file is
                        // checked again.
                        wasFileDeleted = true;
                        // while the file still exist..
                        while (File.Exists(filename))
                        {
                            // wait for it to be deleted!
                            watcher.WaitForChanged(WatcherChangeTypes.Deleted, 100);
                        }
                    }
                }
            }
            // True only when a broken configuration file was found and deleted in this call.
            return wasFileDeleted;
        }


    }

}
