/*
 * Static helpers for fetching and unpacking files, plus two path-string helpers. ExtractZip
 * unpacks an archive but refuses any entry whose resolved path falls outside the target folder.
 * DownloadFile (awaitable) and DownloadFile2 (callback-based) both download into a randomly named
 * ".downloading" temp file beside the target. Each deletes the temp file on failure and moves it
 * over the target only on success, so a partial download never takes the target name.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;

namespace wcommon
{
    public class Downloader
    {
        public static void ExtractZip(string zipPath, string extractPath)
        {
            // An empty or null target means the current directory; the full path is needed for the
            // prefix check below.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(extractPath) ? "." : extractPath);
            // The trailing separator stops a sibling folder passing the prefix test, for example
            // C:\out\ not matching C:\output\file.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            using (ZipArchive archive = System.IO.Compression.ZipFile.Open(zipPath, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // GetFullPath collapses ".." segments, so an entry named ..\x.txt resolves
                    // outside basePath and is rejected.
                    var entryOutputPath = Path.GetFullPath(Path.Combine(basePath, entry.FullName));
                    if (!entryOutputPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Zip entry '" + entry.FullName + "' is outside of the target folder " + extractPath);
                    }

                    // A folder entry becomes a folder.
                    if (entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(entryOutputPath);
                        continue;
                    }

                    // Entries can appear before their folder entry, or with none at all, so the
                    // parent folder is created on demand.
                    WCommon.EnsureParentFolderExist(entryOutputPath);

                    // Existing files are overwritten.
                    entry.ExtractToFile(entryOutputPath, true);
                }
            }
        }
        public static string GetParentFolder(string folderPath)
        {
            // Returns the text before the last backslash; a path with no backslash makes Substring
            // get -1 and throw.
            return folderPath.Substring(0, folderPath.LastIndexOf('\\'));
        }

        public static async Task DownloadFile(string sourceFileUrl, string targetFilePath,
             Action<int> progressUpdate)
        {
            WCommon.EnsureParentFolderExist(targetFilePath);
            // The random suffix keeps concurrent downloads to the same target from sharing a temp
            // file.
            string tempFile = targetFilePath + "." + new Random().Next(int.MaxValue) + ".downloading";
            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);
            }

            using (WebClient downloader = new WebClient())
            {
                if (progressUpdate != null)
                {
                    // Reports 0 before the first progress event so the caller's bar resets at
                    // once.
                    progressUpdate.Invoke(0);
                }

                downloader.DownloadProgressChanged += new DownloadProgressChangedEventHandler((sender, e) =>
                {
                    if (progressUpdate != null)
                    {
                        progressUpdate.Invoke(e.ProgressPercentage);
                    }
                });

                Uri downloadFileUri = new Uri(sourceFileUrl);
                try
                {
                    await downloader.DownloadFileTaskAsync(downloadFileUri, tempFile);
                }
                catch (Exception)
                {
                    // a failed download leaves no temp file behind
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                    // Rethrows after cleanup so the caller sees the original download error.
                    throw;
                }
            }

            // The target is deleted first because File.Move will not overwrite an existing file.
            if (File.Exists(targetFilePath))
            {
                File.Delete(targetFilePath);
            }
            File.Move(tempFile, targetFilePath);
        }

        /// <summary>
        /// Returns right away; the outcome comes through callbacks. getFileCompleted is invoked
        /// without a null check on every outcome, with the path on success and null otherwise.
        /// </summary>
        public static void DownloadFile2(string sourceFileUrl, string targetFilePath,
             WCommon.StringRerport getFileCompleted,
             WCommon.IntegerReport progressUpdate,
             WCommon.StringRerport errorReport)
        {
            string tempFile = targetFilePath + "." + new Random().Next(int.MaxValue) + ".downloading";
            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);
            }

            WebClient downloader = new WebClient();
            Uri downloadFileUri = new Uri(sourceFileUrl);

            if (progressUpdate != null)
            {
                progressUpdate.Invoke(0);
            }

            downloader.DownloadProgressChanged += new DownloadProgressChangedEventHandler((sender, e) =>
            {
                if (progressUpdate != null)
                {
                    progressUpdate.Invoke(e.ProgressPercentage);
                }
            });

            downloader.DownloadFileCompleted += new AsyncCompletedEventHandler((sender, e) =>
            {
                // The client is disposed in its own completion handler because no caller holds a
                // reference to it.
                downloader.Dispose();

                if (e.Cancelled || e.Error != null)
                {
                    // a cancelled or failed download leaves no temp file behind
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                }

                // A cancellation reports null with no error message.
                if (e.Cancelled)
                {
                    getFileCompleted.Invoke(null);
                    return;
                }

                if (e.Error != null)
                {
                    // an error has occurred
                    if (errorReport != null)
                    {
                        errorReport.Invoke(e.Error.Message + " while downloading " + sourceFileUrl);
                    }
                    getFileCompleted.Invoke(null);
                    return;
                }
                else
                {
                    // success, let move downloaded file to target
                    try
                    {
                        // As in DownloadFile, the old target is removed so the move can succeed; a
                        // failed move is reported through errorReport.
                        if (File.Exists(targetFilePath))
                        {
                            File.Delete(targetFilePath);
                        }
                        File.Move(tempFile, targetFilePath);
                    }
                    catch (Exception ex)
                    {
                        if (errorReport != null)
                        {
                            errorReport.Invoke(ex.Message + " while downloading " + sourceFileUrl);
                        }
                        getFileCompleted.Invoke(null);
                        return;
                    }
                    getFileCompleted.Invoke(targetFilePath);
                }
            });

            downloader.DownloadFileAsync(downloadFileUri, tempFile, new object[] { "not used" });
        }


        /// <summary>
        /// For C:\tools\setup.exe this returns "setup", and for a.b.exe under a folder it returns
        /// "a.b", because only the last extension is removed.
        /// </summary>
        public static string ExtractProcessName(string filePath)
        {
            int index = filePath.LastIndexOf(@"\");
            // A path with no backslash, or with only a leading one, yields null rather than a
            // name.
            if (index <= 0)
            {
                return null;
            }
            filePath = filePath.Substring(index + 1);
            index = filePath.LastIndexOf(@".");
            if (index >= 0)
            {
                filePath = filePath.Substring(0, index);
            }
            return filePath;
        }
    }
}
