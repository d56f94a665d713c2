/*
 * Downloads one fixed installer release over HTTPS as parallel, resumable byte-range parts, checks
 * it by size and SHA-256, and launches it from a small Windows Forms progress window.
 * DownloadWindow builds an InstallerDownloader from ReleaseConfig and runs Download on a
 * background task. Worker threads push summed byte counts through a callback into an interlocked
 * field, which a UI timer polls. Download keeps part files in a cache folder named by the hash and
 * guarded by a lock file, then joins them, verifies the result and renames it.
 * StartVerifiedInstaller hashes the file again before starting it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JianxiaBootstrap {
    /// <summary>
    /// Snapshot passed to the progress callback: Bytes is the sum of all part-file lengths so far,
    /// Total is the expected installer size.
    /// </summary>
    sealed class DownloadProgress { public long Bytes; public long Total; }

    /// <summary>
    /// Splits the installer into 8 MiB parts fetched by up to four workers, each part retried up to
    /// six times. Partial part files are kept on disk so a later run resumes them. For the release
    /// size 163491516 this gives 20 parts, the last holding 4107964 bytes.
    /// </summary>
    sealed class InstallerDownloader {
        const int PartSize = 8 * 1024 * 1024, Workers = 4, Attempts = 6;
        readonly Uri source;
        readonly long expectedSize;
        readonly string expectedHash;
        readonly string directory;
        readonly Action<DownloadProgress> report;
        /// <summary>
        /// Maps each part index to the current length of its part file; Report sums the values, so
        /// the dictionary must cover every part for totals to be right.
        /// </summary>
        readonly ConcurrentDictionary<int, long> progress = new ConcurrentDictionary<int, long>();
        internal InstallerDownloader(string url, long size, string hash, string cacheRoot, Action<DownloadProgress> onProgress) {
            source = new Uri(url, UriKind.Absolute);
            // Rejects anything but https, and any URL carrying user info or a fragment, before any
            // request is made.
            if (!AllowedSource(source) || source.UserInfo.Length != 0 || source.Fragment.Length != 0) {
                throw new InvalidOperationException("安装器下载地址无效。");
            }
            // The hash must be exactly 64 hex characters; \A and \z anchor the whole string, so a
            // trailing newline fails too.
            if (size < 1 || hash == null || !Regex.IsMatch(hash, @"\A[0-9a-fA-F]{64}\z")) {
                throw new InvalidOperationException("安装器校验信息无效。");
            }
            expectedSize = size;
            expectedHash = hash.ToLowerInvariant();
            // The cache folder is named after the lowercased hash, so each release gets its own
            // parts and lock file.
            directory = Path.Combine(Path.GetFullPath(cacheRoot), expectedHash);
            report = onProgress;
        }
        static bool AllowedSource(Uri uri) { return uri.Scheme == "https"; }
        /// <summary>
        /// Walks from the full path up to the root and throws if any existing component is a
        /// reparse point such as a symlink or junction. Components that don't exist yet are
        /// skipped, so the check is repeated once files are created.
        /// </summary>
        static void AssertSafePath(string path) {
            string current = Path.GetFullPath(path);
            while (!String.IsNullOrEmpty(current)) {
                if ((File.Exists(current) || Directory.Exists(current)) &&
                    (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
                    throw new IOException("下载缓存路径包含链接，请选择普通本地用户目录。");
                }
                string next = Path.GetDirectoryName(current);
                // Stops at the root, where GetDirectoryName returns null (ending the loop) or the
                // same value.
                if (next == current) return;
                current = next;
            }
        }
        /// <summary>
        /// Zero-padded names, for example index 7 gives 00007.part, and every returned path has
        /// passed AssertSafePath.
        /// </summary>
        string PartPath(int index) { string file = Path.Combine(directory, index.ToString("D5") + ".part"); AssertSafePath(file); return file; }
        /// <summary>
        /// Can run on several worker threads at once; ConcurrentDictionary allows enumeration while
        /// other threads write.
        /// </summary>
        void Report() {
            if (report == null) return;
            long bytes = 0;
            foreach (long value in progress.Values) bytes += value;
            report(new DownloadProgress { Bytes = bytes, Total = expectedSize });
        }
        /// <summary>
        /// No proxy, no automatic redirects so ReadRange can vet each hop, and no decompression so
        /// the byte counts match Content-Range. AddRange sets an inclusive range.
        /// </summary>
        HttpWebRequest CreateRequest(Uri uri, long first, long last) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Proxy = null; request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.None;
            request.Timeout = 20000; request.ReadWriteTimeout = 20000;
            request.UserAgent = "JianxiaLauncher-Bootstrap/1.0";
            request.KeepAlive = true;
            request.AddRange(first, last); return request;
        }
        void ReadRange(long start, long end, FileStream output, int index, CancellationToken cancelled) {
            Uri current = source;
            // Up to four requests: the original plus three redirects. A redirect on the last pass
            // throws.
            for (int redirects = 0; redirects <= 3; redirects++) {
                cancelled.ThrowIfCancellationRequested();
                HttpWebRequest request = CreateRequest(current, start, end);
                using (CancellationTokenRegistration abort = cancelled.Register(request.Abort))
                using (HttpWebResponse reply = (HttpWebResponse)request.GetResponse()) {
                int status = (int)reply.StatusCode;
                if (status >= 300 && status <= 399) {
                    string location = reply.Headers[HttpResponseHeader.Location];
                    Uri next;
                    // A relative Location is resolved against the current URL. The target must
                    // stay https, on the original host and port, with no user info or fragment.
                    if (redirects == 3 || String.IsNullOrEmpty(location) ||
                        !Uri.TryCreate(current, location, out next) || !AllowedSource(next) ||
                        !String.Equals(next.Host, source.Host, StringComparison.OrdinalIgnoreCase) ||
                        next.Port != source.Port || next.UserInfo.Length != 0 || next.Fragment.Length != 0 ||
                        (current.Scheme == "https" && next.Scheme != "https")) {
                        throw new InvalidDataException("下载地址发生了不安全的跳转。");
                    }
                    current = next;
                    continue;
                }
                // The response must match the request exactly. For part 0 on a fresh start this is
                // status 206, length 8388608 and "bytes 0-8388607/163491516", with no content
                // encoding other than identity.
                string expectedRange = "bytes " + start + "-" + end + "/" + expectedSize;
                long expectedLength = end - start + 1;
                string encoding = reply.ContentEncoding == null ? "" : reply.ContentEncoding.Trim();
                if (reply.StatusCode != HttpStatusCode.PartialContent ||
                    reply.ContentLength != expectedLength ||
                    reply.Headers[HttpResponseHeader.ContentRange] != expectedRange ||
                    (encoding.Length != 0 && !String.Equals(encoding, "identity", StringComparison.OrdinalIgnoreCase))) {
                    throw new InvalidDataException("服务器没有正确返回分段下载数据。");
                }
                using (Stream input = reply.GetResponseStream()) {
                    byte[] data = new byte[128 * 1024];
                    while (expectedLength > 0) {
                        cancelled.ThrowIfCancellationRequested();
                        int size = input.Read(data, 0, (int)Math.Min(data.Length, expectedLength));
                        if (size == 0) throw new EndOfStreamException("下载连接提前中断。");
                        output.Write(data, 0, size); expectedLength -= size;
                        // Records the whole part-file length, including any resumed prefix, so
                        // progress never double-counts earlier bytes.
                        progress[index] = output.Length; Report();
                    }
                }
                return;
                }
            }
            throw new InvalidDataException("下载跳转次数过多。");
        }
        void DownloadPart(int index, CancellationToken cancelled) {
            // Resumes from whatever the part file already holds. For example, part 3 with 1000000
            // bytes saved requests bytes 26165824 to 33554431.
            string file = PartPath(index);
            long start = (long)index * PartSize;
            long expected = Math.Min(PartSize, expectedSize - start);
            Exception lastError = null;
            for (int attempt = 0; attempt < Attempts; attempt++) {
                cancelled.ThrowIfCancellationRequested();
                AssertSafePath(file);
                try {
                    // FileShare.None keeps other handles off the part file while it is being
                    // appended to.
                    using (FileStream output = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                        // A part file longer than its expected size is truncated to zero and
                        // downloaded again from the start.
                        if (output.Length > expected) output.SetLength(0);
                        output.Position = output.Length; progress[index] = output.Length; Report();
                        if (output.Length < expected) ReadRange(start + output.Length, start + expected - 1, output, index, cancelled);
                        // Flush(true) forces the bytes to disk before the part counts as done.
                        output.Flush(true);
                    }
                    return;
                } catch (Exception exception) {
                    cancelled.ThrowIfCancellationRequested();
                    // Only IO and web errors are retried. InvalidDataException, such as a bad
                    // range or a rejected redirect, propagates at once.
                    if (!(exception is IOException) && !(exception is WebException)) throw;
                    if (exception is InvalidDataException) throw;
                    lastError = exception;
                    // Waits 1 to 5 seconds after the first five failures and none after the sixth.
                    // If cancellation arrives during the wait, the method exits with
                    // OperationCanceledException.
                    int delay = Math.Min(10000, 1000 * (attempt + 1));
                    if (attempt + 1 < Attempts && cancelled.WaitHandle.WaitOne(delay)) cancelled.ThrowIfCancellationRequested();
                }
            }
            throw new IOException("下载多次中断，已保留进度。请稍后重试。", lastError);
        }
        /// <summary>
        /// Checks the length first so a wrong-sized file is rejected without hashing. Otherwise it
        /// hashes in 128 KiB chunks and compares the lowercase hex digest.
        /// </summary>
        bool HasExpectedHash(string path, CancellationToken cancelled) {
            AssertSafePath(path);
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 hash = SHA256.Create()) {
                if (input.Length != expectedSize) return false;
                byte[] data = new byte[128 * 1024]; int size;
                while ((size = input.Read(data, 0, data.Length)) != 0) {
                    cancelled.ThrowIfCancellationRequested();
                    hash.TransformBlock(data, 0, size, data, 0);
                }
                hash.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant() == expectedHash;
            }
        }
        /// <summary>
        /// Order matters: set TLS 1.2 and the connection limit, create and check the folder, take
        /// the lock, reuse a verified installer, seed progress, fetch parts, join, verify, then
        /// rename.
        /// </summary>
        internal string Download(CancellationToken cancelled) {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = Math.Max(Workers, ServicePointManager.DefaultConnectionLimit);
            AssertSafePath(directory);
            // The folder is checked before and after creation, so a link that is already present
            // or appears on creation is caught.
            Directory.CreateDirectory(directory); AssertSafePath(directory);
            string lockPath = Path.Combine(directory, "download.lock");
            AssertSafePath(lockPath);
            // Holding the lock file with FileShare.None makes a second process working on the same
            // release fail to open it until this one finishes.
            using (FileStream guard = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                string installerPath = Path.Combine(directory, "JianxiaLauncher-Setup.exe");
                AssertSafePath(installerPath);
                if (File.Exists(installerPath)) {
                    // Setting part 0 to the full size makes Report show 100% for a cached
                    // installer.
                    if (HasExpectedHash(installerPath, cancelled)) { progress[0] = expectedSize; Report(); return installerPath; }
                    File.Delete(installerPath);
                }
                // Rounds up: (163491516 + 8388607) / 8388608 = 20. The checked cast throws if the
                // count exceeds int range.
                int parts = checked((int)((expectedSize + PartSize - 1) / PartSize));
                for (int index = 0; index < parts; index++) {
                    string file = PartPath(index);
                    long expected = Math.Min(PartSize, expectedSize - (long)index * PartSize);
                    // Seeds progress from existing part files, capped at each part's size, so the
                    // first report already shows resumed bytes.
                    progress[index] = File.Exists(file) ? Math.Min(new FileInfo(file).Length, expected) : 0;
                }
                Report();
                ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = Workers, CancellationToken = cancelled };
                try { Parallel.For(0, parts, options, index => DownloadPart(index, cancelled)); }
                catch (AggregateException exception) {
                    cancelled.ThrowIfCancellationRequested();
                    // Rethrows the first inner error unless the run was cancelled, so the window
                    // sees a plain IOException or WebException.
                    throw exception.Flatten().InnerExceptions[0];
                }
                string assembling = Path.Combine(directory, "installer.assembling");
                AssertSafePath(assembling);
                using (FileStream output = new FileStream(assembling, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    byte[] data = new byte[128 * 1024];
                    // Parts are appended strictly in index order into a temporary file, so a
                    // failure never leaves a partial installer under the final name.
                    for (int index = 0; index < parts; index++) using (FileStream input = new FileStream(PartPath(index), FileMode.Open, FileAccess.Read, FileShare.Read)) {
                        int size;
                        while ((size = input.Read(data, 0, data.Length)) != 0) { cancelled.ThrowIfCancellationRequested(); output.Write(data, 0, size); }
                    }
                    output.Flush(true);
                }
                // On a hash mismatch, the joined file and all part files are deleted so the next
                // run starts clean.
                if (!HasExpectedHash(assembling, cancelled)) {
                    File.Delete(assembling);
                    for (int index = 0; index < parts; index++) File.Delete(PartPath(index));
                    throw new InvalidDataException("安装器校验未通过，已清除损坏下载。请重试。");
                }
                cancelled.ThrowIfCancellationRequested();
                AssertSafePath(installerPath);
                File.Move(assembling, installerPath);
                return installerPath;
            }
        }
        /// <summary>
        /// Re-reads and hashes the whole file, then checks it against ReleaseConfig rather than
        /// this instance's values. The installer starts without the shell, in its own folder.
        /// </summary>
        internal static Process StartVerifiedInstaller(string path) {
            AssertSafePath(path);
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 hash = SHA256.Create()) {
                string actual = BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
                if (input.Length != ReleaseConfig.Size || actual != ReleaseConfig.Sha256) throw new InvalidDataException("安装器校验未通过，请重新下载。");
                return Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) });
            }
        }
    }

    /// <summary>
    /// Runs one download at a time. A single button cancels a running task or starts a new one, and
    /// a timer updates the UI.
    /// </summary>
    sealed class DownloadWindow : Form {
        readonly Label status, detail;
        readonly ProgressBar bar;
        readonly Button action;
        readonly System.Windows.Forms.Timer timer;
        CancellationTokenSource cancellation;
        Task<string> task;
        /// <summary>
        /// Written by worker threads through Interlocked.Exchange and read by the UI timer through
        /// Interlocked.Read.
        /// </summary>
        long bytes;
        /// <summary>
        /// Set when the user closes during a download, so the close is finished once the task
        /// completes.
        /// </summary>
        bool closing;
        internal DownloadWindow() {
            Text = "剑侠情缘"; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            ClientSize = new Size(450, 205); StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            BackColor = Color.FromArgb(250, 247, 240); ForeColor = Color.FromArgb(48, 43, 38);
            Font = new Font("Microsoft YaHei UI", 10);
            status = new Label { Left = 25, Top = 24, Width = 400, Height = 28, Font = new Font(Font.FontFamily, 13) };
            detail = new Label { Left = 25, Top = 62, Width = 400, Height = 44 };
            bar = new ProgressBar { Left = 25, Top = 114, Width = 400, Height = 12, Maximum = 1000 };
            action = new Button { Left = 335, Top = 147, Width = 90, Height = 32, FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(143, 52, 41) };
            action.Click += (sender, e) => { if (task != null && !task.IsCompleted) cancellation.Cancel(); else BeginDownload(); };
            Controls.AddRange(new Control[] { status, detail, bar, action });
            Shown += (sender, e) => BeginDownload();
            // While a download runs, closing is refused and the download is cancelled instead.
            // RefreshDownload then calls Close after the task ends.
            FormClosing += (sender, e) => { if (task != null && !task.IsCompleted) { closing = true; e.Cancel = true; cancellation.Cancel(); action.Enabled = false; } };
            timer = new System.Windows.Forms.Timer { Interval = 150 }; timer.Tick += (sender, e) => RefreshDownload();
        }
        void BeginDownload() {
            // Each start gets a fresh token source, so a previous cancel doesn't stop the new run.
            if (cancellation != null) cancellation.Dispose();
            cancellation = new CancellationTokenSource();
            status.Text = "正在下载安装器";
            detail.Text = "下载完成后可选择安装目录。";
            action.Text = "取消"; action.Enabled = true; bytes = 0;
            string cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JianxiaLauncher", "installer-cache");
            // The callback runs on worker threads, so it only stores the byte count; UI controls
            // are changed only on the timer tick.
            InstallerDownloader downloader = new InstallerDownloader(ReleaseConfig.Url, ReleaseConfig.Size, ReleaseConfig.Sha256, cacheRoot, progress => Interlocked.Exchange(ref bytes, progress.Bytes));
            task = Task.Factory.StartNew(() => downloader.Download(cancellation.Token), cancellation.Token);
            timer.Start();
        }
        void RefreshDownload() {
            long current = Interlocked.Read(ref bytes);
            // Scales to 0 to 1000 and caps at 1000; half the file gives 500.
            bar.Value = (int)Math.Min(1000, current * 1000 / ReleaseConfig.Size);
            if (!task.IsCompleted) {
                detail.Text = String.Format("{0:0.0} / {1:0.0} MB", current / 1048576.0, ReleaseConfig.Size / 1048576.0);
                return;
            }
            timer.Stop();
            if (closing) { Close(); return; }
            // A cancel the task reports as a fault still counts as a pause, because the token
            // source is checked too.
            if (task.IsCanceled || cancellation.IsCancellationRequested) {
                status.Text = "下载已暂停"; detail.Text = "进度已保留，下次可以继续。"; action.Text = "继续下载"; return;
            }
            if (task.IsFaulted) {
                status.Text = "下载未完成";
                Exception error = task.Exception.Flatten().InnerExceptions[0];
                // IOException, InvalidDataException and InvalidOperationException messages are shown
                // as written; any other error gets a general network hint.
                detail.Text = error is IOException || error is InvalidDataException || error is InvalidOperationException ? error.Message : "暂时无法下载，请检查网络后重试。";
                action.Text = "重试"; return;
            }
            try {
                // The installer is started without waiting for it, then the window closes.
                InstallerDownloader.StartVerifiedInstaller(task.Result);
                Close();
            } catch (Exception) {
                status.Text = "安装器暂时无法打开";
                detail.Text = "文件已下载完成，请重试。";
                action.Text = "重试";
            }
        }
    }
    static class ReleaseConfig {
        internal const string Url = "https://downloads.example/jianxia/launcher/0.3.4/JianxiaLauncher-FullSetup.exe";
        /// <summary>
        /// Used both for progress totals and the final launch check; it must match the size given
        /// to the downloader.
        /// </summary>
        internal const long Size = 163491516;
        internal const string Sha256 = "0bef2e5b7ca9b104ec2e835528d0c0f82d8edf95572d8eb394ecd4995839f9c7";
    }
    static class Program {
        /// <summary>
        /// Runs the download window on an STA thread, as Windows Forms needs; the exit code is 0
        /// whatever the download outcome.
        /// </summary>
        [STAThread] static int Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new DownloadWindow());
            return 0;
        }
    }
}
