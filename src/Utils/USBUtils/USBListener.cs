/*
 * Holds the shared USB device list. Refresh replaces AllDevice with a new USBTool.GetAll result.
 * Start, guarded by gate, launches at most one background thread, which refreshes every 3 seconds
 * and swallows any error.
 */
using FastCat.Models.USBDeviceModels;
using System.Collections.Generic;
using System.Threading;

namespace FastCat.Utils.USBUtils
{
    /// <summary>
    /// USB 设备列表：Refresh 立即重读，Start 后在后台每 3 秒重读一次
    /// </summary>
    public static class USBListener
    {
        public static List<USBDeviceModel> AllDevice = new List<USBDeviceModel>();
        private static Thread listenThread;
        private static readonly object gate = new object();

        public static void Refresh()
        {
            AllDevice = USBTool.GetAll();
        }

        public static void Start()
        {
            lock (gate)
            {
                if (listenThread != null) return;
                listenThread = new Thread(() =>
                {
                    while (true)
                    {
                        // The thread sleeps before its first refresh, so call Refresh directly if
                        // data is needed right after Start.
                        Thread.Sleep(3000);
                        try { Refresh(); } catch { }
                    }
                })
                { IsBackground = true, Name = "usb-listener" };
                listenThread.Start();
            }
        }
    }
}
