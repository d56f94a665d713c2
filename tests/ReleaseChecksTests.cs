using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using JianxiaBootstrap;
using Xunit;

// The window test and the downloads share ServicePointManager's connections to one host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests {
    public class ReleaseChecksTests {
        [Theory]
        [InlineData("http://downloads.example/setup.exe", 10, ReleaseConfig.Sha256)]
        [InlineData("https://user:secret@downloads.example/setup.exe", 10, ReleaseConfig.Sha256)]
        [InlineData("https://downloads.example/setup.exe#part", 10, ReleaseConfig.Sha256)]
        [InlineData("https://downloads.example/setup.exe", 0, ReleaseConfig.Sha256)]
        [InlineData("https://downloads.example/setup.exe", 10, "0bef2e5b7ca9b104ec2e835528d0c0f82d8edf95572d8eb394ecd4995839f9cg")]
        public void RefusesUnsafeReleaseSettings(string url, long size, string hash) {
            Assert.Throws<InvalidOperationException>(() => new InstallerDownloader(url, size, hash, Path.GetTempPath(), null));
        }

        [Fact]
        public void RefusesCacheFolderReachedThroughLink() {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "real"));
            Process.Start(new ProcessStartInfo("ln", "-s real link") { UseShellExecute = false, WorkingDirectory = root }).WaitForExit();
            try {
                InstallerDownloader downloader = new InstallerDownloader(ReleaseConfig.Url, ReleaseConfig.Size, ReleaseConfig.Sha256, Path.Combine(root, "link"), null);
                IOException error = Assert.Throws<IOException>(() => downloader.Download(CancellationToken.None));
                Assert.Equal("下载缓存路径包含链接，请选择普通本地用户目录。", error.Message);
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "real")));
            } finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void StartVerifiedInstallerRefusesAnotherFile() {
            string path = Path.GetTempFileName();
            try {
                File.WriteAllText(path, "not the release");
                Assert.Throws<InvalidDataException>(() => InstallerDownloader.StartVerifiedInstaller(path));
            } finally { File.Delete(path); }
        }
    }
}
