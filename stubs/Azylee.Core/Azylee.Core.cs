// Stand-in for the Azylee.Core library (not served by NuGet here):
// only the members that FastCat's MainForm calls, written from those calls.
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace Azylee.Core.DataUtils.CollectionUtils
{
    public static class Ls
    {
        /// <summary>列表不为空且有元素</summary>
        public static bool Ok<T>(ICollection<T> list)
        {
            return list != null && list.Count > 0;
        }
    }
}

namespace Azylee.Core.WindowsUtils.BrowserUtils
{
    public static class BrowserSelector
    {
        private static readonly string[] Names = { "chrome", "msedge", "firefox", "chromium", "google-chrome" };

        /// <summary>找一个已安装的现代浏览器的可执行文件：先查 Windows 的 App Paths，再查 PATH</summary>
        public static bool ModernBrowser(out string browser)
        {
            foreach (string name in Names)
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + name + ".exe"))
                    {
                        browser = key?.GetValue("") as string;
                        if (!string.IsNullOrEmpty(browser) && File.Exists(browser)) return true;
                    }
                }
                catch { }
                foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                {
                    foreach (string file in new[] { name, name + ".exe" })
                    {
                        try
                        {
                            browser = Path.Combine(dir, file);
                            if (File.Exists(browser)) return true;
                        }
                        catch { }
                    }
                }
            }
            browser = null;
            return false;
        }
    }
}

namespace Azylee.Core.WindowsUtils.InfoUtils
{
    public enum OSName { WindowsXP, Windows7, Windows8Or81, Windows10, Other }

    public static class OSInfoTool
    {
        /// <summary>当前系统：读 Windows 的产品名，非 Windows 为 Other</summary>
        public static OSName Caption()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return OSName.Other;
            string product = "";
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    product = key?.GetValue("ProductName") as string ?? "";
            }
            catch { }
            if (product.Contains("Windows XP")) return OSName.WindowsXP;
            if (product.Contains("Windows 7")) return OSName.Windows7;
            if (product.Contains("Windows 8")) return OSName.Windows8Or81;
            if (product.Contains("Windows 10") || product.Contains("Windows 11")) return OSName.Windows10;
            return OSName.Other;
        }
    }
}

namespace Azylee.Core.IOUtils.DirUtils
{
    public static class DirTool
    {
        public static string Combine(params string[] paths)
        {
            return Path.Combine(paths);
        }
    }
}
