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
        [Fact]
        public async Task DownloadFileReportsProgressFromZeroAndReplacesTheTargetWhole()
        {
            byte[] served = Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray();
            var listener = new HttpListener();
            int port = new Random().Next(30000, 60000);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var serving = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                context.Response.ContentLength64 = served.Length;
                context.Response.OutputStream.Write(served, 0, served.Length);
                context.Response.Close();
            });
            string target = Path.Combine(Programs.NewFolder(), "installer.exe");
            File.WriteAllBytes(target, new byte[300000]);
            var progress = new List<int>();

            await Downloader.DownloadFile("http://127.0.0.1:" + port + "/installer.exe", target, value => progress.Add(value));
            await serving;
            listener.Close();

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
