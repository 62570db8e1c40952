/*
 * UI tests that feed core output lines to the main form and check the relay status labels and the
 * text of the device cards. Most tests pass a tag and a line to OnCoreLine through Line; one
 * appends lines to the file named by FASTCAT_CORE_FEED. Some tests give a USB instance id to
 * Ui.Plug before Ui.Open and call Ui.Plug with no argument in finally. Traffic keeps bytes moving
 * through relay port 41573 so the rate and total labels have something to count. The ui collection
 * keeps xUnit from running these tests in parallel with the other UI tests.
 */
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FastCat.Tests
{
    /// <summary>Relay status and device cards through the fastcat_core stand-in (jobs 2 and 3).</summary>
    [Collection("ui")]
    public class CoreTests
    {
        /// <summary>A relayed connection on the relay port, sending until disposed.</summary>
        static System.IDisposable Traffic()
        {
            var client = new TcpClient("127.0.0.1", 41573);
            bool stop = false;
            var t = new Thread(() =>
            {
                var buf = new byte[32768];
                var s = client.GetStream();
                // Each round writes 32768 bytes, then reads whatever comes back, then pauses 20
                // ms. Closing the client in Dispose makes a blocked read throw, and the catch
                // turns that into the end of the loop.
                try { while (!stop) { s.Write(buf, 0, buf.Length); s.Read(buf, 0, buf.Length); Thread.Sleep(20); } } catch { }
            }) { IsBackground = true };
            t.Start();
            return new Done(() => { stop = true; client.Close(); });
        }

        /// <summary>
        /// Runs the given action on Dispose, so Traffic can be ended with a using block.
        /// </summary>
        sealed class Done : System.IDisposable
        {
            readonly System.Action a;
            public Done(System.Action a) { this.a = a; }
            public void Dispose() { a(); }
        }

        static void Line(object form, string tag, string line)
        {
            Ui.Call(form, "OnCoreLine", tag, line);
            // Processes pending window messages, so UI work queued while handling the line runs
            // before the next assertion.
            Application.DoEvents();
        }

        [Fact]
        public void RelayStatusShowsRatesAndTotals()
        {
            Ui.Run(() =>
            {
                var form = Ui.Open();
                try
                {
                    // The status pill is expected to read 運行中 before any traffic is sent.
                    Assert.True(Ui.Until(() => Ui.Label(form, "lblStatusPill").Text == "运行中"));
                    using (Traffic())
                        Assert.True(Ui.Until(() => Ui.Label(form, "lblDown").Text != "↓ 0 B/s" && Ui.Label(form, "lblUp").Text != "↑ 0 B/s"
                            && !Ui.Label(form, "lblAgg").Text.StartsWith("累计 ↓ 0 B  ↑ 0 B")), Ui.Label(form, "lblAgg").Text);
                }
                finally { Ui.Exit(form); }
            });
        }

        [Fact]
        public void FeedLinesBecomeCards()
        {
            Ui.Run(() =>
            {
                var form = Ui.Open();
                try
                {
                    Thread.Sleep(300);
                    // Each feed line starts with its tag, here rndis-host, then the line text. The
                    // [if7] line names the phone for adapter index 7, and the test expects a card
                    // showing Pixel 7.
                    File.AppendAllText(System.Environment.GetEnvironmentVariable("FASTCAT_CORE_FEED"),
                        "rndis-host rndis adapter index 7 appeared\nrndis-host [rndis_host] [if7] phone model = Pixel 7\n");
                    Assert.True(Ui.Until(() => Ui.Cards(form).Contains("Pixel 7")), Ui.Cards(form));
                }
                finally { Ui.Exit(form); }
            });
        }

        [Fact]
        public void AoaCards()
        {
            Ui.Run(() =>
            {
                Ui.Plug(@"USB\VID_18D1&PID_4EE7\AOA01");
                var form = Ui.Open();
                try
                {
                    // The card is expected to be titled with the lower-cased serial, Android ·
                    // aoa01, and to stay in the connecting state until the phone's HELLO.
                    Line(form, "relay", "AOA mux [AOA01] up: awaiting phone HELLO");
                    Assert.Contains("Android · aoa01 | ● | 连接中…", Ui.Cards(form));
                    Line(form, "relay", "AOA mux [AOA01]: phone HELLO -> channel 0");
                    Assert.True(Ui.Until(() => Ui.Cards(form).Contains("已连 ")), Ui.Cards(form));
                    // The xfer values go from zero to 2097152 down (2 MiB) and 524288 up (512 KiB)
                    // about half a second later. The card is expected to show the down rate in M/s
                    // and a nonzero up rate.
                    Line(form, "relay", "AOA mux [AOA01] xfer down=0 up=0");
                    Thread.Sleep(500);
                    Line(form, "relay", "AOA mux [AOA01] xfer down=2097152 up=524288");
                    Assert.True(Ui.Until(() => Ui.Cards(form).Contains("M/s ↑") && !Ui.Cards(form).Contains("↑0B/s")), Ui.Cards(form));
                    // After ended the card is expected to return to 連接中…, and after stopped by
                    // phone to end with 未連接.
                    Line(form, "relay", "AOA mux [AOA01] ended");
                    Assert.True(Ui.Until(() => Ui.Cards(form).Contains("连接中…")), Ui.Cards(form));
                    Line(form, "relay", "AOA mux [AOA01] stopped by phone");
                    Assert.True(Ui.Until(() => Ui.Cards(form).EndsWith("未连接")), Ui.Cards(form));
                }
                finally { Ui.Exit(form); Ui.Plug(); }
            });
        }

        [Fact]
        public void AdbGatewayCardTakesRelayShare()
        {
            Ui.Run(() =>
            {
                Ui.Plug(@"USB\VID_18D1&PID_4EE7\ADB01");
                var form = Ui.Open();
                try
                {
                    using (Traffic())
                    {
                        // The adb gateway for the plugged ADB01 instance is expected to show 已連接
                        // with a nonzero down rate while Traffic runs on the relay. After gone,
                        // 已連接 disappears.
                        Line(form, "rndis-host", "[usb] adb gateway up: ADB01");
                        Assert.True(Ui.Until(() => Ui.Cards(form).Contains("已连接") && !Ui.Cards(form).Contains("↓0B/s")), Ui.Cards(form));
                    }
                    Line(form, "rndis-host", "[usb] adb gateway gone: ADB01");
                    Assert.True(Ui.Until(() => !Ui.Cards(form).Contains("已连接")), Ui.Cards(form));
                }
                finally { Ui.Exit(form); Ui.Plug(); }
            });
        }

        [Fact]
        public void WifiSecondaryCards()
        {
            Ui.Run(() =>
            {
                var form = Ui.Open();
                try
                {
                    // Before ident arrives, the card reads Wi-Fi 副機. The ident line then supplies
                    // the card name, and the rate line dn=3072 up=1024 is expected to show as
                    // ↓3.0K/s ↑1.0K/s.
                    Line(form, "rndis-host", "fan-in: secondary connected from 192.0.2.7:5001");
                    Assert.Contains("Wi-Fi 副机", Ui.Cards(form));
                    Line(form, "rndis-host", "fan-in: secondary 192.0.2.7:5001 ident platform=iOS name=小明的 iPad");
                    Line(form, "rndis-host", "fan-in: secondary 192.0.2.7:5001 rate dn=3072 up=1024");
                    Assert.Contains("小明的 iPad | WiFi · ↓3.0K/s ↑1.0K/s · 已连 ", Ui.Cards(form));
                    // After 1.1 s, a new session from port 5002 at the same address is expected to
                    // keep the name and the connected time (1秒) but reset both rates to 0B/s.
                    // Ending that session empties the list.
                    Thread.Sleep(1100);
                    Line(form, "rndis-host", "fan-in: secondary connected from 192.0.2.7:5002");
                    Ui.Until(() => false, 300);
                    Assert.Contains("小明的 iPad | WiFi · ↓0B/s ↑0B/s · 已连 1秒", Ui.Cards(form));
                    Line(form, "rndis-host", "fan-in: secondary 192.0.2.7:5002 session ended");
                    Assert.StartsWith("暂无设备", Ui.Cards(form));
                }
                finally { Ui.Exit(form); }
            });
        }

        [Fact]
        public void IphoneCards()
        {
            Ui.Run(() =>
            {
                Ui.Plug(@"USB\VID_05AC&PID_12A8\00008110ABCDEF01");
                var form = Ui.Open();
                try
                {
                    // The attach line carries the full id 00008110ABCDEF01, and the card shows its
                    // first eight characters. Later lines tagged with either the eight-character
                    // prefix or the full id are expected to reach the same card.
                    Line(form, "ios-host", "[ios_host] device 1 (00008110ABCDEF01) attached");
                    Assert.Contains("00008110 | ● | 检测中…", Ui.Cards(form));
                    Line(form, "ios-host", "[ios_host] [00008110] device name = 小明的 iPhone");
                    Line(form, "ios-host", "[ios_host] [00008110] connected to relay");
                    Line(form, "ios-host", "[ios_host] [00008110ABCDEF01] rate dn=2048 up=1024");
                    Assert.True(Ui.Until(() => Ui.Cards(form).Contains("小明的 iPhone | USB · ↓2.0K/s ↑1.0K/s · 已连 ")), Ui.Cards(form));
                    Assert.Contains("已连接", Ui.Cards(form));
                    // A session error is expected to change the status to 請在手機打開有線網絡 while keeping
                    // the device name.
                    Line(form, "ios-host", "[ios_host] [00008110] session error: lockdown refused");
                    Assert.Contains("小明的 iPhone | ● | 请在手机打开有线网络", Ui.Cards(form));
                }
                finally { Ui.Exit(form); Ui.Plug(); }
            });
        }

        [Fact]
        public void RndisCards()
        {
            Ui.Run(() =>
            {
                var form = Ui.Open();
                try
                {
                    Line(form, "rndis-host", "rndis adapter index 9 appeared");
                    Assert.Contains("等待连接 | ● | 检测中…", Ui.Cards(form));
                    Line(form, "rndis-host", "[rndis_host] [if9] phone model = Pixel 8");
                    Line(form, "rndis-host", "[rndis_host] [if9] rate dn=1024 up=512");
                    Line(form, "rndis-host", "[rndis_host] [if9] connected to phone 192.0.2.129");
                    Assert.Contains("192.0.2.129 | ● | 连接中…", Ui.Cards(form));
                    Line(form, "rndis-host", "rndis adapter index 9 gone");
                    Assert.StartsWith("暂无设备", Ui.Cards(form));
                }
                finally { Ui.Exit(form); }
            });
        }
    }
}
