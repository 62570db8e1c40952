// Stand-in for Autoupdater.NET.Official (not served by NuGet here): reads the update feed
// (<item><version/><url/><mandatory/></item>), compares versions and downloads the installer.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;

namespace AutoUpdaterDotNET
{
    public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

    public class Mandatory
    {
        public bool Value { get; set; }
    }

    public class UpdateInfoEventArgs : EventArgs
    {
        public Exception Error { get; set; }
        public bool IsUpdateAvailable { get; set; }
        public string CurrentVersion { get; set; }
        public Version InstalledVersion { get; set; }
        public Mandatory Mandatory { get; set; } = new Mandatory();
        public string DownloadURL { get; set; }
    }

    public static class AutoUpdater
    {
        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        /// <summary>后台读取更新源，在调用 Start 的线程上触发 CheckForUpdateEvent</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Start(string appCast)
        {
            // Takes the version from the calling assembly, whereas the library defaults to the
            // entry assembly.
            Version installed = Assembly.GetCallingAssembly().GetName().Version;
            SynchronizationContext context = SynchronizationContext.Current;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var args = new UpdateInfoEventArgs { InstalledVersion = installed };
                try
                {
                    string xml;
                    using (var client = new WebClient()) xml = client.DownloadString(appCast);
                    var doc = new XmlDocument();
                    doc.LoadXml(xml);
                    XmlNode item = doc.SelectSingleNode("//item");
                    args.CurrentVersion = item.SelectSingleNode("version").InnerText.Trim();
                    args.DownloadURL = item.SelectSingleNode("url")?.InnerText.Trim();
                    bool mandatory;
                    args.Mandatory.Value = bool.TryParse(item.SelectSingleNode("mandatory")?.InnerText.Trim(), out mandatory) && mandatory;
                    args.IsUpdateAvailable = new Version(args.CurrentVersion) > installed;
                }
                catch (Exception ex) { args.Error = ex; }
                if (context != null) context.Post(__ => Raise(args), null);
                else Raise(args);
            });
        }

        private static void Raise(UpdateInfoEventArgs args)
        {
            // With no handler attached, nothing is shown here, unlike the library, which opens its
            // own update dialog.
            CheckForUpdateEvent?.Invoke(args);
        }

        /// <summary>把 DownloadURL 下载到临时目录并启动它</summary>
        public static bool DownloadUpdate(UpdateInfoEventArgs args)
        {
            string dir = Path.Combine(Path.GetTempPath(), "FastCatUpdate");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, Path.GetFileName(new Uri(args.DownloadURL).LocalPath));
            // Downloads synchronously on the calling thread with no progress window, unlike the
            // library, which shows its download dialog.
            using (var client = new WebClient()) client.DownloadFile(args.DownloadURL, file);
            Process.Start(new ProcessStartInfo { FileName = file, UseShellExecute = true });
            return true;
        }
    }
}
