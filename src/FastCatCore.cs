/*
 * Binds the native fastcat_core library through cdecl P/Invoke and passes its output lines to one
 * managed handler. Init stores the handler and gives native code a single callback, which decodes
 * the tag and line pointers from UTF-8. The Start methods and StopAll forward to native code and
 * discard its int result, while IosDeviceCount returns it. The handler runs on whichever native
 * thread makes the call, not on the UI thread, so WinForms work inside it must be marshalled.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FastCat
{
    /// <summary>
    /// 进程内原生库 fastcat_core 的绑定：USB/iOS 通道与中继在它的后台线程里运行，
    /// 每一行输出经回调以 (tag, line) 交回（UTF-8）。
    /// </summary>
    internal static class FastCatCore
    {
        private const string Lib = "fastcat_core";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void LineCallback(IntPtr tag, IntPtr line);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fastcat_init(LineCallback cb);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fastcat_start_relay(int port);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fastcat_start_ios();
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fastcat_start_usb();
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fastcat_ios_device_count();
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fastcat_stop_all();

        // 原生线程持有回调指针，委托必须一直被引用
        private static LineCallback callback;
        private static Action<string, string> onLine;

        public static void Init(Action<string, string> handler)
        {
            onLine = handler;
            // The delegate is built only once and reads onLine on every call, so a repeat Init
            // swaps just the handler while native code keeps the same pointer. Copying onLine to h
            // means a handler cleared between the check and the call is never invoked.
            if (callback == null) callback = (tag, line) => { var h = onLine; if (h != null) h(Utf8(tag), Utf8(line)); };
            fastcat_init(callback);
        }

        public static void StartRelay(int port) { fastcat_start_relay(port); }
        public static void StartIos() { fastcat_start_ios(); }
        public static void StartUsb() { fastcat_start_usb(); }
        public static int IosDeviceCount() { return fastcat_ios_device_count(); }
        public static void StopAll() { fastcat_stop_all(); }

        private static string Utf8(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            // Counts bytes up to the NUL terminator; for example, the bytes 'o', 'k', 0 give n =
            // 2. A null pointer gives null, not an empty string.
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            byte[] bytes = new byte[n];
            Marshal.Copy(p, bytes, 0, n);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
