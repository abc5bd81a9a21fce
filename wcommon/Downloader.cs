using System;
using System.IO.Compression;
using System.IO;
using System.Net;
using System.ComponentModel;
using System.Threading.Tasks;

namespace wcommon
{
    public class Downloader
    {
        /// <summary>
        /// Extracts every entry under extractPath, or under the current directory when that is null
        /// or empty, overwriting existing files; a folder entry becomes a folder.
        /// </summary>
        public static void ExtractZip(string zipPath, string extractPath)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(extractPath) ? "." : extractPath);
            // The trailing separator makes the prefix check exact, so C:\out does not accept
            // C:\outside\x.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    var destinationPath = Path.GetFullPath(Path.Combine(basePath, entry.FullName));
                    // Rejects entries that resolve outside the base, such as "..\x.dll". Files
                    // extracted before the throw are left in place.
                    if (!destinationPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Zip entry " + entry.FullName + " is outside the target folder.");
                    }

                    if (entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(destinationPath);
                        continue;
                    }

                    WCommon.EnsureParentFolderExist(destinationPath);
                    entry.ExtractToFile(destinationPath, true);
                }

            }

        }

        /// <summary>
        /// Cuts at the last backslash, so "C:\a\b" gives "C:\a". A path with no backslash throws.
        /// </summary>
        public static string GetParentFolder(string folderPath)
        {
            return folderPath.Substring(0, folderPath.LastIndexOf('\\'));
        }

        /// <summary>
        /// Downloads to a randomly suffixed temp file next to the target and then swaps it in, so
        /// the target is never half written; a failed download deletes the temp file. The progress
        /// callback gets 0 first, then percentages.
        /// </summary>
        public static async Task DownloadFile(string sourceFileUrl, string targetFilePath, Action<int> progressUpdate)
        {
            WCommon.EnsureParentFolderExist(targetFilePath);

            string tempFile = targetFilePath + "." + (new Random()).Next(Int32.MaxValue) + ".downloading";
            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);
            }


            using (WebClient downloader = new WebClient())
            {
                if (progressUpdate != null)
                {
                    progressUpdate(0);
                }
                downloader.DownloadProgressChanged += new DownloadProgressChangedEventHandler(
                    (sender, e) =>
                    {
                        if (progressUpdate != null)
                        {
                            progressUpdate(e.ProgressPercentage);
                        }

                    });
                Uri sourceUri = new Uri(sourceFileUrl);
                try
                {
                    await downloader.DownloadFileTaskAsync(sourceUri, tempFile);
                }
                catch (Exception)
                {
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                    throw;
                }
            }


            // File.Move fails when the destination exists, hence the delete first.
            if (File.Exists(targetFilePath))
            {
                File.Delete(targetFilePath);
            }

            File.Move(tempFile, targetFilePath);
            return;
        }

        /// <summary>
        /// Returns at once. getFileCompleted gets the final path on success and null on cancel or
        /// error (a failed swap into the target included), and it is called without a null check.
        /// A cancelled or failed download deletes the temp file. Unlike DownloadFile, this does not
        /// create the target folder.
        /// </summary>
        public static void DownloadFile2(string sourceFileUrl, string targetFilePath, WCommon.StringRerport getFileCompleted,
            WCommon.IntegerReport progressUpdate, WCommon.StringRerport errorReport)
        {
            string tempFile = targetFilePath + "." + (new Random()).Next(Int32.MaxValue) + ".downloading";
            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);
            }


            WebClient downloader = new WebClient();
            Uri sourceUri = new Uri(sourceFileUrl);
            if (progressUpdate != null)
            {
                progressUpdate(0);
            }
            downloader.DownloadProgressChanged += new DownloadProgressChangedEventHandler(
                (sender, e) =>
                {
                    if (progressUpdate != null)
                    {
                        progressUpdate(e.ProgressPercentage);
                    }

                });

            downloader.DownloadFileCompleted += new AsyncCompletedEventHandler(
                (sender, e) =>
                {
                    downloader.Dispose();
                    if (e.Cancelled || e.Error != null)
                    {
                        if (File.Exists(tempFile))
                        {
                            File.Delete(tempFile);
                        }
                    }
                    if (e.Cancelled)
                    {
                        getFileCompleted(null);
                        return;
                    }
                    if (e.Error != null)
                    {
                        if (errorReport != null)
                        {
                            errorReport(e.Error.Message + " while downloading " + sourceFileUrl);
                        }
                        getFileCompleted(null);
                        return;
                    }

                    try
                    {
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
                            errorReport(ex.Message + " while downloading " + sourceFileUrl);
                        }
                        getFileCompleted(null);
                        return;
                    }
                    getFileCompleted(targetFilePath);
                    return;


                });


            downloader.DownloadFileAsync(sourceUri, tempFile, new object[] { "not used" });

        }

        /// <summary>
        /// "C:\a\wlauncher.exe" gives "wlauncher", and "C:\a\wlauncher" gives "wlauncher". It
        /// returns null when there is no backslash or only one at index 0.
        /// </summary>
        public static string ExtractProcessName(string filePath)
        {
            int n = filePath.LastIndexOf("\\");
            if (n <= 0)
            {
                return null;
            }
            filePath = filePath.Substring(n + 1);
            n = filePath.LastIndexOf(".");
            if (n >= 0)
            {
                filePath = filePath.Substring(0, n);
            }
            return filePath;
        }
    }
}
