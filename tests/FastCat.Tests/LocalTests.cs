/*
 * UI tests for the main form's light and dark themes, hiding to the tray on close, the diagnostics
 * upload listener on port 33300, and the Apple driver prompts. Each test gets its form from
 * Ui.Open and ends with Ui.Exit. The Apple test also writes a USB device key under HKLM and a
 * three-byte file at the driver msi path, then removes what it created. The expected background,
 * card and title colours are the same values AppleDriverDialog uses for each theme.
 */
using FastCat.Views.MainViews;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace FastCat.Tests
{
    /// <summary>Theme, tray, diagnostics collector and Apple driver care (jobs 5, 7, 10, 12).</summary>
    [Collection("ui")]
    public class LocalTests
    {
        /// <summary>
        /// Compares ARGB values, so a named colour and an equal FromArgb colour count as the same.
        /// </summary>
        static void AssertColor(int r, int g, int b, Color c) { Assert.Equal(Color.FromArgb(r, g, b).ToArgb(), c.ToArgb()); }

        [Fact]
        public void ThemeRecoloursDashboard()
        {
            Ui.Run(() =>
            {
                var form = Ui.Open();
                try
                {
                    // An adapter line is fed first so that deviceList holds a card whose colour
                    // can be checked.
                    Ui.Call(form, "OnCoreLine", "rndis-host", "rndis adapter index 3 appeared");
                    Application.DoEvents();
                    // Reads Controls[0] afresh after each theme switch instead of keeping one
                    // reference.
                    Func<Control> card = () => Ui.Get<FlowLayoutPanel>(form, "deviceList").Controls[0];
                    Ui.Menu(form, "主题", "浅色").PerformClick();
                    AssertColor(244, 246, 249, form.BackColor);
                    // The speed card is white in the light theme and 26,29,36 in the dark one,
                    // unlike the device cards.
                    AssertColor(255, 255, 255, Ui.Get<Panel>(form, "uiSpeedCard").BackColor);
                    AssertColor(30, 34, 40, Ui.Label(form, "uiTitle").ForeColor);
                    AssertColor(248, 250, 252, card().BackColor);
                    Ui.Menu(form, "主题", "深色").PerformClick();
                    AssertColor(15, 17, 21, form.BackColor);
                    AssertColor(26, 29, 36, Ui.Get<Panel>(form, "uiSpeedCard").BackColor);
                    AssertColor(230, 232, 235, Ui.Label(form, "uiTitle").ForeColor);
                    AssertColor(33, 37, 46, card().BackColor);
                }
                finally { Ui.Exit(form); }
            });
        }

        static bool Listening(int port)
        {
            // The connection itself is the probe: a refused connection throws SocketException,
            // which means nothing is listening on the port.
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        [Fact]
        public void CloseHidesToTrayAndExitStops()
        {
            string marker = Path.Combine(Ui.Temp, "data", "FastCat", "tray_hint_shown");
            Ui.Run(() =>
            {
                if (File.Exists(marker)) File.Delete(marker);
                var form = Ui.Open();
                int loads = 0;
                // Counting Load from this point tells a re-shown form apart from a freshly loaded
                // one.
                form.Load += (s, e) => loads++;
                var tray = Ui.Get<NotifyIcon>(form, "_trayIcon");
                // Port 33300 is the diagnostics listener and 41573 is the relay port; both are
                // expected to close after Ui.Exit.
                Assert.True(Ui.Until(() => Listening(33300) && Ui.Label(form, "lblStatusPill").Text == "运行中"));
                form.Close();
                Application.DoEvents();
                Assert.False(form.Visible);
                Assert.False(form.IsDisposed);
                // The hint marker is expected on this first close. It is deleted below to check
                // that the second close doesn't write it again.
                Assert.True(File.Exists(marker));

                File.Delete(marker);
                tray.ContextMenuStrip.Items[0].PerformClick();   // 显示主界面
                Application.DoEvents();
                Assert.True(form.Visible);
                Assert.Same(tray, Ui.Get<NotifyIcon>(form, "_trayIcon"));   // 同一个仪表盘，Load 没有重跑
                Assert.Equal(0, loads);
                form.Close();
                Assert.False(form.Visible);
                Assert.False(File.Exists(marker));   // 提示只出现一次

                Ui.Exit(form);
                Assert.True(form.IsDisposed);
                Assert.False(Listening(33300));
                Assert.False(Listening(41573));
            });
        }

        /// <summary>An upload from a phone, while the UI thread runs on as the program's does.</summary>
        static string Post(string head, string body)
        {
            var post = Task.Run(() =>
            {
                using (var client = new TcpClient("127.0.0.1", 33300))
                {
                    var s = client.GetStream();
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    // Content-Length is the UTF-8 byte count of the body, not its character count,
                    // so the Chinese text is framed correctly. ReadToEnd returns once the server
                    // closes the connection.
                    byte[] h = Encoding.UTF8.GetBytes("POST /upload HTTP/1.1\r\nHost: pc\r\n" + head + "Content-Length: " + b.Length + "\r\n\r\n");
                    s.Write(h, 0, h.Length);
                    s.Write(b, 0, b.Length);
                    return new StreamReader(s).ReadToEnd();
                }
            });
            Ui.Until(() => post.IsCompleted);
            return post.Result;
        }

        [Fact]
        public void DiagCollectorSavesUploads()
        {
            string dir = Path.Combine(Ui.Temp, "data", "FastCat", "diag_logs");
            Ui.Run(() =>
            {
                var form = Ui.Open();
                try
                {
                    Ui.Call(form, "OnCoreLine", "rndis-host", "rndis adapter index 4 appeared");
                    Assert.True(Ui.Until(() => Listening(33300)));
                    Ui.Until(() => false, 300);
                    foreach (string f in Directory.GetFiles(dir)) File.Delete(f);   // 探测连接也会落盘
                    string old = Path.Combine(dir, "20200101-000000__android__old__127.0.0.1.log");
                    // 65L << 20 is 68157440 bytes (65 MiB), and the 2020 date makes this the
                    // oldest file in the folder.
                    using (var f = File.Create(old)) f.SetLength(65L << 20);
                    File.SetLastWriteTimeUtc(old, new DateTime(2020, 1, 1));
                    // The saved name is expected to follow the pattern
                    // timestamp__platform__device__ip.log, with Pixel 7/测试 turned into Pixel_7_测试.
                    // The reply is expected to end with a body of OK.
                    string reply = Post("X-Fastcat-Platform: android\r\nX-Fastcat-Device: Pixel 7/测试\r\nX-Fastcat-Device-Id: abc123\r\nX-Fastcat-Transport: usb\r\n", "日志第一行\n第二行");
                    Assert.StartsWith("HTTP/1.1 200 OK", reply);
                    Assert.EndsWith("\r\n\r\nOK", reply);
                    string saved = File.ReadAllText(Directory.GetFiles(dir, "*__android__Pixel_7_测试__127.0.0.1.log").Single());
                    Assert.Contains("client_ip           : 127.0.0.1", saved);
                    Assert.Contains("device_name         : Pixel 7/测试", saved);
                    Assert.Contains("device_id           : abc123", saved);
                    Assert.Contains("windows_devices_now : rndis_host:if4{USB/等待连接/检测中}", saved);
                    Assert.EndsWith("---- CLIENT BODY ----" + Environment.NewLine + "日志第一行\n第二行" + Environment.NewLine, saved);
                    Assert.False(File.Exists(old));   // 目录总量超限，最旧的先删

                    // With no X-Fastcat headers and an empty body, the name falls back to unknown
                    // and device, and the body section stays empty.
                    Assert.StartsWith("HTTP/1.1 200 OK", Post("", ""));
                    string bare = File.ReadAllText(Directory.GetFiles(dir, "*__unknown__device__127.0.0.1.log").Single());
                    Assert.EndsWith("---- CLIENT BODY ----" + Environment.NewLine + Environment.NewLine, bare);

                    // The input is 30 a's, the nine characters / \ : * ? < > | and space, then 30
                    // b's. The expected output turns each of the nine into _ and keeps 48
                    // characters, so it ends after nine b's.
                    Assert.Equal(new string('a', 30) + new string('_', 9) + new string('b', 9),
                        Ui.Call(typeof(MainForm), "Sanitize", new string('a', 30) + "/\\:*?<>| " + new string('b', 30)));
                }
                finally { Ui.Exit(form); }
            });
        }

        [Fact]
        public void AppleDeviceWithoutServiceOffersDriver()
        {
            const string usb = @"SYSTEM\CurrentControlSet\Enum\USB";
            string made = "SYSTEM";
            // Walks down SYSTEM\CurrentControlSet\Enum\USB and stops at the first key that doesn't
            // exist yet, so made names the shallowest key this test will create and delete in
            // finally. If USB already exists, the cleanup removes only the VID_05AC&PID_12A8 key.
            foreach (string part in new[] { @"SYSTEM\CurrentControlSet", @"SYSTEM\CurrentControlSet\Enum", usb })
                using (var k = Registry.LocalMachine.OpenSubKey(made)) if (k != null) made = part;
            bool fresh = Registry.LocalMachine.OpenSubKey(made) == null;
            if (!fresh) made = usb + @"\VID_05AC&PID_12A8";
            string msi = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers", "AppleMobileDeviceSupport64.msi");
            string log = Path.Combine(Ui.Temp, "windows.log");
            Registry.LocalMachine.CreateSubKey(usb + @"\VID_05AC&PID_12A8\00008110ABCDEF01\Control").Dispose();   // 插着
            try
            {
                Ui.Run(() =>
                {
                    Color back = Color.Empty;
                    var pressed = new Stopwatch();
                    long stall = 0;
                    // press records the dialog's background, restarts the stopwatch and clicks the
                    // button with the given text, then returns false.
                    Func<string, Func<Form, bool>> press = text => f => { back = f.BackColor; pressed.Restart(); f.Controls.OfType<Button>().First(b => b.Text == text).PerformClick(); return false; };
                    Directory.CreateDirectory(Path.GetDirectoryName(msi));
                    File.WriteAllText(msi, "msi");
                    File.WriteAllText(log, "");
                    Ui.OnDialog = f => f.Text != "安装 Apple 设备驱动" || press("立即安装")(f);
                    var form = Ui.Open();
                    // stall keeps the longest time from a click to the next evaluation of
                    // installed, after which the stopwatch is reset. An install that blocked the
                    // UI thread would show up as a gap above 3000 ms.
                    Func<bool> installed = () => { if (pressed.IsRunning) stall = Math.Max(stall, pressed.ElapsedMilliseconds); pressed.Reset(); return Ui.Seen.Contains("驱动已安装"); };
                    try { Assert.True(Ui.Until(installed, 30000), string.Join(",", Ui.Seen)); }
                    finally { Ui.Exit(form); }
                    Assert.InRange(stall, 0, 3000);   // 安装在后台跑，窗口不卡
                    // windows.log under Ui.Temp is expected to record the msiexec install of the
                    // bundled msi and a pnputil device rescan.
                    Assert.Contains("msiexec.exe /i \"" + msi + "\"", File.ReadAllText(log));
                    Assert.Contains("pnputil.exe /scan-devices", File.ReadAllText(log));

                    // Without the msi, the form is expected to show the missing-driver notice
                    // instead of the install prompt.
                    File.Delete(msi);
                    form = Ui.Open();
                    try
                    {
                        Assert.True(Ui.Until(() => Ui.Seen.Contains("缺少 Apple 设备驱动")));
                        Ui.OnDialog = press("立即安装");
                        // Direct calls check each return value and that the dialog background
                        // follows the darkTheme flag: 15,17,21 for dark and 244,246,249 for light.
                        Assert.Equal(DialogResult.Yes, AppleDriverDialog.ShowInstallPrompt(form, true));
                        AssertColor(15, 17, 21, back);
                        Ui.OnDialog = press("稍后");
                        Assert.Equal(DialogResult.No, AppleDriverDialog.ShowInstallPrompt(form, false));
                        AssertColor(244, 246, 249, back);
                        Ui.OnDialog = press("知道了");
                        Assert.Equal(DialogResult.OK, AppleDriverDialog.ShowMissingDriverInfo(form, true));
                    }
                    finally { Ui.Exit(form); }
                });
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(made);
                if (File.Exists(msi)) File.Delete(msi);
            }
        }
    }
}
