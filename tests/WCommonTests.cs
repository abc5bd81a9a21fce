using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using wcommon;
using Xunit;

namespace Tests
{
    public class WCommonTests
    {
        /// <summary>Serves body to one request on a loopback port; returns the server's address.</summary>
        private static string ServeOnce(byte[] body, out Task serving)
        {
            var listener = new HttpListener();
            string address = "http://127.0.0.1:" + new Random().Next(30000, 60000) + "/";
            listener.Prefixes.Add(address);
            listener.Start();
            serving = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                listener.Close();
            });
            return address;
        }

        [Fact]
        public async Task DownloadFileReportsProgressFromZeroAndReplacesTheTargetWhole()
        {
            byte[] served = Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray();
            string address = ServeOnce(served, out Task serving);
            string target = Path.Combine(Programs.NewFolder(), "installer.exe");
            File.WriteAllBytes(target, new byte[300000]);
            var progress = new List<int>();

            await Downloader.DownloadFile(address + "installer.exe", target, value => progress.Add(value));
            await serving;

            Assert.Equal(0, progress[0]);
            Assert.Equal(served, File.ReadAllBytes(target));
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(target)));
        }

        [Fact]
        public void ExtractZipRefusesAnEntryOutsideTheTarget()
        {
            string folder = Programs.NewFolder();
            string zipPath = Path.Combine(folder, "package.zip");
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("inside.txt").Open())) { writer.Write("in"); }
                using (var writer = new StreamWriter(zip.CreateEntry("../outside.txt").Open())) { writer.Write("out"); }
            }
            string target = Path.Combine(folder, "target");
            Directory.CreateDirectory(target);

            Assert.Throws<IOException>(() => Downloader.ExtractZip(zipPath, target));

            Assert.Equal("in", File.ReadAllText(Path.Combine(target, "inside.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "outside.txt")));
        }

        [Fact]
        public void ExtractZipMakesFolderEntriesFolders()
        {
            string folder = Programs.NewFolder();
            string zipPath = Path.Combine(folder, "package.zip");
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                zip.CreateEntry("sub/");
                using (var writer = new StreamWriter(zip.CreateEntry("sub/a.txt").Open())) { writer.Write("a"); }
            }
            string target = Path.Combine(folder, "target");
            Directory.CreateDirectory(target);

            Downloader.ExtractZip(zipPath, target);

            Assert.Equal("a", File.ReadAllText(Path.Combine(target, "sub", "a.txt")));
        }

        [Fact]
        public void DownloadFile2ReportsATargetThatCanNotBeReplaced()
        {
            string address = ServeOnce(new byte[] { 1, 2, 3 }, out Task serving);
            // A folder where the file should go: the download completes, the swap fails.
            string target = Path.Combine(Programs.NewFolder(), "installer.exe");
            Directory.CreateDirectory(target);
            var completed = new TaskCompletionSource<string>();
            var errors = new List<string>();

            Downloader.DownloadFile2(address + "installer.exe", target,
                path => completed.SetResult(path), null, error => errors.Add(error));

            Assert.True(completed.Task.Wait(30000), "no completion");
            serving.Wait();
            Assert.Null(completed.Task.Result);
            Assert.Single(errors);
        }

        [Fact]
        public void GetParentFolderCutsAtTheLastSeparator()
        {
            char s = Path.DirectorySeparatorChar;
            Assert.Equal("a" + s + "b", WCommon.GetParentFolder("a" + s + "b" + s + "c.lnk"));
            Assert.Throws<ArgumentOutOfRangeException>(() => WCommon.GetParentFolder("c.lnk"));
        }

        [Fact]
        public void EnsureParentFolderExistRules()
        {
            Assert.Null(WCommon.EnsureParentFolderExist(null));
            Assert.Null(WCommon.EnsureParentFolderExist("file.txt"));
            Assert.Null(WCommon.EnsureParentFolderExist(@"\file.txt"));
            Assert.Null(WCommon.EnsureParentFolderExist(@"a\file.txt"));
            Assert.Equal("C:", WCommon.EnsureParentFolderExist("C:/file.txt"));
            Assert.Equal(@"\\server", WCommon.EnsureParentFolderExist(@"\\server\file.txt"));
        }

        [Fact]
        public void ExtractProcessNameTakesTheFileNameWithoutExtension()
        {
            Assert.Equal("wlauncher", Downloader.ExtractProcessName(@"C:\apps\wlauncher.exe"));
            Assert.Null(Downloader.ExtractProcessName("wlauncher.exe"));
            Assert.Null(Downloader.ExtractProcessName(@"\wlauncher.exe"));
        }
    }
}
