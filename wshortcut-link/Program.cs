/*
 * Creates a Windows shortcut (.lnk) inside a shell special folder chosen by its numeric id,
 * pointing at an executable in a given folder. Main checks the argument count and turns every
 * argument after the fourth into a quoted argument string for the link. CreateShortcutForAllUsers
 * then resolves the special folder through GetSpecialFolder and creates any missing parent
 * folders. It saves the link through the Windows Script Host shortcut object. Any exception is
 * printed with its whole inner-exception chain, and the process then exits with code 1.
 */
using System;
using System.Runtime.InteropServices;
using wcommon;
using IWshRuntimeLibrary;

namespace wshortcut
{
    class Program
    {
        /// <summary>
        /// Fills the StringBuilder with the path of the shell folder for a CSIDL value; with
        /// fCreate false, a folder that does not exist yet is not created.
        /// </summary>
        [DllImport("shell32.dll")]
        static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] System.Text.StringBuilder lpszPath, int nFolder, bool fCreate);

        static void Main(string[] args)
        {
            // Four positional arguments are needed. Only those after index 3 reach the shortcut's
            // argument string.
            if (args.Length < 4)
            {
                Console.WriteLine("Required arguments: <folder-id> <link name> <exe name> <folder path> <optional argument for the link>");
                Environment.Exit(1);
            }
            try
            {
                string folderId = args[0];
                string linkName = args[1];
                string exeName = args[2];
                string folderPath = args[3];
                string description = "";
                string launchArguments = "";
                for (int i = 4; i < args.Length; i++)
                {
                    // Each extra argument is wrapped in double quotes and preceded by a space, so
                    // the result starts with a space; "a b" then "c" gives ` "a b" "c"`. Trailing
                    // backslashes are doubled so that they do not escape the closing quote.
                    string backslashes = new string('\\', args[i].Length - args[i].TrimEnd('\\').Length);
                    launchArguments += " \"" + args[i] + backslashes + "\"";
                }
                // The description passed here stays the empty string set above.
                CreateShortcutForAllUsers(folderId, linkName, folderPath, exeName, launchArguments, description);
            } catch (Exception ex) {
                PrintException(ex);
                Environment.Exit(1);
            }
        }

        private static void PrintException(Exception ex)
        {
            // Prints the outer exception first and then each inner one, so the root cause comes
            // last.
            while(ex != null)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.Source);
                Console.WriteLine(ex.StackTrace);

                ex = ex.InnerException;
            }
        }

        private static void CreateShortcutForAllUsers(string folderId, string linkName,
            string folderPath,
            string exeName, /* exe name without fullpath*/
            string launchArguments,
            string description)
        {
            // A non-numeric folder id makes int.Parse throw, which Main reports. A link name with
            // backslashes, such as "App\Run", puts the link at <special folder>\App\Run.lnk, so
            // the parent folder may first need creating.
            string linkFullPath = System.IO.Path.Combine( GetSpecialFolder(int.Parse(folderId)), linkName + ".lnk" );
            string parentFolder = WCommon.GetParentFolder(linkFullPath);
            if(!System.IO.Directory.Exists(parentFolder))
            {
                System.IO.Directory.CreateDirectory(parentFolder);
            }
            var shell = new WshShell();
            var shortcut = (IWshShortcut)shell.CreateShortcut(linkFullPath);
            // With folderPath "C:\Apps" and exeName "tool.exe", the target and the icon are both
            // "C:\Apps\tool.exe".
            shortcut.TargetPath = folderPath + System.IO.Path.DirectorySeparatorChar + exeName;
            shortcut.WorkingDirectory = folderPath;
            shortcut.IconLocation = folderPath + System.IO.Path.DirectorySeparatorChar + exeName;
            shortcut.Arguments = launchArguments;
            shortcut.Description = description;
            // Nothing is written to disk until Save; it creates or overwrites the .lnk file at
            // linkFullPath.
            shortcut.Save();
        }

        public static string GetSpecialFolder(Int32 folderId)
        {
            // 260 is MAX_PATH, the buffer size this shell function expects.
            var sb = new System.Text.StringBuilder(260);
            // A folder id that the shell can't resolve gives false and an empty buffer.
            if (!SHGetSpecialFolderPath(IntPtr.Zero, sb, folderId, false))
            {
                throw new System.IO.DirectoryNotFoundException("No special folder has the id " + folderId);
            }
            return sb.ToString();
        }
    }
}
