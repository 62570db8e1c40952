/*
 * Tests MainForm's speed test, update check, region-dependent help item and diagnostic upload
 * against the local Python HTTP server that Ui starts and points the program's settings at. Each
 * test runs on Ui's shared STA thread, opens a form, drives menus and modal dialogs, and exits the
 * form in finally. Tests that aim the settings at a closed port or rewrite the feed or trace file
 * restore them in finally, because every test class in the collection shares those settings and
 * server files.
 */
using FastCat.Utils.USBUtils;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace FastCat.Tests
{
    /// <summary>Speed test, update check, region rule and self-upload against the servers' stand-in (jobs 6, 8, 9, 11).</summary>
    [Collection("ui")]
    public class ServerTests
    {
        /// <summary>
        /// Takes the first run of digits and dots from a label, so "12.5 Mbps" gives 12.5; a text
        /// with no digits yields an empty match and double.Parse throws.
        /// </summary>
        static double Number(string text) { return double.Parse(Regex.Match(text, @"[\d.]+").Value); }

        [Fact]
        public void SpeedTestDialogMeasures()
        {
            Ui.Run(() =>
            {
                var form = Ui.Open();
                try
                {
                    string[] result = null;
                    // Ui's timer calls this every 100 ms for each unhandled modal form: false
                    // keeps the dialog open and polls again, true closes it with Reply. The idle
                    // text clicks the dialog's only button, and texts shown during the run are
                    // ignored. Done or failed text captures the labels and closes the dialog.
                    Ui.OnDialog = f =>
                    {
                        var labels = f.Controls.OfType<Label>().Select(l => l.Text).ToArray();
                        var start = f.Controls.OfType<Button>().Single();
                        if (labels[3] == "点击“开始”测速") { start.PerformClick(); return false; }
                        if (labels[3] != "测速完成" && !labels[3].StartsWith("测速失败")) return false;
                        result = labels;
                        return true;
                    };
                    // The asserts below read result right after the click, so they rely on the
                    // click returning only once the dialog has closed.
                    Ui.Menu(form, "测速").PerformClick();
                    Assert.Equal("测速完成", result[3]);
                    // Labels 0 and 1 must hold positive numbers; all label texts joined form the
                    // failure message.
                    Assert.True(Number(result[0]) > 0 && Number(result[1]) > 0, string.Join(" | ", result));
                    Assert.True((double)Ui.Call(form, "MeasurePing") > 0);
                }
                finally { Ui.Exit(form); }
            });
        }

        [Fact]
        public void SpeedTestWithNothingListeningEndsInZero()
        {
            Ui.Run(() =>
            {
                var form = Ui.Open();
                // Nothing listens on this port, so every request is refused.
                Ui.PointAt(Ui.ClosedPort());
                try
                {
                    var sw = Stopwatch.StartNew();
                    Assert.Equal(0.0, (double)Ui.Call(form, "MeasurePing"));
                    Assert.Equal(0.0, (double)Ui.Call(form, "Measure", false, (System.Action<double>)(v => { })));
                    Assert.Equal(0.0, (double)Ui.Call(form, "MeasureUpload", (System.Action<double>)(v => { })));
                    // All three measurements must report 0.0 rather than throw, and must finish
                    // together in under 35 seconds.
                    Assert.True(sw.Elapsed.TotalSeconds < 35, sw.Elapsed.ToString());
                }
                finally { Ui.PointAt(Ui.Port); Ui.Exit(form); }
            });
        }

        [Fact]
        public void SameVersionTakesFirstStartPath()
        {
            Ui.Run(() =>
            {
                // One plugged device, so the grid should hold exactly one row once startup
                // finishes.
                Ui.Plug(@"USB\VID_18D1&PID_4EE7\R58M12345");
                var form = Ui.Open();
                try
                {
                    // Ui's default feed names the program's own version, so the check finds no
                    // update and the startup path clears firstStart.
                    Assert.True(Ui.Until(() => !Ui.Get<bool>(form, "firstStart")));
                    Assert.NotNull(typeof(USBListener).GetField("listenThread", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
                    Assert.Single(Ui.Get<DataGridView>(form, "DGVUSBList").Rows.Cast<DataGridViewRow>());
                    // No modal window appeared during the quiet start.
                    Assert.Empty(Ui.Seen);
                    // A manual check against the same feed must show a window titled exactly
                    // "已经是最新版".
                    Ui.Menu(form, "功能", "检查更新").PerformClick();
                    Assert.True(Ui.Until(() => Ui.Seen.Contains("已经是最新版")));
                }
                finally { Ui.Exit(form); Ui.Plug(); }
            });
        }

        [Fact]
        public void NewerVersionAndUnreachableFeedAreReported()
        {
            Ui.Run(() =>
            {
                // A version above the assembly's, so Load's check finds an update; Reply stays No.
                Ui.Feed("99.0.0.0");
                var form = Ui.Open();
                try
                {
                    Assert.True(Ui.Until(() => Ui.Seen.Contains("有新版本")), string.Join(",", Ui.Seen));
                    Assert.True(Ui.Until(() => !Ui.Get<bool>(form, "firstStart")));   // 否 → 照常启动
                }
                finally { Ui.Feed(typeof(FastCat.Views.MainViews.MainForm).Assembly.GetName().Version.ToString()); Ui.Exit(form); }

                // Second form: the feed URL is unreachable, so the check fails with an error
                // window and firstStart stays true.
                Ui.PointAt(Ui.ClosedPort());
                form = Ui.Open();
                try
                {
                    Assert.True(Ui.Until(() => Ui.Seen.Contains("检查更新出错")));
                    Assert.True(Ui.Get<bool>(form, "firstStart"));
                }
                finally { Ui.PointAt(Ui.Port); Ui.Exit(form); }
            });
        }

        [Fact]
        public void GroupMenuOnlyForChinaTrace()
        {
            // Served at /cdn-cgi/trace, the URL PointAt sets as TraceUrl.
            string trace = Path.Combine(Ui.ServerData, "cdn-cgi", "trace");
            Ui.Run(() =>
            {
                File.WriteAllText(trace, "ip=127.0.0.1\nloc=CN\n");
                var form = Ui.Open();
                try
                {
                    Ui.Menu(form, "帮助").ShowDropDown();
                    // Polled with messages pumped, since the item's Available may only turn true
                    // after the trace is read.
                    Assert.True(Ui.Until(() => Ui.Menu(form, "帮助", "加入Q群").Available));
                    // Mono 打不开网址：Process.Start 抛 Win32Exception，说明点击走到了打开群链接
                    Assert.Throws<Win32Exception>(() => Ui.Menu(form, "帮助", "加入Q群").PerformClick());

                    // Same form, now a non-CN location; the drop-down is reopened so the trace is
                    // read again.
                    File.WriteAllText(trace, "ip=127.0.0.1\nloc=US\n");
                    Ui.Menu(form, "帮助").ShowDropDown();
                    // A condition that never holds just pumps messages for one second.
                    Ui.Until(() => false, 1000);
                    Assert.False(Ui.Menu(form, "帮助", "加入Q群").Available);
                    Ui.Call(form, "加入Q群ToolStripMenuItem_Click", null, EventArgs.Empty);   // 隐藏时点击无动作
                    Ui.Menu(form, "帮助").HideDropDown();
                }
                finally { Ui.Exit(form); }
            });
            // Called statically on the test thread: an empty trace and an unreachable server must
            // both give false.
            try
            {
                var type = typeof(FastCat.Views.MainViews.MainForm);
                File.WriteAllText(trace, "");
                Assert.False((bool)Ui.Call(type, "IsChinaPublicIp"));
                Ui.PointAt(Ui.ClosedPort());
                Assert.False((bool)Ui.Call(type, "IsChinaPublicIp"));
            }
            finally { Ui.PointAt(Ui.Port); File.Delete(trace); }
        }

        [Fact]
        public void SelfUploadWritesSnapshotAndSendsIt()
        {
            // Cleared first so the count of one at the check below only sees this test's upload.
            string uploads = Path.Combine(Ui.ServerData, "uploads");
            if (Directory.Exists(uploads)) Directory.Delete(uploads, true);
            Ui.Run(() =>
            {
                var form = Ui.Open();
                try
                {
                    // Upload waits for the running status; the relay listening line checked at the
                    // end appears in the log by then.
                    Assert.True(Ui.Until(() => Ui.Label(form, "lblStatusPill").Text == "运行中"));
                    Ui.Menu(form, "日志诊断", "上传本机诊断日志到服务器").PerformClick();
                    Assert.True(Ui.Until(() => Directory.Exists(uploads) && Directory.GetFiles(uploads).Length == 1));
                    // The saved file holds the request's headers as well as the body, so both are
                    // checked in it.
                    string sent = File.ReadAllText(Directory.GetFiles(uploads)[0]);
                    Assert.Contains("X-Fastcat-Platform: windows", sent);
                    Assert.Contains("X-Fastcat-Transport: local", sent);
                    Assert.Contains("==== FASTCAT DIAG (WINDOWS SELF) ====", sent);
                    // The local copy goes under the XDG data folder Ui set; Single requires
                    // exactly one "__local.log" file.
                    string local = Directory.GetFiles(Path.Combine(Ui.Temp, "data", "FastCat", "diag_logs"), "*__local.log").Single();
                    Assert.Contains("[relay] listening on 127.0.0.1:41573", File.ReadAllText(local));
                }
                finally { Ui.Exit(form); }
            });
        }
    }
}
