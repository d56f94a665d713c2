using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using JianxiaBootstrap;
using Xunit;

namespace Program.Tests {
    /// <summary>
    /// Opens the window as Program.Main does, under a display (xvfb-run), against the stand-in
    /// download server; the release's hash matches no file that the stand-in serves.
    /// </summary>
    public class DownloadWindowTests {
        [Fact]
        public void PausesContinuesAndShowsTheChecksumRefusal() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (DownloadWindow window = new DownloadWindow()) {
                window.Show();
                Label status = (Label)window.Controls[0], detail = (Label)window.Controls[1];
                ProgressBar bar = (ProgressBar)window.Controls[2];
                Button action = (Button)window.Controls[3];
                WaitFor(() => bar.Value > 0);
                Assert.Equal("取消", action.Text);
                action.PerformClick();
                WaitFor(() => status.Text == "下载已暂停");
                Assert.Equal("继续下载", action.Text);
                action.PerformClick();
                WaitFor(() => status.Text == "下载未完成");
                Assert.Equal("安装器校验未通过，已清除损坏下载。请重试。", detail.Text);
                Assert.Equal("重试", action.Text);
            }
        }
        static void WaitFor(Func<bool> condition) {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition()) {
                Assert.True(watch.Elapsed < TimeSpan.FromMinutes(3), "the window did not change in time");
                Application.DoEvents(); Thread.Sleep(20);
            }
        }
    }
}
