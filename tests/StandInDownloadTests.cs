using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using JianxiaBootstrap;
using Xunit;

namespace Program.Tests {
    /// <summary>
    /// Runs InstallerDownloader against the stand-in download server (stubs/download-server/start)
    /// with a file of its own, one 8 MiB part and a short second part.
    /// </summary>
    public class StandInDownloadTests : IDisposable {
        static readonly string Served = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/download-server/files"));
        readonly string name = "tests/" + Guid.NewGuid().ToString("N") + ".bin";
        readonly string cache = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly byte[] content = new byte[9 * 1024 * 1024 + 12345];
        readonly string hash;

        public StandInDownloadTests() {
            new Random().NextBytes(content);
            Directory.CreateDirectory(Path.Combine(Served, "tests"));
            File.WriteAllBytes(Path.Combine(Served, name), content);
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
        }
        public void Dispose() {
            File.Delete(Path.Combine(Served, name));
            if (Directory.Exists(cache)) Directory.Delete(cache, true);
        }
        InstallerDownloader Downloader(string prefix, long size, string sha, Action<DownloadProgress> onProgress) {
            return new InstallerDownloader("https://downloads.example/" + prefix + name, size, sha, cache, onProgress);
        }
        string[] Parts(string sha) { return Directory.GetFiles(Path.Combine(cache, sha), "*.part"); }

        [Fact]
        public void DownloadsTheWholeFileAndKeepsIt() {
            List<long> reports = new List<long>();
            InstallerDownloader downloader = Downloader("", content.Length, hash, progress => { lock (reports) reports.Add(progress.Bytes); });
            string path = downloader.Download(CancellationToken.None);
            Assert.Equal(content, File.ReadAllBytes(path));
            Assert.Equal(content.Length, reports[reports.Count - 1]);
            // With the served file gone, any request would fail.
            File.Delete(Path.Combine(Served, name));
            Assert.Equal(path, downloader.Download(CancellationToken.None));
        }

        [Fact]
        public void PausedDownloadContinuesFromItsParts() {
            CancellationTokenSource pause = new CancellationTokenSource();
            InstallerDownloader first = Downloader("", content.Length, hash, progress => { if (progress.Bytes > 4 * 1024 * 1024) pause.Cancel(); });
            Assert.ThrowsAny<OperationCanceledException>(() => first.Download(pause.Token));
            Assert.NotEmpty(Parts(hash));
            List<long> reports = new List<long>();
            string path = Downloader("", content.Length, hash, progress => { lock (reports) reports.Add(progress.Bytes); }).Download(CancellationToken.None);
            Assert.True(reports[0] > 0);
            Assert.Equal(content, File.ReadAllBytes(path));
        }

        [Fact]
        public void RefusesAWrongHashAndClearsItsParts() {
            string wrong = new string('0', 64);
            InvalidDataException error = Assert.Throws<InvalidDataException>(() => Downloader("", content.Length, wrong, null).Download(CancellationToken.None));
            Assert.Equal("安装器校验未通过，已清除损坏下载。请重试。", error.Message);
            Assert.Empty(Parts(wrong));
        }

        [Fact]
        public void RefusesAnAnswerThatDoesNotFitTheSize() {
            InvalidDataException error = Assert.Throws<InvalidDataException>(() => Downloader("", content.Length - 1, hash, null).Download(CancellationToken.None));
            Assert.Equal("服务器没有正确返回分段下载数据。", error.Message);
        }

        [Fact]
        public void FollowsRedirectsWithinTheSameHostAndPortOnly() {
            foreach (string prefix in new[] { "redirect/host/", "redirect/port/" }) {
                InvalidDataException error = Assert.Throws<InvalidDataException>(() => Downloader(prefix, content.Length, hash, null).Download(CancellationToken.None));
                Assert.Equal("下载地址发生了不安全的跳转。", error.Message);
            }
            Assert.Equal(content, File.ReadAllBytes(Downloader("redirect/same/", content.Length, hash, null).Download(CancellationToken.None)));
        }
    }
}
