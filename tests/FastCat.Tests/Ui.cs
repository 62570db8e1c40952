using AutoUpdaterDotNET;
using FastCat.Views.MainViews;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FastCat.Tests
{
    /// <summary>Every test class runs in this collection; after the last one the servers' stand-in stops and the temporary folder goes.</summary>
    [CollectionDefinition("ui")]
    public class Cleanup : ICollectionFixture<Cleanup>, IDisposable
    {
        public static Process Server;

        public void Dispose()
        {
            try { Server?.Kill(); Server?.WaitForExit(2000); Directory.Delete(Ui.Temp, true); } catch { }
        }
    }

    /// <summary>Runs MainForm as Program does, on an STA thread, with the stand-ins of stubs/ wired in.</summary>
    static class Ui
    {
        public static readonly string Temp = Path.Combine(Path.GetTempPath(), "fastcat-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

        static Ui()
        {
            // every form leaves its Apple driver watch loops on pool threads: have threads ready for the forms after it
            ThreadPool.SetMinThreads(200, 200);
            // LocalApplicationData (diag logs, tray marker) in a temporary folder; the stand-ins' files there too
            Directory.CreateDirectory(Temp);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
            Environment.SetEnvironmentVariable("FASTCAT_CORE_FEED", Path.Combine(Temp, "feed.txt"));
            Environment.SetEnvironmentVariable("FASTCAT_USB_DEVICES", Path.Combine(Temp, "usb.txt"));
            Environment.SetEnvironmentVariable("FASTCAT_WINDOWS_LOG", Path.Combine(Temp, "windows.log"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "windows") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            File.WriteAllText(Path.Combine(Temp, "feed.txt"), "");
            File.WriteAllText(Path.Combine(Temp, "usb.txt"), "");
            // the servers' stand-in on 127.0.0.1, its feed naming the program's own version (a quiet start)
            Port = ClosedPort();
            Directory.CreateDirectory(Path.Combine(ServerData, "cdn-cgi"));
            Feed(typeof(MainForm).Assembly.GetName().Version.ToString());
            var server = Process.Start(new ProcessStartInfo("python3", $"\"{Repo}/stubs/server/server.py\" {Port} \"{ServerData}\"") { UseShellExecute = false });
            Cleanup.Server = server;
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) break; }
                catch { Thread.Sleep(100); }
            }
            PointAt(Port);
        }

        public static readonly int Port;

        /// <summary>A loopback port nothing listens on.</summary>
        public static int ClosedPort()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }
        public static string ServerData => Path.Combine(Temp, "server");

        /// <summary>Points the program's server settings at 127.0.0.1:port.</summary>
        public static void PointAt(int port)
        {
            Properties.Settings.Default["UpdateUrl"] = $"http://127.0.0.1:{port}/pc_update.txt";
            Properties.Settings.Default["TraceUrl"] = $"http://127.0.0.1:{port}/cdn-cgi/trace";
            Properties.Settings.Default["SpeedTestServer"] = $"http://127.0.0.1:{port}";
            Properties.Settings.Default["DiagServerHost"] = "127.0.0.1";
            Properties.Settings.Default["DiagServerPort"] = port;
        }

        /// <summary>The update feed the stand-in serves.</summary>
        public static void Feed(string version)
        {
            File.WriteAllText(Path.Combine(ServerData, "pc_update.txt"),
                $"<?xml version=\"1.0\"?><item><version>{version}</version><url>http://127.0.0.1:{Port}/FastCatSetup.exe</url><mandatory>false</mandatory></item>");
        }

        /// <summary>Plugged USB devices (the list the powershell and devcon stand-ins read).</summary>
        public static void Plug(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(Temp, "usb.txt"), lines);
        }

        // Modal windows (message boxes, dialogs) seen while a form runs; OnDialog handles each one
        // until it returns true, then the window is closed with Reply.
        public static readonly List<string> Seen = new List<string>();
        public static Func<Form, bool> OnDialog;
        public static DialogResult Reply = DialogResult.No;
        private static System.Windows.Forms.Timer dialogWatch;

        // One STA thread runs every test's forms, as Program.Main's thread runs the program's
        // (Mono's WinForms synchronization context stays with the first UI thread).
        static readonly BlockingCollection<Action> uiQueue = new BlockingCollection<Action>();
        static Thread uiThread;

        /// <summary>Runs body on the UI thread and rethrows its failure.</summary>
        public static void Run(Action body)
        {
            lock (uiQueue)
            {
                if (uiThread == null)
                {
                    uiThread = new Thread(() => { foreach (Action a in uiQueue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
                    uiThread.SetApartmentState(ApartmentState.STA);
                    uiThread.Start();
                }
            }
            Exception error = null;
            var done = new ManualResetEventSlim();
            uiQueue.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            Assert.True(done.Wait(180000), "UI thread hung");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>MainForm created and shown (Load runs), the update check of earlier forms forgotten.</summary>
        public static MainForm Open()
        {
            typeof(AutoUpdater).GetField("CheckForUpdateEvent", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            Seen.Clear();
            var handled = new HashSet<Form>();
            dialogWatch = new System.Windows.Forms.Timer { Interval = 100 };
            dialogWatch.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !handled.Contains(f)).ToList())
                {
                    if (!Seen.Contains(f.Text)) Seen.Add(f.Text);
                    if (OnDialog == null || OnDialog(f)) { handled.Add(f); f.DialogResult = Reply; }
                }
            };
            dialogWatch.Start();
            var form = new MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>Tray menu 退出: the real exit.</summary>
        public static void Exit(MainForm form)
        {
            // the update check of Load answered first, so that it reaches no later form
            Until(() => !Get<bool>(form, "firstStart") || Seen.Count > 0);
            var tray = Get<NotifyIcon>(form, "_trayIcon");
            tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "退出").PerformClick();
            Application.DoEvents();
            dialogWatch.Dispose();
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
            OnDialog = null;
            Reply = DialogResult.No;
        }

        /// <summary>Pumps the form's messages until cond holds or ms pass.</summary>
        public static bool Until(Func<bool> cond, int ms = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                if (cond()) return true;
                Thread.Sleep(20);
            }
            return cond();
        }

        public static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            var m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            try { return m.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>A menu item by its path of texts from the menu bar.</summary>
        public static ToolStripMenuItem Menu(Form form, params string[] path)
        {
            var item = form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().First(i => i.Text == path[0]);
            foreach (string p in path.Skip(1)) item = item.DropDownItems.Cast<ToolStripMenuItem>().First(i => i.Text == p);
            return item;
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static Label Label(Control root, string field)
        {
            return Get<Label>(root, field);
        }

        /// <summary>Texts shown on the device cards.</summary>
        public static string Cards(MainForm form)
        {
            return string.Join("\n", Get<FlowLayoutPanel>(form, "deviceList").Controls.Cast<Control>()
                .Select(row => row is Label ? row.Text : string.Join(" | ", All(row).OfType<Label>().Where(l => l.Text.Length > 0).Select(l => l.Text))));
        }
    }
}
