using AutoUpdaterDotNET;
using FastCat.Views.MainViews;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FastCat.Tests
{
    /// <summary>Runs MainForm as Program does, on an STA thread, with the stand-ins of stubs/ wired in.</summary>
    static class Ui
    {
        public static readonly string Temp = Path.Combine(Path.GetTempPath(), "fastcat-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

        static Ui()
        {
            // LocalApplicationData (diag logs, tray marker) in a temporary folder; the stand-ins' files there too
            Directory.CreateDirectory(Temp);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
            Environment.SetEnvironmentVariable("FASTCAT_CORE_FEED", Path.Combine(Temp, "feed.txt"));
            Environment.SetEnvironmentVariable("FASTCAT_USB_DEVICES", Path.Combine(Temp, "usb.txt"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "powershell") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            File.WriteAllText(Path.Combine(Temp, "feed.txt"), "");
            File.WriteAllText(Path.Combine(Temp, "usb.txt"), "");
            // no remote server: everything points at a closed port until a test starts the servers' stand-in
            Properties.Settings.Default["UpdateUrl"] = "http://127.0.0.1:9/pc_update.txt";
            Properties.Settings.Default["TraceUrl"] = "http://127.0.0.1:9/cdn-cgi/trace";
            Properties.Settings.Default["SpeedTestServer"] = "http://127.0.0.1:9";
            Properties.Settings.Default["DiagServerHost"] = "127.0.0.1";
            Properties.Settings.Default["DiagServerPort"] = 9;
        }

        /// <summary>Runs body on a fresh STA thread, as Program.Main runs the form, and rethrows its failure.</summary>
        public static void Run(Action body)
        {
            Exception error = null;
            var t = new Thread(() => { try { body(); } catch (Exception e) { error = e; } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            Assert.True(t.Join(180000), "UI thread hung");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>MainForm created and shown (Load runs), the update check of earlier forms forgotten.</summary>
        public static MainForm Open()
        {
            typeof(AutoUpdater).GetField("CheckForUpdateEvent", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            var form = new MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>Tray menu 退出: the real exit.</summary>
        public static void Exit(MainForm form)
        {
            var tray = Get<NotifyIcon>(form, "_trayIcon");
            tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "退出").PerformClick();
            Application.DoEvents();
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

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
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
