/*
 * Runs the main window of a Windows Forms tool that shares the PC's network connection with phones
 * over USB, and with Wi-Fi secondaries through a fan-in path. At load it builds a dashboard in
 * code over the hidden designer grid, starts the in-process core (relay on port 41573, USB
 * transport, iOS channel) and starts its timers. Core output lines pass through OnCoreLine and
 * OnChildLine, are queued to the UI thread by UIRun, and are parsed into the devices dictionary
 * and the phone state sets; RenderDevices and RefreshPhoneCards turn these into cards. A 3-second
 * PnP poll through PowerShell matches the cards to the phones actually plugged in, while a
 * thread-pool loop watches Apple drivers and the Apple service and may remove driver packages,
 * restart devices or offer a bundled installer. The file also holds the update check, tray
 * handling, a speed-test dialog, and an HTTP listener on port 33300 that saves uploaded phone logs
 * and can post a local snapshot to a configured server.
 */
using Azylee.Core.DataUtils;
using Azylee.Core.DataUtils.CollectionUtils;
using Azylee.Core.WindowsUtils.BrowserUtils;
using Azylee.Core.WindowsUtils.InfoUtils;
using Azylee.WinformSkin.FormUI.Toast;
using AutoUpdaterDotNET;
using FastCat.Commons.R;
using FastCat.Models.USBDeviceModels;
using FastCat.Utils.USBUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using Azylee.Core.IOUtils.DirUtils;
using System.Diagnostics;
using System.Net.Sockets;
using System.Collections;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.ServiceProcess;
using System.Text;

namespace FastCat.Views.MainViews
{
    /// <summary>
    /// Besides the designer-made grid, menu and status bar, the form builds its dashboard, tray
    /// icon, speed-test dialog and diagnostic listener in code. The grid and status bar are still
    /// created, but InitDashboard hides them.
    /// </summary>
    public class MainForm : Form
    {
        #region 属性变量
        private List<USBDeviceModel> list;
        /// <summary>
        /// Folder under the application base directory that GetExe combines with the chosen devcon
        /// file name.
        /// </summary>
        internal const string Root = "Devcon";
        /// <summary>
        /// Cleared the first time the update callback reaches a no-update result or a declined
        /// optional update. While it is true, those two paths start USB listening and fill the
        /// grid. Once it is false, a no-update result shows the up-to-date message instead.
        /// </summary>
        private bool firstStart = true;
        #endregion

        /// <summary>
        /// GDI call that returns a handle to a rounded-rectangle region. Round wraps it with
        /// Region.FromHrgn to clip cards, the status pill and the speed card to rounded corners.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
        private static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);

        #region 构造函数

        /// <summary>
        /// The event subscriptions below give the redirected-output callbacks a target to invoke on
        /// the UI thread, so they are in place before any child process can write a line.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            // 关于 → 加入Q群：默认隐藏；公网 IP 归属检查通过后再显示
            加入Q群ToolStripMenuItem.Visible = false;
            // Each opening of Help starts a new region check. The generation counter inside
            // RefreshGroupMenuVisibilityAsync lets only the newest check decide visibility.
            帮助ToolStripMenuItem.DropDownOpening += (s, e) => RefreshGroupMenuVisibilityAsync();
            ReadStdOutput += ReadStdOutputAction;
            ReadErrOutput += ReadErrOutputAction;

            ReadStdOutputCore += ReadStdOutputActionCore;
            ReadErrOutputCore += ReadErrOutputActionCore;
        }


        /// <summary>
        /// Init registers OnCoreLine as the receiver of core output before the relay starts, so the
        /// relay's first lines reach the dashboard parsers. A failure here is logged through LogIOS
        /// and does not stop the USB transport from being started afterwards.
        /// </summary>
        private void startCore()
        {
            try
            {
                // fastcat_core in-process (AOA mux + AF_UNIX relay in a background thread).
                FastCatCore.Init(OnCoreLine);
                // 41573 is also written into the diagnostic snapshot as relay_port, so changing it
                // here needs the matching change in WriteLocalSnapshot.
                FastCatCore.StartRelay(41573);
                LogIOS("fastcat_core: relay started (in-proc)");
            }
            catch (Exception ex)
            {
                LogIOS("fastcat_core relay start failed: " + ex.Message);
            }
            // This call sits outside the try, so the USB transport is attempted even when Init or
            // StartRelay threw.
            StartRndisBridge();
        }

        /// <summary>
        /// Receives every tagged line from the in-process core. The line is logged, appended under
        /// its lock to the bounded diagnostic buffer, and handed to OnChildLine, which queues the
        /// parsing onto the UI thread. The empty catch keeps an exception in any of these steps
        /// from propagating back into the core's caller.
        /// </summary>
        private void OnCoreLine(string tag, string line)
        {
            try
            {
                LogIOS("[" + tag + "] " + line);
                DiagAppendCore(tag, line);
                OnChildLine(tag, line);
            }
            catch { }
        }

        #region DelReadCore

        /// <summary>
        /// A null Data marks the end of the redirected stream and is dropped. Invoke blocks the
        /// reading thread until the UI thread has handled the line, which keeps lines in their
        /// arrival order.
        /// </summary>
        private void p_OutputDataReceivedCore(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                Invoke(ReadStdOutputCore, new object[] { e.Data });
            }
        }
        private void p_ErrorDataReceivedCore(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                Invoke(ReadErrOutputCore, new object[] { e.Data });
            }
        }

        public event DelReadStdOutputCore ReadStdOutputCore;
        public event DelReadErrOutputCore ReadErrOutputCore;
        /// <summary>
        /// Treats the status label as a two-step state. Whichever of the two success messages comes
        /// first sets its own text, and the other one, arriving later, sets the all-started text.
        /// Example: the daemon message gives 手机连接服务启动成功, then 网络服务启动成功 turns it into 服务已全部启动成功. Any
        /// other line leaves the label alone.
        /// </summary>
        private void ReadStdOutputActionCore(string result)
        {
            if (result == "网络服务启动成功")
            {
                if (toolStripStatusLabel1.Text == "手机连接服务启动成功")
                {
                    toolStripStatusLabel1.Text = "服务已全部启动成功";
                }
                else
                {
                    toolStripStatusLabel1.Text = "网络服务启动成功";
                }
            }
            else if (result == "* daemon started successfully")
            {
                if (toolStripStatusLabel1.Text == "网络服务启动成功")
                {
                    toolStripStatusLabel1.Text = "服务已全部启动成功";
                }
                else
                {
                    toolStripStatusLabel1.Text = "手机连接服务启动成功";
                }
            }
        }
        /// <summary>
        /// Applies exactly the same transitions to lines from the error stream, so a success
        /// message counts whichever stream carries it.
        /// </summary>
        private void ReadErrOutputActionCore(string result)
        {
            if (result == "网络服务启动成功")
            {
                if (toolStripStatusLabel1.Text == "手机连接服务启动成功")
                {
                    toolStripStatusLabel1.Text = "服务已全部启动成功";
                }
                else
                {
                    toolStripStatusLabel1.Text = "网络服务启动成功";
                }
            }
            else if (result == "* daemon started successfully")
            {
                if (toolStripStatusLabel1.Text == "网络服务启动成功")
                {
                    toolStripStatusLabel1.Text = "服务已全部启动成功";
                }
                else
                {
                    toolStripStatusLabel1.Text = "手机连接服务启动成功";
                }
            }
        }


        #endregion

        #endregion

        #region 启动
        /// <summary>
        /// Order matters here. InitDashboard must run before startCore, because OnChildLine
        /// discards every line while lblDown is still null, and early core output would otherwise
        /// be lost.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {   
            InitDashboard();
            RefreshGroupMenuVisibilityAsync();

            try
            {
                startCore();
                // Auto-start iOS ADB bridge so plugging an iPhone works hands-off.
                StartIOSBridge();
            }
            catch { }
            // The handler is attached before Start so the result of the startup check reaches
            // AutoUpdaterOnCheckForUpdateEvent, which is also what starts USB listening on the
            // first result.
            AutoUpdater.CheckForUpdateEvent += AutoUpdaterOnCheckForUpdateEvent;
            AutoUpdater.Start(Properties.Settings.Default.UpdateUrl);
            toolStripStatusLabel1.Text = "初始化中...";

            // System tray icon (persistent so the app keeps running in background)
            InitTrayIcon();
            // Diagnostics: TCP/HTTP log collector for phone apps (port 33300)
            try { InitDiagLog(); } catch { }

        }

        // ====================== 系统托盘 ======================
        private System.Windows.Forms.NotifyIcon _trayIcon;
        /// <summary>
        /// Set only by the tray menu's Exit item. While it is false, a user close is turned into
        /// hiding the window.
        /// </summary>
        private bool _reallyExit;
        /// <summary>
        /// Initialised from the marker file, so the minimise-to-tray balloon appears once per user
        /// profile rather than once per run.
        /// </summary>
        private bool _trayHintShown = HasShownTrayHint();

        /// <summary>
        /// Only the presence of this file is checked; its content is never read.
        /// </summary>
        private static string TrayHintMarkerPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FastCat", "tray_hint_shown");
        }

        /// <summary>
        /// Any I/O error counts as not shown, which at worst shows the balloon again. The catch
        /// keeps the field initialiser from throwing during construction.
        /// </summary>
        private static bool HasShownTrayHint()
        {
            try { return File.Exists(TrayHintMarkerPath()); }
            catch { return false; }
        }

        /// <summary>
        /// The folder is created first because WriteAllText does not create missing directories. A
        /// failure is swallowed, so the hint simply appears again on a later run.
        /// </summary>
        private static void RememberTrayHintShown()
        {
            try
            {
                string path = TrayHintMarkerPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "1");
            }
            catch { }
        }

        /// <summary>
        /// Menu and icon are created with the designer's components container, so Dispose(bool)
        /// releases them together with the designer controls. The Resize subscription is what turns
        /// minimising into hiding.
        /// </summary>
        private void InitTrayIcon()
        {
            var menu = new System.Windows.Forms.ContextMenuStrip(components);
            var miShow = new System.Windows.Forms.ToolStripMenuItem("显示主界面");
            miShow.Click += (s, ev) => ShowFromTray();
            var miExit = new System.Windows.Forms.ToolStripMenuItem("退出");
            // The flag must be set before Close so MainForm_FormClosing runs the full shutdown
            // instead of hiding the window again.
            miExit.Click += (s, ev) => { _reallyExit = true; this.Close(); };
            menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { miShow, miExit });

            _trayIcon = new System.Windows.Forms.NotifyIcon(components)
            {
                Icon = this.Icon,
                Text = "有线快猫软件-电脑端",
                ContextMenuStrip = menu,
                Visible = true,
            };
            _trayIcon.DoubleClick += (s, ev) => ShowFromTray();
            this.Resize += MainForm_Resize;
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            // 最小化 → 隐藏到托盘，保证 app 在后台常驻
            if (WindowState == FormWindowState.Minimized)
            {
                // Hiding also removes the taskbar button. The tray icon's double-click or its menu
                // is then the way back.
                this.Hide();
            }
        }

        /// <summary>
        /// Show makes the hidden window visible again, the state reset undoes the minimise that hid
        /// it, and Activate brings it to the foreground.
        /// </summary>
        private void ShowFromTray()
        {
            this.Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Decision tree for an AutoUpdater result. With an update available, a mandatory one gets
        /// an OK-only box and an optional one a Yes/No box; accepting downloads it and exits the
        /// app when DownloadUpdate returns true. Declining an optional update, or finding no
        /// update, starts USB listening the first time round. A later no-update result comes from
        /// the manual check menu and shows an up-to-date message. Errors are reported, with a
        /// WebException treated as a network problem.
        /// </summary>
        private void AutoUpdaterOnCheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            if (args.Error == null)
            {
                if (args.IsUpdateAvailable)
                {
                    DialogResult dialogResult;
                    if (args.Mandatory.Value)
                    {
                        dialogResult =
                MessageBox.Show(
                    $@"有新版本 {args.CurrentVersion} ， 当前版本为 {args.InstalledVersion}. 这是必需的更新，请更新", @"有新版本",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);
                    }
                    else
                    {
                        dialogResult =
                MessageBox.Show(
                    $@"有新版本 {args.CurrentVersion} ， 当前版本为{args.InstalledVersion}. 现在是否需要更新？", @"有新版本",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Asterisk);
                    }



                    // OK comes from the mandatory box and Yes from the optional one; both lead to
                    // the download.
                    if (dialogResult.Equals(DialogResult.Yes) || dialogResult.Equals(DialogResult.OK))
                    {
                        try
                        {
                            if (AutoUpdater.DownloadUpdate(args))
                            {
                                // Exits only when DownloadUpdate returns true. The closing handler
                                // then sees an application-exit reason rather than a user close,
                                // and runs the full shutdown.
                                System.Windows.Forms.Application.Exit();
                            }
                        }
                        catch (Exception exception)
                        {
                            MessageBox.Show(exception.Message, exception.GetType().ToString(), MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                        }
                    }
                    else
                    {
                        if (args.Mandatory.Value)
                        {

                        }
                        else
                        {
                            // The first result that reaches this branch starts the USB listener
                            // and fills the grid once; later results skip it.
                            if (firstStart)
                            {
                                firstStart = false;
                                //开启监听
                                USBListener.Start();
                                //刷新列表
                                DGVUSBList_Refresh();

                            }

                        }
                    }
                }
                else
                {
                    // With no update, the first result belongs to the startup check and starts
                    // listening silently. Later results come from the 检查更新 menu and get a
                    // confirmation box instead.
                    if (firstStart)
                    {
                        firstStart = false;
                        //开启监听
                        USBListener.Start();
                        //刷新列表
                        DGVUSBList_Refresh();

                    }
                    else { 
                        MessageBox.Show(@"当前已经是最新版，无需更新。", @"已经是最新版",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            else
            {
                // A WebException is reported as a connectivity problem. Other errors show their
                // raw message and type name.
                if (args.Error is WebException)
                {
                    MessageBox.Show(
                        @"检查更新出错，请检查是否连接网络然后重试。",
                        @"检查更新出错",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(args.Error.Message,
                        args.Error.GetType().ToString(), MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
        }
        #endregion

        #region 菜单栏处理


        /// <summary>
        /// Opens the project page in the browser BrowserSelector picks, or through the shell's
        /// default handler when it finds none. Start failures are swallowed.
        /// </summary>
        private void 技术中心网站ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string browser;
            string url = "https://github.com/bravilia/FastCat";
            if (BrowserSelector.ModernBrowser(out browser))
            {
                try
                {
                    Process.Start(browser, url);
                }
                catch { }
            }
            else
            {
                // IE兼容模式

                try
                {
                    Process.Start(url);
                }
                catch { }

            }
        }

        /// <summary>
        /// Same behaviour as the handler above, reached from the About entry.
        /// </summary>
        private void 关于USBManagerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string browser;
            string url = "https://github.com/bravilia/FastCat";
            if (BrowserSelector.ModernBrowser(out browser))
            {
                try
                {
                    Process.Start(browser, url);
                }
                catch { }
            }
            else
            {
                // IE兼容模式

                try
                {
                    Process.Start(url);
                }
                catch { }

            }
        }

        /// <summary>
        /// Opens the USB ID list with the same browser choice and the same silent failure handling
        /// as the two handlers above.
        /// </summary>
        private void uSBIDWebSiteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string url = "http://www.linux-usb.org/usb.ids";

            string browser;
            if (BrowserSelector.ModernBrowser(out browser))
            {
                try
                {
                    Process.Start(browser, url);
                }
                catch { }
            }
            else
            {
                // IE兼容模式

                try
                {
                    Process.Start(url);
                }
                catch { }

            }
        }
        #endregion

        #region *****原*****右键菜单 启用/禁用/刷新
        /// <summary>
        /// Moves the current cell under a right-click so the context menu acts on the row that was
        /// clicked. Header clicks report index -1 and are ignored.
        /// </summary>
        private void DGVUSBList_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                if (e.RowIndex > -1 && e.ColumnIndex > -1)
                {
                    DGVUSBList.CurrentCell = DGVUSBList.Rows[e.RowIndex].Cells[e.ColumnIndex];
                }
            }
        }

        /// <summary>
        /// Reads the instance ID from the DGVUSBList_InstanceID column of the current row and shows
        /// a toast with the row index. The list is re-read only when USBTool.Enable returns true.
        /// </summary>
        private void 启用ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (DGVUSBList.CurrentRow != null)
            {
                string instanceID = DGVUSBList.CurrentRow.Cells["DGVUSBList_InstanceID"].Value.ToString();
                Toast.Show("启用 USB", DGVUSBList.CurrentRow.Index + " : " + instanceID);
                if (USBTool.Enable(instanceID))
                {
                    DGVUSBList_Refresh();
                }
            }
        }

        /// <summary>
        /// Mirror of the enable handler, using USBTool.Disable.
        /// </summary>
        private void 禁用ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (DGVUSBList.CurrentRow != null)
            {
                string instanceID = DGVUSBList.CurrentRow.Cells["DGVUSBList_InstanceID"].Value.ToString();
                Toast.Show("禁用 USB", DGVUSBList.CurrentRow.Index + " : " + instanceID);
                if (USBTool.Disable(instanceID))
                {
                    DGVUSBList_Refresh();
                }
            }
        }

        private void 刷新ToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            DGVUSBList_Refresh();
        }

        /// <summary>
        /// 刷新数据
        /// </summary>
        public void DGVUSBList_Refresh()
        {
            // Clears the grid, asks USBListener to detect devices again, then adds rows through
            // Invoke. A failure anywhere is swallowed and leaves the grid as far as it got.
            try
            {
                //列表移除
                DGVUSBList.Rows.Clear();

                //刷新列表的检测
                USBListener.Refresh();
                //刷新
                this.Invoke(new Action(() =>
                {

                    //刷新界面的列表数据
                    if (Ls.Ok(USBListener.AllDevice))
                    {
                        foreach (var device in USBListener.AllDevice)
                        {
                            // State is set from Running (0 when running, 1 otherwise), but the
                            // grid shows only the device ID and a fixed 已连接 text.
                            device.State = device.Running ? 0 : 1;
                            DGVUSBList.Rows.Add(new object[] { device.ID, "已连接" });
                        }
                    }
                }));
            }
            catch { }
        }


        private Process CmdProcess;//执行CMD命令的程序集 
        private USBDeviceModel installingDriverDevice;

        /// <summary>
        /// 安装驱动
        /// </summary>
        /// <param name="device"></param>
        private void installDriver(USBDeviceModel device)
        {
            // Runs the devcon build chosen by GetExe to update the driver of one device from the
            // bundled WinUSB INF. Both output streams are read asynchronously; installDriverMap
            // tags each line with its device, and the line is pushed to the grid handlers on the
            // UI thread. The INF path is relative and no WorkingDirectory is set, so it resolves
            // against the process's current directory.
            Console.WriteLine("installDriver");
            Process cmd = new Process();
            cmd.StartInfo.FileName = GetExe();
            Console.WriteLine("installDriver GetExe:" + GetExe());
            // Example: a device ID of VID_1234&PID_5678 gives the arguments -r update
            // .\driver\android_winusb.inf "USB\VID_1234&PID_5678".
            cmd.StartInfo.Arguments = $@"-r update .\driver\android_winusb.inf ""USB\{device.ID}""";
            Console.WriteLine("installDriver Arguments：" + cmd.StartInfo.Arguments);
            cmd.StartInfo.CreateNoWindow = true;
            cmd.StartInfo.UseShellExecute = false;
            cmd.StartInfo.RedirectStandardInput = true;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.StartInfo.RedirectStandardError = true;
            cmd.OutputDataReceived += new DataReceivedEventHandler(p_OutputDataReceived);
            cmd.ErrorDataReceived += new DataReceivedEventHandler(p_ErrorDataReceived);
            cmd.EnableRaisingEvents = true;
            cmd.Exited += new EventHandler(CmdProcess_Exited);
            cmd.Start();
            // The PID is recorded after Start but before the asynchronous reads begin, so the
            // output callbacks can find the device for their first line.
            installDriverMap.Add(cmd.Id.ToString(), device.ID);
            cmd.BeginOutputReadLine();
            cmd.BeginErrorReadLine();
        }

        /// <summary>
        /// Maps a child process ID, as a string, to the device ID whose driver that process is
        /// installing.
        /// </summary>
        Dictionary<string, string> installDriverMap = new Dictionary<string, string>();//process,device.id
        /// <summary>
        /// Finds the device for this line by the sender's PID. An unknown PID leaves id null after
        /// TryGetValue, and the grid handler then matches no row that holds a device ID.
        /// </summary>
        private void p_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                string id = "";
                Process process = sender as Process;
                installDriverMap.TryGetValue(process.Id.ToString(), out id);
                Console.WriteLine("p_OutputDataReceived map id:" + process.Id.ToString() + " str:" + id + " data:" + e.Data);
                // Invoke blocks this reader thread until the UI thread has applied the line, so
                // lines are applied in order.
                this.Invoke(ReadStdOutput, new object[] { e.Data, id });
            }
        }

        private void p_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                string id = "";
                Process process = sender as Process;
                installDriverMap.TryGetValue(process.Id.ToString(), out id);
                Console.WriteLine("p_ErrorDataReceived map id:" + process.Id.ToString() + " str:" + id + " data:" + e.Data);
                this.Invoke(ReadErrOutput, new object[] { e.Data, id });
            }
        }


        public event DelReadStdOutput ReadStdOutput;
        public event DelReadErrOutput ReadErrOutput;

        /// <summary>
        /// Any stdout line containing success marks every grid row whose first cell equals the
        /// device ID as 正常. Other lines have no effect.
        /// </summary>
        private void ReadStdOutputAction(string result, string id)
        {
            Console.WriteLine("-----ReadStdOutputAction map result:" + result);
            if (result.Contains("success"))
            {
                for(int i = 0; i < this.DGVUSBList.Rows.Count; i++)
                {
                    if (DGVUSBList.Rows[i].Cells[0].Value as string == id)
                    {
                        DGVUSBList.Rows[i].Cells[1].Value = "正常";
                    }
                }
                DGVUSBList.Invalidate();
            }
        }
        /// <summary>
        /// Any line on the error stream, whatever its content, marks the matching rows as 驱动安装失败.
        /// </summary>
        private void ReadErrOutputAction(string result,string id)
        {
            Console.WriteLine("-----ReadErrOutputAction map result:" + result);
            for (int i = 0; i < this.DGVUSBList.Rows.Count; i++)
            {
                if (DGVUSBList.Rows[i].Cells[0].Value as string == id)
                {
                    DGVUSBList.Rows[i].Cells[1].Value = "驱动安装失败";
                }
            }
            DGVUSBList.Invalidate();
        }

        private void CmdProcess_Exited(object sender, EventArgs e) { }
        #endregion

        #region 公共方法

        /// <summary>
        /// 从列表中排除已存在列表的数据
        /// </summary>
        /// <param name="all">所有的列表</param>
        /// <param name="part">被排除列表</param>
        /// <returns></returns>
        public static List<USBDeviceModel> Except(List<USBDeviceModel> all, List<USBDeviceModel> part)
        {
            // Returns null when either list is null. Otherwise it returns a copy of all, without
            // the entries whose Origin equals the Origin of an entry in part. Example: all [A, B,
            // C] and part [B] give [A, C], and all itself is left untouched.
            List<USBDeviceModel> list = null;
            if (all != null && part != null)
            {
                list = new List<USBDeviceModel>(all);
                // Walks backwards so that RemoveAt does not shift the entries still to be visited.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    foreach (USBDeviceModel deviceModel in part)
                    {
                        if (list[i].Origin == deviceModel.Origin)
                        {
                            list.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
            return list;
        }


        #endregion

        #region 关闭处理
        /// <summary>
        /// Starts from the Windows 10 file for the OS bitness and lets the OS caption override it.
        /// An unrecognised OS keeps the Windows 10 file, and Windows 8 maps to the same files.
        /// Example: 64-bit Windows 7 resolves to &lt;base&gt;\Devcon\Devcon_7x64.exe.
        /// </summary>
        internal static string GetExe()
        {
            bool is64 = Environment.Is64BitOperatingSystem;
            string exe = is64 ? WIN10.X64 : WIN10.X32;
            OSName osName = OSInfoTool.Caption();
            switch (osName)
            {
                case OSName.WindowsXP:
                    exe = is64 ? XP.X64 : XP.X32;
                    break;
                case OSName.Windows7:
                    exe = is64 ? WIN7.X64 : WIN7.X32;
                    break;
                case OSName.Windows8Or81:
                    exe = is64 ? WIN8.X64 : WIN8.X32;
                    break;
                case OSName.Windows10:
                    exe = is64 ? WIN10.X64 : WIN10.X32;
                    break;
                default: break;
            }
            exe = DirTool.Combine(AppDomain.CurrentDomain.BaseDirectory, Root, exe);
            return exe;
        }
        #endregion

        /// <summary>
        /// A user close (the title-bar X) without _reallyExit is cancelled and the window hidden,
        /// and the tray balloon is shown once per profile. Other close reasons, or the tray Exit
        /// item, run the shutdown: remove the tray icon, stop the diagnostic listener, stop the
        /// core and the child processes, then kill adb.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // 点叉 = 隐藏到系统托盘（可用托盘菜单"退出"真正退出）
            if (!_reallyExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
                // _trayHintShown is set in memory and on disk before the balloon appears, so later
                // closes in this run and in later runs skip it.
                if (_trayIcon != null && !_trayHintShown)
                {
                    _trayHintShown = true;
                    RememberTrayHintShown();
                    _trayIcon.ShowBalloonTip(1000, "有线快猫", "已最小化到托盘,双击图标可恢复。", ToolTipIcon.Info);
                }
                return;
            }
            // The icon is hidden explicitly so it does not linger in the notification area after
            // the process ends.
            if (_trayIcon != null) _trayIcon.Visible = false;
            try { StopDiagServer(); } catch { }
            try
            {
                StopIOSBridge();
                if (CmdProcess != null) CmdProcess.Kill();
                //杀掉adb进程  
                foreach (Process p in Process.GetProcesses())
                {
                    // Matches by process name only, so every process named adb in the session is
                    // killed, not just ones this app started.
                    if ("adb" == p.ProcessName)
                    {
                        p.Kill();
                    }
                }
            }
            catch { }


        }

        private void statusStrip1_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {

        }

        private void DGVUSBList_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {

        }

        private void CMS_DGVUSBList_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }

        private void 详细ToolStripMenuItem1_Click(object sender, EventArgs e)
        {

        }

        private void MSMain_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {

        }

        private void 查看ToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        private void panel1_Paint(object sender, PaintEventArgs e)
        {

        }

        private void toolStripStatusLabel1_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Runs the same update flow as at load. Since firstStart is normally false by now, a
        /// no-update result shows the up-to-date message.
        /// </summary>
        private void 检查更新ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AutoUpdater.Start(Properties.Settings.Default.UpdateUrl);
        }

        // 关于 → 加入Q群：仅公网 IP 归属中国大陆时可见。
        private void 加入Q群ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Returns unless the item is currently available, which is the state the region check
            // leaves it in when it hid the item.
            if (!加入Q群ToolStripMenuItem.Available) return;
            System.Diagnostics.Process.Start("https://qm.qq.com/cgi-bin/qm/qr?k=QQ_GROUP_KEY_PLACEHOLDER&jump_from=webapi");
        }

        /// <summary>
        /// 展开「帮助」时在后台线程检查公网 IP 归属：CN → 显示入群菜单，否则隐藏。
        /// 检查失败（离线/超时）一律保持隐藏。
        /// </summary>
        private int _groupRegionCheckGeneration;

        /// <summary>
        /// Hides the item at once, then runs the network check on a pool thread. The await resumes
        /// on the UI thread through the captured WinForms synchronization context. The result is
        /// applied only if the form is alive and no newer check has started. Example: opening Help
        /// twice gives generations 1 and 2; if check 1 finishes last, 1 != 2 and its result is
        /// dropped.
        /// </summary>
        private async void RefreshGroupMenuVisibilityAsync()
        {
            加入Q群ToolStripMenuItem.Visible = false;
            int generation = ++_groupRegionCheckGeneration;
            bool inGroupRegion = await System.Threading.Tasks.Task.Run(() => IsChinaPublicIp());
            if (IsDisposed || Disposing || generation != _groupRegionCheckGeneration)
                return;
            加入Q群ToolStripMenuItem.Visible = inGroupRegion;
        }

        /// <summary>
        /// Fetches the configured trace URL with 5-second connect and read timeouts and hands the
        /// body to IsChinaTrace. Any failure, timeout or offline state returns false, which keeps
        /// the item hidden. OR-ing Tls12 into ServicePointManager.SecurityProtocol changes that
        /// setting for the whole process, not just this request.
        /// </summary>
        private static bool IsChinaPublicIp()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(
                    Properties.Settings.Default.TraceUrl);
                request.Method = "GET";
                request.Timeout = 5000;
                request.ReadWriteTimeout = 5000;
                request.UserAgent = "FastCat-Windows";
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return IsChinaTrace(reader.ReadToEnd());
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Scans the response line by line for the first loc= entry, ignoring case, and returns
        /// whether its trimmed value is CN in any case. Example: a body whose lines include loc= cn
        /// returns true; a body without a loc= line returns false.
        /// </summary>
        private static bool IsChinaTrace(string trace)
        {
            if (string.IsNullOrEmpty(trace))
                return false;
            using (var reader = new StringReader(trace))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (!line.StartsWith("loc=", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The first loc= line decides the result; a later one is never read.
                    return string.Equals(line.Substring(4).Trim(), "CN", StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }

        private void 打开官网ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Process.Start("www.selrinex.com");
        }

        private void 关于ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            MessageBox.Show("有线快猫电脑端，\n通过USB数据线将电脑的网络共享给手机使用,\n让手机通过有线的方式连接网络达到加速的效果。", "确定");
        }


        /// <summary>
        /// 清理资源
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Disposing components also disposes the tray icon and its menu, which InitTrayIcon
            // created inside that container.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region 窗体设计器生成的代码

        /// <summary>
        /// Designer support - do not modify
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.DGVUSBList = new System.Windows.Forms.DataGridView();
            this.DGVUSBList_InstanceID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.DGVUSBList_Status = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.CMS_DGVUSBList = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.刷新ToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.详细ToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.启用ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.禁用ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.MSMain = new System.Windows.Forms.MenuStrip();
            this.查看ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.检查更新ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.帮助ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.加入Q群ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.打开官网ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.关于ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.panel1 = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.DGVUSBList)).BeginInit();
            this.CMS_DGVUSBList.SuspendLayout();
            this.MSMain.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // DGVUSBList
            // 
            this.DGVUSBList.AllowUserToAddRows = false;
            this.DGVUSBList.AllowUserToDeleteRows = false;
            this.DGVUSBList.BackgroundColor = System.Drawing.Color.White;
            this.DGVUSBList.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.DGVUSBList.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.DGVUSBList_InstanceID,
            this.DGVUSBList_Status});
            this.DGVUSBList.ContextMenuStrip = this.CMS_DGVUSBList;
            this.DGVUSBList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DGVUSBList.Location = new System.Drawing.Point(0, 0);
            this.DGVUSBList.MultiSelect = false;
            this.DGVUSBList.Name = "DGVUSBList";
            this.DGVUSBList.ReadOnly = true;
            this.DGVUSBList.RowHeadersVisible = false;
            this.DGVUSBList.RowTemplate.Height = 23;
            this.DGVUSBList.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.DGVUSBList.Size = new System.Drawing.Size(304, 394);
            this.DGVUSBList.TabIndex = 0;
            this.DGVUSBList.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.DGVUSBList_CellContentClick);
            this.DGVUSBList.CellMouseDown += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.DGVUSBList_CellMouseDown);
            // 
            // DGVUSBList_InstanceID
            // 
            this.DGVUSBList_InstanceID.HeaderText = "设备";
            this.DGVUSBList_InstanceID.Name = "DGVUSBList_InstanceID";
            this.DGVUSBList_InstanceID.ReadOnly = true;
            this.DGVUSBList_InstanceID.Width = 201;
            // 
            // DGVUSBList_Status
            // 
            this.DGVUSBList_Status.HeaderText = "状态";
            this.DGVUSBList_Status.Name = "DGVUSBList_Status";
            this.DGVUSBList_Status.ReadOnly = true;
            // 
            // CMS_DGVUSBList
            // 
            this.CMS_DGVUSBList.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.刷新ToolStripMenuItem1});
            this.CMS_DGVUSBList.Name = "CMS_DGVUSBList";
            this.CMS_DGVUSBList.Size = new System.Drawing.Size(101, 26);
            this.CMS_DGVUSBList.Opening += new System.ComponentModel.CancelEventHandler(this.CMS_DGVUSBList_Opening);
            // 
            // 刷新ToolStripMenuItem1
            // 
            this.刷新ToolStripMenuItem1.Name = "刷新ToolStripMenuItem1";
            this.刷新ToolStripMenuItem1.Size = new System.Drawing.Size(100, 22);
            this.刷新ToolStripMenuItem1.Text = "刷新";
            this.刷新ToolStripMenuItem1.Click += new System.EventHandler(this.刷新ToolStripMenuItem1_Click);
            // 
            // 详细ToolStripMenuItem1
            // 
            this.详细ToolStripMenuItem1.Name = "详细ToolStripMenuItem1";
            this.详细ToolStripMenuItem1.Size = new System.Drawing.Size(32, 19);
            // 
            // 启用ToolStripMenuItem
            // 
            this.启用ToolStripMenuItem.Name = "启用ToolStripMenuItem";
            this.启用ToolStripMenuItem.Size = new System.Drawing.Size(32, 19);
            // 
            // 禁用ToolStripMenuItem
            // 
            this.禁用ToolStripMenuItem.Name = "禁用ToolStripMenuItem";
            this.禁用ToolStripMenuItem.Size = new System.Drawing.Size(32, 19);
            // 
            // MSMain
            // 
            this.MSMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.查看ToolStripMenuItem,
            this.帮助ToolStripMenuItem});
            this.MSMain.Location = new System.Drawing.Point(0, 0);
            this.MSMain.Name = "MSMain";
            this.MSMain.Size = new System.Drawing.Size(304, 25);
            this.MSMain.TabIndex = 1;
            this.MSMain.Text = "menuStrip1";
            this.MSMain.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.MSMain_ItemClicked);
            // 
            // 查看ToolStripMenuItem
            // 
            this.查看ToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.检查更新ToolStripMenuItem});
            this.查看ToolStripMenuItem.Name = "查看ToolStripMenuItem";
            this.查看ToolStripMenuItem.Size = new System.Drawing.Size(44, 21);
            this.查看ToolStripMenuItem.Text = "功能";
            this.查看ToolStripMenuItem.Click += new System.EventHandler(this.查看ToolStripMenuItem_Click);
            // 
            // 检查更新ToolStripMenuItem
            // 
            this.检查更新ToolStripMenuItem.Name = "检查更新ToolStripMenuItem";
            this.检查更新ToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.检查更新ToolStripMenuItem.Text = "检查更新";
            this.检查更新ToolStripMenuItem.Click += new System.EventHandler(this.检查更新ToolStripMenuItem_Click);
            // 
            // 帮助ToolStripMenuItem
            // 
            this.帮助ToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.加入Q群ToolStripMenuItem,
            this.打开官网ToolStripMenuItem,
            this.关于ToolStripMenuItem});
            this.帮助ToolStripMenuItem.Name = "帮助ToolStripMenuItem";
            this.帮助ToolStripMenuItem.Size = new System.Drawing.Size(44, 21);
            this.帮助ToolStripMenuItem.Text = "帮助";
            // 
            // 加入Q群ToolStripMenuItem
            // 
            this.加入Q群ToolStripMenuItem.Name = "加入Q群ToolStripMenuItem";
            this.加入Q群ToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.加入Q群ToolStripMenuItem.Text = "加入Q群";
            this.加入Q群ToolStripMenuItem.Click += new System.EventHandler(this.加入Q群ToolStripMenuItem_Click);
            // 
            // 打开官网ToolStripMenuItem
            // 
            this.打开官网ToolStripMenuItem.Name = "打开官网ToolStripMenuItem";
            this.打开官网ToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.打开官网ToolStripMenuItem.Text = "打开官网";
            this.打开官网ToolStripMenuItem.Click += new System.EventHandler(this.打开官网ToolStripMenuItem_Click);
            // 
            // 关于ToolStripMenuItem
            // 
            this.关于ToolStripMenuItem.Name = "关于ToolStripMenuItem";
            this.关于ToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.关于ToolStripMenuItem.Text = "关于";
            this.关于ToolStripMenuItem.Click += new System.EventHandler(this.关于ToolStripMenuItem_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 419);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(304, 22);
            this.statusStrip1.TabIndex = 4;
            this.statusStrip1.Text = "初始化中...";
            this.statusStrip1.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.statusStrip1_ItemClicked);
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(0, 17);
            this.toolStripStatusLabel1.Click += new System.EventHandler(this.toolStripStatusLabel1_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.DGVUSBList);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 25);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(304, 394);
            this.panel1.TabIndex = 5;
            this.panel1.Paint += new System.Windows.Forms.PaintEventHandler(this.panel1_Paint);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(304, 441);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.MSMain);
            this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            this.MainMenuStrip = this.MSMain;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "有线快猫软件-电脑端";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.DGVUSBList)).EndInit();
            this.CMS_DGVUSBList.ResumeLayout(false);
            this.MSMain.ResumeLayout(false);
            this.MSMain.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Container that owns the designer components, the grid's context menu, and the tray icon
        /// and menu added by InitTrayIcon.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.DataGridView DGVUSBList;
        private System.Windows.Forms.MenuStrip MSMain;
        private System.Windows.Forms.ToolStripMenuItem 查看ToolStripMenuItem;
        private System.Windows.Forms.ContextMenuStrip CMS_DGVUSBList;
        private System.Windows.Forms.ToolStripMenuItem 详细ToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem 启用ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 禁用ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 刷新ToolStripMenuItem1;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.ToolStripMenuItem 检查更新ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 帮助ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 加入Q群ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 打开官网ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 关于ToolStripMenuItem;
        /// <summary>
        /// Its Name is the column key the enable and disable handlers use to read the instance ID.
        /// </summary>
        private System.Windows.Forms.DataGridViewTextBoxColumn DGVUSBList_InstanceID;
        private System.Windows.Forms.DataGridViewTextBoxColumn DGVUSBList_Status;

        #endregion
        #region iOS (iPhone/iPad) ADB-over-USB gateway bridge
        private Process iosRelayProcess;
        /// <summary>
        /// Filled only by the respawn path in SpawnChildResilient, chosen by tag. StopIOSBridge
        /// kills and clears them.
        /// </summary>
        private Process relayProcess;
        private Process iosHostProcess;
        private Process rndisHostProcess;
        /// <summary>
        /// Once set it stays set for the life of the process, so the driver-install offer appears
        /// at most once per run.
        /// </summary>
        private bool iosHintShown;
        /// <summary>
        /// Allows one usbmux recovery per plug-in. It is reset when no iPhone is present and set
        /// when a recovery runs.
        /// </summary>
        private bool appleUsbmuxRecoveryAttempted;
        /// <summary>
        /// Marked volatile because it is written on the UI thread during shutdown and read from
        /// thread-pool respawn callbacks.
        /// </summary>
        private volatile bool shuttingDown;
        /// <summary>
        /// Earliest time the next driver-package removal may run. MinValue lets the first check run
        /// at once.
        /// </summary>
        private DateTime nextAppleDriverRepairUtc = DateTime.MinValue;
        private const string APPLE_USB_VID = "VID_05AC";

        // Starts the in-process iOS channel of fastcat_core and watches the
        // Apple driver state in the background.
        public void StartIOSBridge()
        {
            // Starts the core's iOS channel, then launches AmdsWatchLoop on a pool thread whether
            // or not the start succeeded. That loop never returns, so it holds one pool thread for
            // the rest of the process.
            LogIOS("StartIOSBridge entered (in-proc)");
            try { FastCatCore.Init(OnCoreLine); FastCatCore.StartIos(); LogIOS("ios bridge started (in-proc)"); }
            catch (Exception ex) { LogIOS("ios bridge start failed: " + ex.Message); }

            ThreadPool.QueueUserWorkItem(_ => AmdsWatchLoop());
        }

        public void StartRndisBridge()
        {
            LogIOS("StartRndisBridge entered (in-proc)");
            try { FastCatCore.Init(OnCoreLine); FastCatCore.StartUsb(); LogIOS("usb transport started (in-proc, AOA→RNDIS auto)"); }
            catch (Exception ex) { LogIOS("usb transport start failed: " + ex.Message); }
        }

        /// <summary>
        /// Starts a child through SpawnChild and adds an exit handler. Unless shutdown has begun,
        /// that handler waits two seconds on a pool thread and starts a replacement through this
        /// same method, so the replacement respawns too. shuttingDown is checked both before and
        /// after the delay, so calling StopIOSBridge during the wait prevents the respawn.
        /// </summary>
        private System.Diagnostics.Process SpawnChildResilient(String fileName, String args, String tag)
        {
            Process p = SpawnChild(fileName, args, tag);
            p.Exited += (s, e) =>
            {
                // Auto-respawn unless we're shutting down
                if (shuttingDown) return;
                LogIOS("[" + tag + "] exited unexpectedly; respawning in 2s");
                ThreadPool.QueueUserWorkItem(__ =>
                {
                    Thread.Sleep(2000);
                    if (shuttingDown) return;
                    try
                    {
                        Process np = SpawnChildResilient(fileName, args, tag);
                        // Only the three known tags are written back to a field; a replacement
                        // with another tag runs but is not tracked.
                        if (tag == "ios-host") iosHostProcess = np;
                        else if (tag == "rndis-host") rndisHostProcess = np;
                        else if (tag == "relay") relayProcess = np;

                    }
                    catch (Exception ex)
                    {
                        LogIOS("[" + tag + "] respawn failed: " + ex.Message);
                    }
                });
            };
            return p;
        }

        /// <summary>
        /// Each cycle runs at most one repair step. A successful driver removal skips the rest and
        /// waits 2 s, and a usbmux recovery waits 5 s; otherwise the cycle ends with the 3 s sleep.
        /// The continue statements skip that final sleep, so those waits replace it rather than add
        /// to it. Exceptions are logged and the loop carries on.
        /// </summary>
        private void AmdsWatchLoop()
        {
            // Every ~3s: repair stale Apple WinUSB drivers, recover usbmux
            // visibility of a present iPhone, and if an Apple device is present
            // but the Apple service is not running, offer the AMDS install once.
            while (true)
            {
                try
                {
                    if (TryRepairFastCatAppleWinUsb())
                    {
                        Thread.Sleep(2000);
                        continue;
                    }
                    if (TryRecoverAppleUsbmuxVisibility())
                    {
                        Thread.Sleep(5000);
                        continue;
                    }
                    // The flag test comes first, so the service and registry queries stop once the
                    // offer has been made. The flag is set before the offer, so a failing dialog
                    // is not retried.
                    if (!iosHintShown && !IsAppleMobileDeviceServiceRunning() && IsAppleDeviceConnected())
                    {
                        iosHintShown = true;
                        MaybeOfferAmdsInstall();
                    }
                }
                catch (Exception ex) { LogIOS("AmdsWatchLoop: " + ex.Message); }
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Looks for Apple device driver packages with FindFastCatAppleWinUsbPackages and removes
        /// each with pnputil. When at least one removal exits with 0, it rescans devices and
        /// restarts the Apple service and the iPhone devices; only that case returns true. Example:
        /// a single package oem42.inf runs pnputil.exe /delete-driver oem42.inf /uninstall /force.
        /// </summary>
        private bool TryRepairFastCatAppleWinUsb()
        {
            // Throttle: within 30 seconds of the last removal attempt the registry is not even
            // scanned.
            if (DateTime.UtcNow < nextAppleDriverRepairUtc) return false;
            List<string> packages = FindFastCatAppleWinUsbPackages();
            // An empty result returns before the throttle is armed, so with nothing to remove the
            // registry is scanned every cycle.
            if (packages.Count == 0) return false;
            // The throttle is armed before the removals, so a failing attempt also waits 30
            // seconds before the next one.
            nextAppleDriverRepairUtc = DateTime.UtcNow.AddSeconds(30);

            bool removedAny = false;
            foreach (string package in packages)
            {
                try
                {
                    LogIOS("repairing Apple USB driver: removing stale " + package);
                    Process proc = new Process();
                    proc.StartInfo.FileName = "pnputil.exe";
                    proc.StartInfo.Arguments = "/delete-driver " + package + " /uninstall /force";
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    proc.Start();
                    // A pnputil run that takes longer than 15 s is killed and counted as not
                    // removed.
                    if (!proc.WaitForExit(15000))
                    {
                        try { proc.Kill(); } catch { }
                        LogIOS("Apple USB driver repair timed out for " + package);
                        continue;
                    }
                    LogIOS("Apple USB driver repair " + package + " exit=" + proc.ExitCode);
                    if (proc.ExitCode == 0) removedAny = true;
                }
                catch (Exception ex)
                {
                    LogIOS("Apple USB driver repair failed for " + package + ": " + ex.Message);
                }
            }
            // Returning false lets the watch loop go on to the usbmux and service checks in the
            // same cycle.
            if (!removedAny) return false;

            TryPnpRescan();
            RestartAppleMobileDeviceService();
            RestartAppleIPhoneUsbDevices();
            return true;
        }

        /// <summary>
        /// Restarts the Apple service and the iPhone USB devices once per plug-in. This happens
        /// when an iPhone is present, the service is running, and the core still reports zero iOS
        /// devices.
        /// </summary>
        private bool TryRecoverAppleUsbmuxVisibility()
        {
            if (!IsAppleIPhonePresent())
            {
                appleUsbmuxRecoveryAttempted = false;
                return false;
            }
            // No recovery runs when one has already run for this plug-in, when the service is not
            // running, or when the core already sees a device.
            if (appleUsbmuxRecoveryAttempted ||
                !IsAppleMobileDeviceServiceRunning() ||
                FastCatCore.IosDeviceCount() != 0)
            {
                return false;
            }

            appleUsbmuxRecoveryAttempted = true;
            LogIOS("iPhone is present but absent from usbmux; restarting Apple USB device");
            RestartAppleMobileDeviceService();
            RestartAppleIPhoneUsbDevices();
            return true;
        }

        /// <summary>
        /// Queries WMI for PnP entities whose ID contains the vendor/product pair in the query. The
        /// StartsWith check keeps only IDs enumerated directly under USB. WMI failures are logged
        /// and count as not present.
        /// </summary>
        private bool IsAppleIPhonePresent()
        {
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT PNPDeviceID FROM Win32_PnPEntity " +
                    "WHERE PNPDeviceID LIKE '%VID_05AC&PID_12A8%'"))
                using (var results = searcher.Get())
                {
                    foreach (System.Management.ManagementObject obj in results)
                    {
                        string pnp = Convert.ToString(obj["PNPDeviceID"]);
                        if (!String.IsNullOrEmpty(pnp) &&
                            pnp.StartsWith("USB\\VID_05AC&PID_12A8", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogIOS("IsAppleIPhonePresent: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Collects the top-level USB device nodes for the same vendor/product pair, skipping
        /// interface children whose IDs contain &amp;MI_. Each one is restarted with pnputil
        /// /restart-device, and a run is killed after 15 s. Example: USB\VID_05AC&amp;PID_12A8\abc
        /// is restarted, while USB\VID_05AC&amp;PID_12A8&amp;MI_00\def is skipped.
        /// </summary>
        private void RestartAppleIPhoneUsbDevices()
        {
            try
            {
                List<string> parents = new List<string>();
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT PNPDeviceID FROM Win32_PnPEntity " +
                    "WHERE PNPDeviceID LIKE '%VID_05AC&PID_12A8%'"))
                using (var results = searcher.Get())
                {
                    foreach (System.Management.ManagementObject obj in results)
                    {
                        string pnp = Convert.ToString(obj["PNPDeviceID"]);
                        if (String.IsNullOrEmpty(pnp) ||
                            !pnp.StartsWith("USB\\VID_05AC&PID_12A8", StringComparison.OrdinalIgnoreCase) ||
                            pnp.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            continue;
                        }
                        parents.Add(pnp);
                    }
                }

                foreach (string instanceId in parents)
                {
                    Process proc = new Process();
                    proc.StartInfo.FileName = "pnputil.exe";
                    proc.StartInfo.Arguments = "/restart-device \"" + instanceId + "\"";
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    proc.Start();
                    if (!proc.WaitForExit(15000))
                    {
                        try { proc.Kill(); } catch { }
                        LogIOS("Apple USB device restart timed out: " + instanceId);
                        continue;
                    }
                    LogIOS("Apple USB device restart exit=" + proc.ExitCode + " id=" + instanceId);
                }
            }
            catch (Exception ex)
            {
                LogIOS("RestartAppleIPhoneUsbDevices: " + ex.Message);
            }
        }

        /// <summary>
        /// Walks HKLM\SYSTEM\CurrentControlSet\Enum\USB for keys starting with APPLE_USB_VID. Each
        /// instance's Driver value names a key under Control\Class that holds ProviderName,
        /// MatchingDeviceId and InfPath. A package is kept when the provider mentions libwdi or the
        /// device's Mfg mentions FastCat, the match or key is Apple's, and the INF file is named
        /// oem*.inf. The case-insensitive set returns a package once even when several devices use
        /// it.
        /// </summary>
        private List<string> FindFastCatAppleWinUsbPackages()
        {
            HashSet<string> packages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (Microsoft.Win32.RegistryKey root =
                    Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
                {
                    // No USB enumeration key means nothing to repair, so an empty list is
                    // returned.
                    if (root == null) return new List<string>();
                    foreach (string vidKey in root.GetSubKeyNames())
                    {
                        if (!vidKey.StartsWith(APPLE_USB_VID, StringComparison.OrdinalIgnoreCase)) continue;
                        using (Microsoft.Win32.RegistryKey vid = root.OpenSubKey(vidKey))
                        {
                            if (vid == null) continue;
                            foreach (string deviceKey in vid.GetSubKeyNames())
                            {
                                using (Microsoft.Win32.RegistryKey device = vid.OpenSubKey(deviceKey))
                                {
                                    if (device == null) continue;
                                    string driver = device.GetValue("Driver") as string;
                                    if (String.IsNullOrEmpty(driver)) continue;
                                    using (Microsoft.Win32.RegistryKey classKey =
                                        Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                                            @"SYSTEM\CurrentControlSet\Control\Class\" + driver))
                                    {
                                        if (classKey == null) continue;
                                        // Convert.ToString turns a missing value into an empty
                                        // string, so the IndexOf and StartsWith tests below see ""
                                        // rather than null.
                                        string provider = Convert.ToString(classKey.GetValue("ProviderName"));
                                        string match = Convert.ToString(classKey.GetValue("MatchingDeviceId"));
                                        string inf = Convert.ToString(classKey.GetValue("InfPath"));
                                        string mfg = Convert.ToString(device.GetValue("Mfg"));
                                        bool ourLibwdi =
                                            provider.IndexOf("libwdi", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            mfg.IndexOf("FastCat", StringComparison.OrdinalIgnoreCase) >= 0;
                                        bool appleMatch =
                                            match.IndexOf(APPLE_USB_VID, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            vidKey.StartsWith(APPLE_USB_VID, StringComparison.OrdinalIgnoreCase);
                                        // Only the file name is kept, because pnputil
                                        // /delete-driver takes the published oemN.inf name.
                                        string fileName = Path.GetFileName(inf);
                                        bool oemInf = fileName.StartsWith("oem", StringComparison.OrdinalIgnoreCase) &&
                                                      fileName.EndsWith(".inf", StringComparison.OrdinalIgnoreCase);
                                        if (ourLibwdi && appleMatch && oemInf) packages.Add(fileName);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogIOS("FindFastCatAppleWinUsbPackages: " + ex.Message);
            }
            return new List<string>(packages);
        }

        /// <summary>
        /// Stops the service unless it is already stopped or stopping, and waits up to 10 s for
        /// Stopped. It then starts the service and waits up to 10 s for Running. A wait that runs
        /// out throws and is logged like any other failure, which skips the remaining steps.
        /// </summary>
        private void RestartAppleMobileDeviceService()
        {
            try
            {
                using (ServiceController sc = new ServiceController("Apple Mobile Device Service"))
                {
                    sc.Refresh();
                    if (sc.Status != ServiceControllerStatus.Stopped &&
                        sc.Status != ServiceControllerStatus.StopPending)
                    {
                        sc.Stop();
                    }
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    LogIOS("Apple Mobile Device Service restarted after driver repair");
                }
            }
            catch (Exception ex)
            {
                LogIOS("RestartAppleMobileDeviceService: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the watch-loop thread, so the dialogs are queued to the UI thread with
        /// BeginInvoke. If the bundled MSI is present, a Yes starts the install on a pool thread so
        /// the UI stays responsive while msiexec runs. Without the MSI the user gets the
        /// missing-driver information. darkTheme is passed so the dialog follows the chosen theme.
        /// </summary>
        private void MaybeOfferAmdsInstall()
        {
            // Show a native Windows dialog: offer the bundled AMDS 64-bit MSI
            // from the install dir, or explain that the driver is missing.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string msi = Path.Combine(baseDir, "drivers", "AppleMobileDeviceSupport64.msi");
            bool bundled = File.Exists(msi);
            LogIOS("MaybeOfferAmdsInstall: bundled=" + bundled + " path=" + msi);
            try
            {
                this.BeginInvoke(new Action(() =>
                {
                    if (bundled)
                    {
                        if (AppleDriverDialog.ShowInstallPrompt(this, darkTheme) == DialogResult.Yes)
                            ThreadPool.QueueUserWorkItem(_ => InstallAmdsSilent(msi));
                    }
                    else
                    {
                        AppleDriverDialog.ShowMissingDriverInfo(this, darkTheme);
                    }
                }));
            }
            catch (Exception ex) { LogIOS("MaybeOfferAmdsInstall BeginInvoke: " + ex.Message); }
        }

        // Exit code msiexec returns when the install succeeded but staged files
        // can only take effect after a reboot; in that case prompt for a reboot once.
        private const int MSI_REBOOT_REQUIRED = 3010;

        /// <summary>
        /// Runs msiexec elevated, with basic UI and no automatic restart, and waits for it; runas
        /// through the shell can raise a UAC prompt. A start failure, including a refused
        /// elevation, shows an error box and returns. Exit 3010 leads to the reboot prompt. Any
        /// other exit code goes on to a device rescan and a check of whether the core now sees an
        /// iPhone; the user is asked to replug only if it does not.
        /// </summary>
        private void InstallAmdsSilent(String msiPath)
        {
            int exit = -1;
            try
            {
                LogIOS("InstallAmdsSilent: starting msiexec /i " + msiPath);
                Process p = new Process
                {
                    StartInfo = {
                        FileName = "msiexec.exe",
                        Arguments = "/i \"" + msiPath + "\" /qb /norestart",
                        UseShellExecute = true, Verb = "runas"
                    }
                };
                p.Start();
                p.WaitForExit();
                exit = p.ExitCode;
                LogIOS("InstallAmdsSilent: msiexec exit=" + exit);
            }
            catch (Exception ex)
            {
                LogIOS("InstallAmdsSilent failed: " + ex.Message);
                try { this.BeginInvoke(new Action(() => MessageBox.Show("安装 Apple 设备驱动失败:\n" + ex.Message, "安装失败", MessageBoxButtons.OK, MessageBoxIcon.Error))); } catch { }
                return;
            }

            if (exit == MSI_REBOOT_REQUIRED)
            {
                LogIOS("InstallAmdsSilent: exit=3010 reboot required");
                PromptRebootForAmds();
                return;
            }

            // Driver files are in place: rescan devices, then check whether
            // usbmuxd now sees the iPhone before bothering the user.
            Thread.Sleep(2000);
            // The sleeps on either side give the installed driver, and then the rescan, time to
            // settle before the core is asked for its device count.
            TryPnpRescan();
            Thread.Sleep(3000);
            if (IsIPhoneVisibleToUsbmuxd())
            {
                LogIOS("InstallAmdsSilent: iPhone visible to usbmuxd, all set");
                return;
            }
            LogIOS("InstallAmdsSilent: iPhone not yet visible — prompting replug");
            try
            {
                this.BeginInvoke(new Action(() => MessageBox.Show(
                    "Apple 设备驱动已安装。\n" +
                    "请把 iPhone 数据线拔下来再插回去(无需重启),\n" +
                    "插好后在 iPhone 上点\"信任此电脑\"。\n" +
                    "然后打开 FastCat app 即可。",
                    "驱动已安装", MessageBoxButtons.OK, MessageBoxIcon.Information)));
            }
            catch { }
        }

        /// <summary>
        /// Queued to the UI thread. Yes starts the reboot through TriggerReboot; No leaves the
        /// restart to the user.
        /// </summary>
        private void PromptRebootForAmds()
        {
            try
            {
                this.BeginInvoke(new Action(() =>
                {
                    DialogResult r = MessageBox.Show(
                        "Apple 设备驱动已安装,但有一部分内核驱动文件需要重启 Windows 才能加载\n" +
                        "(这是 Windows 的限制,只这一次,以后再用 FastCat 永远不用再重启)。\n\n" +
                        "是否现在重启电脑?\n" +
                        "  • 是 → 现在重启(电脑会在 10 秒后自动重启,记得保存其他文件)\n" +
                        "  • 否 → 稍后自己重启,重启之后再打开 FastCat 即可",
                        "需要重启 Windows 一次",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);
                    if (r == DialogResult.Yes) TriggerReboot();
                }));
            }
            catch (Exception ex)
            {
                LogIOS("PromptRebootForAmds: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts shutdown.exe elevated with a 10-second delay and a message. A failure to start,
        /// such as a refused elevation, shows a box asking the user to restart manually.
        /// </summary>
        private void TriggerReboot()
        {
            try
            {
                LogIOS("TriggerReboot: shutdown /r /t 10");
                Process p = new Process
                {
                    StartInfo = {
                        FileName = "shutdown.exe",
                        // /r = reboot, /t 10 = 10s grace so the user can save work.
                        Arguments = "/r /t 10 /c \"FastCat 完成 Apple 驱动安装,重启后即可使用\"",
                        UseShellExecute = true, Verb = "runas", CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                    }
                };
                p.Start();
            }
            catch (Exception ex)
            {
                LogIOS("TriggerReboot failed: " + ex.Message);
                try { this.BeginInvoke(new Action(() => MessageBox.Show("启动重启命令失败,请手动重启电脑:\n" + ex.Message, "重启失败", MessageBoxButtons.OK, MessageBoxIcon.Warning))); } catch { }
            }
        }

        // Ask Windows to scan for new/refreshed devices instead of a reboot.
        private void TryPnpRescan()
        {
            // Runs pnputil /scan-devices elevated and waits without a timeout. It is called from
            // the watch loop and the installer thread, so the wait does not block the UI.
            try
            {
                Process p = new Process
                {
                    StartInfo = {
                        FileName = "pnputil.exe",
                        Arguments = "/scan-devices",
                        UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
                    }
                };
                p.Start();
                p.WaitForExit();
                LogIOS("TryPnpRescan: pnputil /scan-devices exit=" + p.ExitCode);
            }
            catch (Exception ex) { LogIOS("TryPnpRescan: " + ex.Message); }
        }

        /// <summary>
        /// A positive device count from the core counts as visible. An exception is logged and
        /// counts as not visible.
        /// </summary>
        private bool IsIPhoneVisibleToUsbmuxd()
        {
            try
            {
                // Probe via the in-process fastcat_core: nonzero when a device is visible.
                int count = FastCatCore.IosDeviceCount();
                LogIOS("IsIPhoneVisibleToUsbmuxd: count=" + count);
                return count > 0;
            }
            catch (Exception ex) { LogIOS("IsIPhoneVisibleToUsbmuxd: " + ex.Message); return false; }
        }

        private bool IsAppleDeviceConnected()
        {
            // Registry check: a USB enum entry with Apple's VID_05AC
            // (iPhone, iPad, iPod ... all share it) that is plugged in now:
            // the enum keeps past devices too, only present ones have the volatile Control subkey.
            try
            {
                using (Microsoft.Win32.RegistryKey usbKey =
                    Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
                {
                    // A missing Enum\USB key counts as no Apple device.
                    if (usbKey == null) return false;
                    foreach (string vid in usbKey.GetSubKeyNames())
                    {
                        if (!vid.StartsWith(APPLE_USB_VID, StringComparison.OrdinalIgnoreCase)) continue;
                        using (Microsoft.Win32.RegistryKey vidKey = usbKey.OpenSubKey(vid))
                            foreach (string inst in vidKey.GetSubKeyNames())
                                using (Microsoft.Win32.RegistryKey control = vidKey.OpenSubKey(inst + @"\Control"))
                                    if (control != null) return true;
                    }
                }
            }
            catch (Exception ex) { LogIOS("IsAppleDeviceConnected: " + ex.Message); }
            return false;
        }

        /// <summary>
        /// Debug.WriteLine is compiled only into builds that define DEBUG, so in other builds this
        /// writes nothing. The diagnostic buffer fed by OnCoreLine is separate from this log.
        /// </summary>
        private void LogIOS(string msg)
        {
            try { Debug.WriteLine(msg); } catch { }
        }

        /// <summary>
        /// shuttingDown is set first so the exit handlers of the children killed below do not
        /// respawn them. Then the core is stopped and the tracked child processes are killed and
        /// cleared.
        /// </summary>
        public void StopIOSBridge()
        {
            shuttingDown = true;
            FastCatCore.StopAll();
            SafeKill(iosHostProcess);
            SafeKill(rndisHostProcess);
            SafeKill(relayProcess);
            SafeKill(iosRelayProcess);
            iosHostProcess = null; rndisHostProcess = null; relayProcess = null; iosRelayProcess = null;
        }

        /// <summary>
        /// Starts a hidden child in the application directory with UTF-8 redirected output. Each
        /// line is logged with its tag, with error lines marked [err], and passed to OnChildLine,
        /// so both streams feed the same parsers. The exit handler logs the exit code, or -1 if it
        /// cannot be read.
        /// </summary>
        private Process SpawnChild(String fileName, String args, String tag)
        {
            Process p = new Process();
            p.StartInfo.FileName = fileName;
            p.StartInfo.Arguments = args;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.StandardOutputEncoding = Encoding.UTF8;
            p.StartInfo.StandardErrorEncoding = Encoding.UTF8;
            p.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            p.EnableRaisingEvents = true;
            p.OutputDataReceived += (s, e) => { if (e.Data != null) { LogIOS("[" + tag + "] " + e.Data); OnChildLine(tag, e.Data); } };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) { LogIOS("[" + tag + "][err] " + e.Data); OnChildLine(tag, e.Data); } };
            p.Exited += (s, e) => {
                int code = -1;
                try { code = p.ExitCode; } catch { }
                LogIOS("[" + tag + "] exited code=" + code);
            };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }
        /// <summary>
        /// Kills a live process and leaves a null or already exited one alone. Failures are only
        /// logged.
        /// </summary>
        private void SafeKill(Process p)
        {
            try { if (p != null && !p.HasExited) p.Kill(); }
            catch (Exception ex) { LogIOS("SafeKill: " + ex.Message); }
        }
        /// <summary>
        /// A missing service throws when its status is read, and that returns false.
        /// </summary>
        private bool IsAppleMobileDeviceServiceRunning()
        {
            try
            {
                using (ServiceController sc = new ServiceController("Apple Mobile Device Service"))
                {
                    return sc.Status == ServiceControllerStatus.Running;
                }
            }
            catch { return false; }
        }

        #endregion
        #region DashboardUI

        // 深色/浅色调色板
        private const string FontName = "Microsoft YaHei UI";
        /// <summary>
        /// Mutable because ApplyTheme swaps the whole palette. Controls pick up new colours only
        /// where ApplyTheme or RenderDevices assigns them again.
        /// </summary>
        private Color CBg = Color.FromArgb(15, 17, 21);
        private Color CCard = Color.FromArgb(26, 29, 36);
        private Color CCard2 = Color.FromArgb(33, 37, 46);
        private Color CGray = Color.FromArgb(139, 143, 150);
        private Color CWhite = Color.FromArgb(230, 232, 235);
        /// <summary>
        /// Green and orange are static and shared by both themes.
        /// </summary>
        private static readonly Color CGreen = Color.FromArgb(74, 222, 128);
        private static readonly Color COrange = Color.FromArgb(255, 184, 92);
        /// <summary>
        /// Also passed to the Apple driver dialogs so they match the current theme.
        /// </summary>
        private bool darkTheme = true;

        private Panel uiHost;
        private Panel uiSpeedCard;
        private Label uiTitle;
        private Label uiSub;
        private Label lblStatusPill;
        private Label lblDown;
        private Label lblUp;
        private Label lblAgg;
        private Label lblDevCount;
        private FlowLayoutPanel deviceList;
        private Panel sparkPanel;

        /// <summary>
        /// Regex used by PowerShell -match in PollUsb to limit the poll to a fixed list of phone
        /// vendor IDs. The doubled backslash in the C# literal puts \\ into the string, which the
        /// regex reads as one literal backslash. It therefore matches IDs such as
        /// USB\VID_xxxx&amp;PID_yyyy\serial for a listed xxxx.
        /// </summary>
        private const string PhoneVidPattern = "USB\\\\VID_(05AC|18D1|04E8|2717|2A70|2B4C|12D1|22D9|0BB4|2D95|1004|19D2|0FCE|2916|2A45|05C6)";

        /// <summary>老的表格 UI 全部隐藏；建一个新的深色面板。</summary>
        public void InitDashboard()
        {
            // Each legacy control is hidden in its own try so one failure does not keep the others
            // visible. The menu strip stays and hosts the theme, speed-test and diagnostics menus.
            try { if (DGVUSBList != null) DGVUSBList.Visible = false; } catch { }
            try { if (panel1 != null) panel1.Visible = false; } catch { }
            try { if (statusStrip1 != null) statusStrip1.Visible = false; } catch { }
            try { if (MSMain != null) { MSMain.Visible = true; MainMenuStrip = MSMain; } } catch { }

            this.Text = "有线快猫 · 电脑端";
            this.BackColor = CBg;
            this.ClientSize = new Size(468, 560);
            this.MinimumSize = new Size(420, 460);

            var host = new Panel { Dock = DockStyle.Fill, BackColor = CBg, Padding = new Padding(22, 38, 22, 20) };
            uiHost = host;
            // Three auto-sized rows (header, speed card, device count) and a last row that takes
            // the remaining height for the scrolling device list.
            var stack = new TableLayoutPanel
            { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = CBg };
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var header = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = CBg };
            uiTitle = new Label { Text = "有线快猫", ForeColor = CWhite, Font = new Font(FontName, 17f, FontStyle.Bold), AutoSize = true, Location = new Point(2, 4) };
            uiSub = new Label { Text = "电脑端 · USB 网络共享", ForeColor = CGray, Font = new Font(FontName, 9f), AutoSize = true, Location = new Point(3, 36) };
            lblStatusPill = new Label { Text = "启动中", ForeColor = Color.White, BackColor = COrange, Font = new Font(FontName, 9f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Size = new Size(80, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            // Initial position only. The header's Resize handler re-anchors the pill to the right
            // edge and rounds it once the header has its real width.
            lblStatusPill.Location = new Point(header.Width - 80, 8);
            header.Resize += (s, e) => { lblStatusPill.Location = new Point(header.Width - lblStatusPill.Width, 8); Round(lblStatusPill, 14); };
            header.Controls.Add(uiTitle); header.Controls.Add(uiSub); header.Controls.Add(lblStatusPill);

            var speed = new Panel { Dock = DockStyle.Top, Height = 130, BackColor = CCard, Margin = new Padding(0, 12, 0, 0) };
            uiSpeedCard = speed;
            speed.Resize += (s, e) => Round(speed, 16);
            lblDown = new Label { Text = "↓ 0 B/s", ForeColor = CGreen, Font = new Font(FontName, 18f, FontStyle.Bold), AutoSize = true, Location = new Point(20, 16) };
            lblUp = new Label { Text = "↑ 0 B/s", ForeColor = CWhite, Font = new Font(FontName, 18f, FontStyle.Bold), AutoSize = true, Location = new Point(210, 16) };
            lblAgg = new Label { Text = "累计 ↓ 0 B  ↑ 0 B   ·   运行 00:00", ForeColor = CGray, Font = new Font(FontName, 9f), AutoSize = true, Location = new Point(20, 56) };
            // Its width is set by the speed card's Resize handler to the card width minus 32,
            // leaving 16 px on each side.
            sparkPanel = new Panel { BackColor = CCard, Location = new Point(16, 80), Height = 40, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            sparkPanel.Paint += SparkPaint;
            speed.Controls.Add(lblDown); speed.Controls.Add(lblUp); speed.Controls.Add(lblAgg); speed.Controls.Add(sparkPanel);
            speed.Resize += (s, e) => sparkPanel.Width = speed.Width - 32;

            lblDevCount = new Label { Text = "已连接设备 (0)", ForeColor = CGray, Font = new Font(FontName, 9f, FontStyle.Bold), AutoSize = true, Margin = new Padding(2, 16, 0, 8), Dock = DockStyle.Top };
            // The double-buffered panel reduces flicker when RenderDevices rebuilds every row.
            deviceList = new DoubleBufferedFlow { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = CBg };
            // 设备卡片宽度随窗口变化而调整
            deviceList.Resize += (s, e) => ResizeRows();

            stack.Controls.Add(header, 0, 0);
            stack.Controls.Add(speed, 0, 1);
            stack.Controls.Add(lblDevCount, 0, 2);
            stack.Controls.Add(deviceList, 0, 3);
            // 栈里的行铺满整行宽
            foreach (var c in new Control[] { header, speed, deviceList }) c.Width = stack.Width;
            header.Anchor = speed.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            host.Controls.Add(stack);
            this.Controls.Add(host);
            host.SendToBack();

            AddThemeMenu();
            AddSpeedTestMenu();
            // With an empty devices dictionary this shows the placeholder line.
            RenderDevices();

            // 中继状态行超过 12 秒没有刷新时，状态胶囊变灰(未运行)
            var watchdog = new System.Windows.Forms.Timer { Interval = 3000 };
            // Greys the pill only after at least one status line has been seen and the last one is
            // older than 12 s. The next status line turns it green again through RefreshPill.
            watchdog.Tick += (s, e) => { if (lastRelayLine != DateTime.MinValue && (DateTime.Now - lastRelayLine).TotalSeconds > 12) SetPill("未运行", CGray); };
            watchdog.Start();

            // 1 秒刷新设备卡的"已连接"时长 + Android 卡片状态
            var cardTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            // Once a second, updates connection durations and speeds on existing rows in place,
            // and works out the Android card states again.
            cardTimer.Tick += (s, e) => { RefreshDurations(); RefreshPhoneCards(); };
            cardTimer.Start();

            // 设备检测走 PnP：每 3s 读一次系统里真实插着的 iPhone/Android，
            // 卡片集合严格等于插着的设备 —— 拔掉就立刻消失。
            var usbTimer = new System.Windows.Forms.Timer { Interval = 3000 };
            // The poll runs on a pool thread because it starts PowerShell. A poll may take up to
            // its 5 s timeout, so two polls can overlap.
            usbTimer.Tick += (s, e) => ThreadPool.QueueUserWorkItem(_ => PollUsb());
            usbTimer.Start();
            // One immediate poll, so cards appear without waiting for the first tick.
            ThreadPool.QueueUserWorkItem(_ => PollUsb());
        }

        /// <summary>读取当前真实插着的 iPhone(05AC)/Android(其它)设备。</summary>
        private void PollUsb()
        {
            // Runs PowerShell Get-PnpDevice for present devices matching PhoneVidPattern and
            // parses each printed instance ID. Apple's vendor gives an iOS key made of the first 8
            // leading hex characters of the instance part. Any other listed vendor gives the
            // instance part as an Android serial. Example: USB\VID_05AC&PID_1234\00001111AAAABBBB
            // yields 00001111, while an instance part with fewer than 8 leading hex characters is
            // dropped. Any failure returns without reconciling, so the cards stay as they are.
            var iosHex = new List<string>();    // iPhone/iPad 的 8 位设备名
            var androidIds = new List<string>(); // Android 的设备实例 id
            try
            {
                // 只取常见手机厂商 VID 的 USB 设备，排除键盘/鼠标/hub 等系统设备
                string ps = "Get-PnpDevice -PresentOnly -ErrorAction SilentlyContinue | Where-Object { $_.InstanceId -match " +
                    "'" + PhoneVidPattern + "' } | " +
                    "ForEach-Object { $_.InstanceId }";
                var psi = new ProcessStartInfo { FileName = "powershell", Arguments = "-NoProfile -Command \"" + ps + "\"", CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
                string outp;
                using (var proc = Process.Start(psi))
                {
                    // Output is read asynchronously before waiting, so a full pipe cannot stall
                    // PowerShell. After 5 s the process is killed, and Result then waits for the
                    // stream to end.
                    var read = proc.StandardOutput.ReadToEndAsync();
                    if (!proc.WaitForExit(5000)) proc.Kill();
                    outp = read.Result;
                }
                foreach (string line in outp.Split('\n'))
                {
                    var m = Regex.Match(line.Trim(), @"^USB\\VID_([0-9A-Fa-f]{4})&PID_[0-9A-Fa-f]{4}\\(\S+)$", RegexOptions.IgnoreCase);
                    if (!m.Success) continue;
                    string vid = m.Groups[1].Value.ToUpperInvariant();
                    string inst = m.Groups[2].Value.Trim();
                    if (vid == "05AC")
                    {
                        string hex = new string(inst.TakeWhile(Uri.IsHexDigit).ToArray());
                        if (hex.Length >= 8) iosHex.Add(hex.Substring(0, 8));
                    }
                    else androidIds.Add(inst);
                }
            }
            catch { return; }
            // Duplicates are removed and the reconcile is queued to the UI thread, which owns the
            // card state.
            UIRun(() => ReconcilePlugged(iosHex.Distinct().ToList(), androidIds.Distinct().ToList()));
        }

        /// <summary>用实时 PnP 扫描结果收敛卡片集合：有 = 显示，没 = 移除。</summary>
        private void ReconcilePlugged(List<string> iosHex, List<string> androidIds)
        {
            // Makes the card set follow the latest PnP scan. New iOS keys get a rank-0 card asking
            // the user to trust the computer, and Android serials get a card through
            // EnsurePhoneCard. Cards whose device is gone are removed, but iOS cards at rank 2 or
            // above survive, so a phone the core already reports as connecting or connected keeps
            // its card. Removing a phone card also clears every per-serial state set for it.
            if (deviceList == null) return;
            bool changed = false;
            var iosKeys = new HashSet<string>(iosHex.Select(h => "ios_host:" + h));
            // 1) iOS：插着的建卡；没插的且尚未连上的移除
            foreach (string h in iosHex)
            {
                string key = "ios_host:" + h;
                if (!devices.ContainsKey(key)) { devices[key] = new Dev { transport = "iOS", name = h, rank = 0, hint = "请在手机点\"信任\"" }; changed = true; }
            }
            // Only iOS cards at rank 0 or 1 are removed when they are missing from the scan.
            foreach (string k in devices.Keys.Where(k => k.StartsWith("ios_host:") && devices[k].rank <= 1 && !iosKeys.Contains(k)).ToList())
            { devices.Remove(k); changed = true; }

            // 2) Android：为插着的设备建卡
            var plugged = new HashSet<string>(androidIds.Select(NormalizeSerial));
            foreach (string pserial in plugged) EnsurePhoneCard(pserial);
            // 3) 收敛：移除已拔出的 phone 卡 + 该设备的一切状态痕迹
            foreach (string key in devices.Keys.Where(k => k.StartsWith("phone:") && !plugged.Contains(SerialOfKey(k))).ToList())
            {
                string serial = SerialOfKey(key);
                devices.Remove(key);
                phoneConnected.Remove(serial); phoneSince.Remove(serial); phoneStopped.Remove(serial); adbReady.Remove(serial); xferLast.Remove(serial);
                changed = true;
            }
            if (changed) RenderDevices();
        }

        // ---------------- 工具 ----------------
        private void Round(Control c, int r)
        {
            // Skips controls that have no size yet. The region is one pixel larger than the
            // control because a GDI rounded-rectangle region excludes its right and bottom edges.
            if (c.Width <= 0 || c.Height <= 0) return;
            try { c.Region = Region.FromHrgn(CreateRoundRectRgn(0, 0, c.Width + 1, c.Height + 1, r, r)); } catch { }
        }
        /// <summary>
        /// Does nothing before the dashboard exists.
        /// </summary>
        private void SetPill(string text, Color bg)
        {
            if (lblStatusPill == null) return;
            lblStatusPill.Text = text; lblStatusPill.BackColor = bg;
            Round(lblStatusPill, 13);
        }

        /// <summary>下载速度曲线：保留最近 60 个采样。</summary>
        private void PushDownSample(double bps)
        {
            // One sample is added per relay status line. The queue holds at most 60 samples and
            // drops the oldest.
            downSamples.Enqueue(bps);
            while (downSamples.Count > 60) downSamples.Dequeue();
            if (sparkPanel != null) sparkPanel.Invalidate();
        }

        /// <summary>
        /// Draws the download sparkline. Values are scaled to the largest sample, which is at least
        /// 1 so an all-zero series draws flat instead of dividing by zero. x is spread over the
        /// width with a 1 px margin, and y is inverted. Example: samples 0, 500 and 1000 on a
        /// 102×40 panel give the points (1,38), (51,21) and (101,4).
        /// </summary>
        private void SparkPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var panel = (Panel)sender;
            int w = panel.Width, h = panel.Height;
            // At least two samples are needed because x divides by n − 1.
            if (w <= 2 || h <= 2 || downSamples.Count < 2) return;
            double[] samples = downSamples.ToArray();
            double max = 1;
            foreach (double v in samples) if (v > max) max = v;
            int n = samples.Length;
            var line = new PointF[n];
            for (int i = 0; i < n; i++)
            {
                float x = (float)i / (n - 1) * (w - 2) + 1f;
                float y = h - 2 - (float)(samples[i] / max) * (h - 6);
                line[i] = new PointF(x, y);
            }
            // The fill polygon is the line plus two points dropping to the bottom edge, shaded in
            // translucent green under the line.
            var area = new PointF[n + 2];
            Array.Copy(line, area, n);
            area[n] = new PointF(line[n - 1].X, h);
            area[n + 1] = new PointF(line[0].X, h);
            using (var fill = new SolidBrush(Color.FromArgb(40, CGreen))) g.FillPolygon(fill, area);
            using (var pen = new Pen(CGreen, 1.6f)) g.DrawLines(pen, line);
        }

        /// <summary>
        /// Adds a 主题 menu whose two items act as a radio pair; each click sets darkTheme and
        /// applies the palette again.
        /// </summary>
        private void AddThemeMenu()
        {
            try
            {
                if (MSMain == null) return;
                var theme = new ToolStripMenuItem("主题");
                var dark = new ToolStripMenuItem("深色") { Checked = darkTheme };
                var light = new ToolStripMenuItem("浅色") { Checked = !darkTheme };
                dark.Click += (s, e) => { darkTheme = true; dark.Checked = true; light.Checked = false; ApplyTheme(); };
                light.Click += (s, e) => { darkTheme = false; dark.Checked = false; light.Checked = true; ApplyTheme(); };
                theme.DropDownItems.Add(dark);
                theme.DropDownItems.Add(light);
                MSMain.Items.Add(theme);
            }
            catch { }
        }

        /// <summary>
        /// Swaps the palette and recolours the dashboard controls the form keeps fields for. CWhite
        /// is the primary text colour, so in the light theme it becomes dark. Controls[0] of the
        /// host is the table layout stack. RenderDevices rebuilds the cards so they pick up the new
        /// card and text colours.
        /// </summary>
        private void ApplyTheme()
        {
            if (darkTheme)
            {
                CBg = Color.FromArgb(15, 17, 21);
                CCard = Color.FromArgb(26, 29, 36);
                CCard2 = Color.FromArgb(33, 37, 46);
                CGray = Color.FromArgb(139, 143, 150);
                CWhite = Color.FromArgb(230, 232, 235);
            }
            else
            {
                CBg = Color.FromArgb(244, 246, 249);
                CCard = Color.FromArgb(255, 255, 255);
                CCard2 = Color.FromArgb(248, 250, 252);
                CGray = Color.FromArgb(120, 126, 134);
                CWhite = Color.FromArgb(30, 34, 40);
            }
            this.BackColor = CBg;
            if (uiHost != null) uiHost.BackColor = CBg;
            if (uiHost != null && uiHost.Controls.Count > 0) uiHost.Controls[0].BackColor = CBg;
            if (uiTitle != null) uiTitle.ForeColor = CWhite;
            if (uiSub != null) uiSub.ForeColor = CGray;
            if (uiSpeedCard != null) uiSpeedCard.BackColor = CCard;
            if (sparkPanel != null) sparkPanel.BackColor = CCard;
            if (lblDown != null) lblDown.ForeColor = CGreen;
            if (lblUp != null) lblUp.ForeColor = CWhite;
            if (lblAgg != null) lblAgg.ForeColor = CGray;
            if (lblDevCount != null) lblDevCount.ForeColor = CGray;
            if (deviceList != null) deviceList.BackColor = CBg;
            if (uiTitle != null && uiTitle.Parent != null) uiTitle.Parent.BackColor = CBg;
            RenderDevices();
            if (sparkPanel != null) sparkPanel.Invalidate();
        }

        #endregion
        #region 双主机 Wi-Fi + USB/AOA 识别
        /// <summary>
        /// Parses the relay summary line. Example: 在线设备 2 · ↓1.5 MB/s ↑200 KB/s · 累计 ↓3.2 GB ↑1.1
        /// GB · 运行 01:02:03 gives the groups 2, 1.5 MB/s, 200 KB/s, 3.2 GB, 1.1 GB and 01:02:03.
        /// </summary>
        private static readonly Regex RxStatus = new Regex(@"在线设备\s*(\d+).*?↓\s*([\d.]+\s*\S+/s).*?↑\s*([\d.]+\s*\S+/s).*?累计.*?↓\s*([\d.]+\s*\S+).*?↑\s*([\d.]+\s*\S+).*?运行\s*([\d:]+)");
        /// <summary>
        /// The AOA patterns carry the phone serial in square brackets as group 1. RxAoaXfer adds
        /// cumulative down and up byte counts, as in AOA mux [abc] xfer down=1000 up=200.
        /// </summary>
        private static readonly Regex RxAoaUp = new Regex(@"AOA mux \[([^\]]+)\]: phone HELLO -> channel 0");
        private static readonly Regex RxAoaConnecting = new Regex(@"AOA mux \[([^\]]+)\] up: awaiting phone HELLO");
        private static readonly Regex RxAoaDown = new Regex(@"AOA mux \[([^\]]+)\] ended");
        private static readonly Regex RxAoaStopped = new Regex(@"AOA mux \[([^\]]+)\] stopped by phone");
        private static readonly Regex RxAoaXfer = new Regex(@"AOA mux \[([^\]]+)\] xfer down=(\d+) up=(\d+)");
        /// <summary>
        /// Group 1 is the channel kind and group 2 the bracketed device ID that follows it, as in
        /// ios_host] [id].
        /// </summary>
        private static readonly Regex RxDev = new Regex(@"(ios_host|rndis_host)\]\s*\[([^\]]+)\]");
        private static readonly Regex RxPhoneIp = new Regex(@"(?:connected to phone|phone IP =)\s+(\d+\.\d+\.\d+\.\d+)");
        private static readonly Regex RxRndisAppear = new Regex(@"rndis adapter index (\d+) appeared");
        private static readonly Regex RxRndisGone = new Regex(@"rndis adapter index (\d+) gone");
        /// <summary>
        /// Captures the hex run after a device number and an opening parenthesis; it must be at
        /// least 6 hex characters long.
        /// </summary>
        private static readonly Regex RxIosAppear = new Regex(@"device \d+ \(([0-9A-Fa-f]{6,})");
        private static readonly Regex RxModel = new Regex(@"phone model = (.+)$");
        private static readonly Regex RxRate = new Regex(@"rate dn=(\d+) up=(\d+)");
        private static readonly Regex RxIosName = new Regex(@"device name = (.+)$");
        private static readonly Regex RxFaninUp = new Regex(@"fan-in: secondary connected from (\d+\.\d+\.\d+\.\d+:\d+)");
        private static readonly Regex RxFaninDown = new Regex(@"fan-in: secondary (\d+\.\d+\.\d+\.\d+:\d+) session ended");
        private static readonly Regex RxFaninIdent = new Regex(@"fan-in: secondary (\d+\.\d+\.\d+\.\d+:\d+) ident platform=(\S+) name=(.+)$");
        private static readonly Regex RxFaninRate = new Regex(@"fan-in: secondary (\d+\.\d+\.\d+\.\d+:\d+) rate dn=(\d+) up=(\d+)");
        private static readonly Regex RxAdbUp = new Regex(@"\[usb\] adb gateway up: (\S+)");
        private static readonly Regex RxAdbGone = new Regex(@"\[usb\] adb gateway gone: (\S+)");

        /// <summary>
        /// BeginInvoke queues the action without waiting, so core and pool threads never block on
        /// the UI. Before the handle exists, or after disposal, the action is dropped.
        /// </summary>
        private void UIRun(Action a)
        {
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { }
        }

        /// <summary>解析核心各通道的输出行（中继状态 + iOS/RNDIS/Wi-Fi 设备识别）。</summary>
        private void OnChildLine(string tag, string line)
        {
            // Lines that arrive before InitDashboard has created lblDown are discarded.
            if (line == null || lblDown == null) return;
            UIRun(() => { ParseRelayStatus(tag, line); ParseBridge(tag, line); });
        }

        /// <summary>
        /// 原生中继(fastcat_core relay)输出解析: 『在线设备 N · ↓x ↑y · 累计... · 运行 hh:mm:ss』
        /// (tag "relay") —— AOA 机型发现 + 连接状态 + 逐机型传输速度。
        /// </summary>
        private void ParseRelayStatus(string tag, string line)
        {
            // Only relay lines are read here. The first pattern that matches handles the line and
            // returns, so the order below sets the priority. A listening on line turns the pill
            // green and still falls through to the patterns below.
            if (tag != "relay") return;
            if (line.Contains("listening on")) SetPill("运行中", CGreen);
            var ms = RxAoaStopped.Match(line);
            if (ms.Success) { MarkPhoneStopped(ms.Groups[1].Value); return; }
            // aoa 逐机型字节计数 -> 驱动该机型设备卡的 ↓ ↑
            var mt = RxAoaXfer.Match(line);
            // Turns cumulative AOA byte counters into per-phone rates. Example: a previous sample
            // of down=1,000,000 and a new one of 3,000,000 two seconds later give a downRate of
            // 1,000,000 B/s. A drop in the counter is clamped to 0.
            if (mt.Success)
            {
                string ser = NormalizeSerial(mt.Groups[1].Value);
                long dn = long.Parse(mt.Groups[2].Value), up = long.Parse(mt.Groups[3].Value);
                var now = DateTime.Now;
                XferSample prev;
                if (xferLast.TryGetValue(ser, out prev))
                {
                    double dt = (now - prev.t).TotalSeconds;
                    // Samples less than 0.2 s apart are not used for a rate. A serial without a
                    // phone card only updates its stored sample.
                    if (dt > 0.2 && devices.TryGetValue("phone:" + ser, out Dev pd))
                    { pd.downRate = (long)Math.Max(0, (dn - prev.down) / dt); pd.upRate = (long)Math.Max(0, (up - prev.up) / dt); RefreshDurations(); }
                }
                xferLast[ser] = new XferSample { down = dn, up = up, t = now };
                return;
            }
            var m1 = RxAoaUp.Match(line); if (m1.Success) { MarkPhoneConnected(m1.Groups[1].Value); return; }
            var m2 = RxAoaConnecting.Match(line); if (m2.Success) { EnsurePhoneCard(m2.Groups[1].Value); return; }
            var m3 = RxAoaDown.Match(line); if (m3.Success) { MarkPhoneDisconnected(m3.Groups[1].Value); return; }
            // A summary line updates the online count, the watchdog timestamp, the labels and the
            // sparkline. It also updates the total rates in B/s that RefreshPhoneCards uses.
            var m = RxStatus.Match(line);
            if (!m.Success) return;
            int.TryParse(m.Groups[1].Value, out relayOnline);
            lastRelayLine = DateTime.Now;
            RefreshPill();
            lblDown.Text = "↓ " + m.Groups[2].Value;
            lblUp.Text = "↑ " + m.Groups[3].Value;
            lblAgg.Text = "累计 ↓ " + m.Groups[4].Value + "  ↑ " + m.Groups[5].Value + "   ·   运行 " + m.Groups[6].Value;
            relayTotalDown = ParseRate(m.Groups[2].Value);
            relayTotalUp = ParseRate(m.Groups[3].Value);
            lastRelayRateAt = DateTime.Now;
            PushDownSample(relayTotalDown);
        }

        /// <summary>AOA 机型卡片的显示名。</summary>
        private static string AoaName(string serial)
        {
            return "Android · " + serial;
        }

        /// <summary>
        /// 卡片 key “transport:id” 里取最后一个冒号之后的部分。
        /// </summary>
        private static string SerialOfKey(string key)
        {
            // Takes the text after the last colon. Example: phone:abc gives abc, but a fan-in key
            // such as fanin:host:port gives only the port, so callers use this for phone: keys.
            int i = key.LastIndexOf(':');
            return i < 0 ? key : key.Substring(i + 1);
        }

        /// <summary>顶栏状态胶囊置为绿“运行中”（变灰由看门狗负责）。</summary>
        private void RefreshPill()
        {
            SetPill("运行中", CGreen);
        }

        /// <summary>设备序列号的化简 key：去掉前后空格并转小写，避免同一机型落到不同字典项产生幽灵卡。</summary>
        private static string NormalizeSerial(string s) => (s ?? "").Trim().ToLowerInvariant();

        /// <summary>
        /// Android 设备卡片：尚无该设备时建卡（"连接中"），
        /// 卡片状态由 <see cref="RefreshPhoneCards"/> 统一对齐 phoneConnected / adbReady / phoneStopped。
        /// </summary>
        private void EnsurePhoneCard(string serial)
        {
            // Creates a rank-2 USB card for a serial not yet shown. It records when the serial was
            // first seen unless a time is already stored, so the 4-second connecting grace in
            // RefreshPhoneCards counts from first sight. Empty serials are ignored.
            string key = NormalizeSerial(serial);
            if (key.Length == 0) return;
            string cardKey = "phone:" + key;
            if (!devices.ContainsKey(cardKey))
            {
                devices[cardKey] = new Dev { transport = "USB", name = AoaName(key), rank = 2 };
                if (!phoneSince.ContainsKey(key)) phoneSince[key] = DateTime.Now;
                RenderDevices();
            }
        }

        /// <summary>relay 报告该 phone 已连通，亮起绿。</summary>
        private void MarkPhoneConnected(string serial)
        {
            // Clearing phoneSince and phoneStopped lets RefreshPhoneCards show the card as
            // connected on its next tick.
            string k = NormalizeSerial(serial);
            if (k.Length == 0) return;
            phoneConnected.Add(k);
            phoneSince.Remove(k);
            phoneStopped.Remove(k);
            EnsurePhoneCard(k);
        }

        /// <summary>relay 报告连接结束，短暂显示“连接中”后回到“未连接”。</summary>
        private void MarkPhoneDisconnected(string serial)
        {
            // The fresh phoneSince timestamp makes the card show connecting for 4 seconds and then
            // 未连接, unless an ADB gateway keeps it up.
            string k = NormalizeSerial(serial);
            if (k.Length == 0) return;
            phoneConnected.Remove(k);
            phoneSince[k] = DateTime.Now;
        }

        /// <summary>
        /// phone 主动断开：马上变“未连接”。
        /// </summary>
        private void MarkPhoneStopped(string serial)
        {
            // Unlike a plain disconnect, the stopped mark drops the card to 未连接 on the next tick,
            // with no grace period.
            string k = NormalizeSerial(serial);
            if (k.Length == 0) return;
            phoneConnected.Remove(k);
            phoneStopped.Add(k);
            phoneSince[k] = DateTime.Now;
        }

        /// <summary>
        /// 每秒把 Android 卡片对齐到 phoneConnected / adbReady / phoneStopped / phoneSince，
        /// 并把中继总速度扣掉已知速度后分摊给走 ADB 网关的已连接卡片。
        /// </summary>
        private void RefreshPhoneCards()
        {
            // Rank rules, in priority order: an AOA connection gives 3. An ADB gateway that is
            // ready while the relay has more online clients than AOA connections also gives 3.
            // Stopped gives 0, and ADB ready alone gives 2. Otherwise the card is 2 for 4 s after
            // phoneSince, then 0. Example: relayOnline 2 with one serial in phoneConnected makes
            // spare true, so a second card with ADB ready shows connected.
            bool changed = false;
            bool spare = relayOnline > phoneConnected.Count;   // relay 在线数多于 AOA 已连接数
            foreach (var kv in devices)
            {
                if (!kv.Key.StartsWith("phone:")) continue;
                string serial = SerialOfKey(kv.Key);
                Dev d = kv.Value;
                int r; string hint;
                if (phoneConnected.Contains(serial)) { r = 3; hint = null; }
                else if (adbReady.Contains(serial) && spare) { r = 3; hint = null; }       // ADB 网关已就绪且中继有在线连接
                else if (phoneStopped.Contains(serial)) { r = 0; hint = "未连接"; }       // 已断开/停止
                else if (adbReady.Contains(serial)) { r = 2; hint = null; }                 // ADB 网关已就绪，等待中继连接
                else
                {
                    DateTime since;
                    // A serial with no timestamp gets an age of 999, which is past the grace
                    // period.
                    double age = phoneSince.TryGetValue(serial, out since) ? (DateTime.Now - since).TotalSeconds : 999;
                    if (age < 4) { r = 2; hint = null; }
                    else { r = 0; hint = "未连接"; }
                }
                // connectedAt is stamped when a card rises to 3 and cleared when it falls below 3;
                // it drives the duration text.
                if (d.rank != r || d.hint != hint)
                {
                    // 记录“连接成功”的时刻，供设备卡显示连接时长
                    if (r >= 3 && d.rank < 3) d.connectedAt = DateTime.Now;
                    if (r < 3) d.connectedAt = null;
                    d.rank = r; d.hint = hint; changed = true;
                }
            }

            // 中继只报告总速度：扣掉已有逐机型速度的卡片，余量均分给走 ADB 网关的已连接卡片。
            var adbCards = new List<Dev>();
            // Only phone: cards take part. Rank-3 cards with their own AOA counters are summed as
            // known traffic, and ADB-only connected cards share what is left of the relay total.
            // Example: a relay download of 3 MiB/s, one AOA card at 1 MiB/s and two ADB cards give
            // each ADB card 1 MiB/s.
            double knownDown = 0, knownUp = 0;
            foreach (var kv in devices)
            {
                if (!kv.Key.StartsWith("phone:")) continue;
                Dev d = kv.Value; string ser = SerialOfKey(kv.Key);
                if (d.rank >= 3 && adbReady.Contains(ser) && !phoneConnected.Contains(ser)) { adbCards.Add(d); continue; }   // 走 ADB 网关
                if (d.rank >= 3) { knownDown += d.downRate; knownUp += d.upRate; }                                            // 已有逐机型速度
            }
            if (adbCards.Count > 0)
            {
                // A relay total older than 6 seconds counts as zero, so ADB cards do not keep
                // showing an old rate.
                bool fresh = (DateTime.Now - lastRelayRateAt).TotalSeconds <= 6;   // 中继停了就别沿用旧速度
                double remDown = fresh ? Math.Max(0, relayTotalDown - knownDown) : 0;
                double remUp = fresh ? Math.Max(0, relayTotalUp - knownUp) : 0;
                long eachDown = (long)(remDown / adbCards.Count), eachUp = (long)(remUp / adbCards.Count);
                foreach (Dev d in adbCards)
                {
                    if (d.downRate != eachDown || d.upRate != eachUp) { d.downRate = eachDown; d.upRate = eachUp; changed = true; }
                }
            }

            if (changed) RenderDevices();
        }

        /// <summary>把 relay 的速度文本『2.0 MB/s』解析成 B/s。</summary>
        private static double ParseRate(string s)
        {
            // Converts relay speed text to bytes per second using 1024-based prefixes. Example:
            // 2.0 MB/s gives 2,097,152 and 200 KB/s gives 204,800. Text that does not match, or
            // does not parse, gives 0.
            try
            {
                var m = Regex.Match(s, @"([\d.]+)\s*([KMG]?)B/s");
                if (!m.Success) return 0;
                double v = double.Parse(m.Groups[1].Value);
                switch (m.Groups[2].Value)
                {
                    case "K": return v * 1024;
                    case "M": return v * 1024 * 1024;
                    case "G": return v * 1024 * 1024 * 1024;
                    default: return v;
                }
            }
            catch { return 0; }
        }

        /// <summary>iOS / RNDIS / Wi-Fi 副机通道的输出行 → 建卡 / 补名 / 速度 / 移除。</summary>
        private void ParseBridge(string tag, string line)
        {
            // Handles ios-host and rndis-host lines only; relay lines are parsed in
            // ParseRelayStatus. Each block returns after its match, so the block order sets the
            // priority: ADB gateway, Wi-Fi fan-in, iOS rate and name, RNDIS removal, RNDIS model
            // and rate, device appearance, then the generic progress rules.
            if (tag != "ios-host" && tag != "rndis-host") return;

            // ADB 网关（Android 经 USB）
            var ma = RxAdbUp.Match(line);
            // A ready ADB gateway clears any stopped mark and makes sure a card exists.
            // RefreshPhoneCards then ranks the card from adbReady.
            if (ma.Success)
            {
                string ser = NormalizeSerial(ma.Groups[1].Value);
                adbReady.Add(ser);
                phoneStopped.Remove(ser);
                EnsurePhoneCard(ser);
                return;
            }
            var mg = RxAdbGone.Match(line);
            if (mg.Success)
            {
                string ser = NormalizeSerial(mg.Groups[1].Value);
                adbReady.Remove(ser);
                MarkPhoneDisconnected(ser);
                return;
            }

            // Wi-Fi 副机：同一 IP 重连时沿用旧卡的连接时刻 / 名称 / 平台
            var mfu = RxFaninUp.Match(line);
            // A Wi-Fi secondary is keyed by its IP:port. When the same IP reconnects from a new
            // port, the old cards for that IP are removed and their connection time, reported name
            // and platform are carried over, so the duration does not restart. The new card starts
            // as connected.
            if (mfu.Success)
            {
                string ep = mfu.Groups[1].Value;
                string gwip = ep.Split(':')[0];
                DateTime? since = null;
                string keepName = null;
                string keepPlatform = null;
                foreach (string old in devices.Keys.Where(k => k.StartsWith("fanin:" + gwip + ":")).ToList())
                {
                    Dev od = devices[old];
                    if (od.connectedAt.HasValue) since = od.connectedAt;
                    if (!string.IsNullOrEmpty(od.name) && od.name != "Wi-Fi 副机") keepName = od.name;
                    if (!string.IsNullOrEmpty(od.platform)) keepPlatform = od.platform;
                    devices.Remove(old);
                }
                devices["fanin:" + ep] = new Dev
                {
                    transport = "WiFi",
                    name = keepName ?? "Wi-Fi 副机",
                    platform = keepPlatform,
                    rank = 3,
                    connectedAt = since ?? DateTime.Now,
                    connKind = "Wi-Fi 网关"
                };
                RenderDevices();
                return;
            }
            var mfd = RxFaninDown.Match(line);
            if (mfd.Success)
            {
                if (devices.Remove("fanin:" + mfd.Groups[1].Value)) RenderDevices();
                return;
            }
            var mfi = RxFaninIdent.Match(line);
            if (mfi.Success)
            {
                Dev fd;
                if (devices.TryGetValue("fanin:" + mfi.Groups[1].Value, out fd))
                {
                    fd.platform = mfi.Groups[2].Value.Trim();
                    string nm = mfi.Groups[3].Value.Trim();
                    if (nm.Length > 0) fd.name = nm;
                    RenderDevices();
                }
                return;
            }
            var mfr = RxFaninRate.Match(line);
            if (mfr.Success)
            {
                Dev fd;
                if (devices.TryGetValue("fanin:" + mfr.Groups[1].Value, out fd))
                {
                    fd.downRate = long.Parse(mfr.Groups[2].Value);
                    fd.upRate = long.Parse(mfr.Groups[3].Value);
                    RefreshDurations();
                }
                return;
            }

            // iPhone：速度 / 设备名
            if (tag == "ios-host")
            {
                // For iOS rate lines, the bracketed ID is cut to its leading hex run and then to 8
                // characters, so it matches the keys PollUsb creates.
                var mrate = RxRate.Match(line);
                if (mrate.Success)
                {
                    var md = RxDev.Match(line);
                    if (md.Success)
                    {
                        string hexId = md.Groups[2].Value.Trim();
                        var hm = Regex.Match(hexId, "^[0-9A-Fa-f]+");
                        if (hm.Success) hexId = hm.Value;
                        if (hexId.Length > 8) hexId = hexId.Substring(0, 8);
                        Dev rd;
                        if (devices.TryGetValue("ios_host:" + hexId, out rd))
                        {
                            rd.downRate = long.Parse(mrate.Groups[1].Value);
                            rd.upRate = long.Parse(mrate.Groups[2].Value);
                            RefreshDurations();
                        }
                    }
                    return;
                }
                // The name is applied only when it differs, so repeated name lines do not rebuild
                // the rows.
                var mname = RxIosName.Match(line);
                if (mname.Success)
                {
                    var md = RxDev.Match(line);
                    if (md.Success)
                    {
                        string hexId = md.Groups[2].Value.Trim();
                        var hm = Regex.Match(hexId, "^[0-9A-Fa-f]+");
                        if (hm.Success) hexId = hm.Value;
                        string nm = mname.Groups[1].Value.Trim();
                        Dev nd;
                        if (devices.TryGetValue("ios_host:" + hexId, out nd) && nm.Length > 0 && nd.name != nm)
                        {
                            nd.name = nm;
                            RenderDevices();
                        }
                    }
                    return;
                }
            }

            // RNDIS：网卡消失 / 机型 / 速度
            var mrg = RxRndisGone.Match(line);
            // RNDIS cards are keyed by adapter index, e.g. rndis_host:if3 for index 3.
            if (mrg.Success)
            {
                if (devices.Remove("rndis_host:if" + mrg.Groups[1].Value)) RenderDevices();
                return;
            }
            if (tag == "rndis-host")
            {
                var md = RxDev.Match(line);
                var mm = RxModel.Match(line);
                // Model and rate lines must also carry the device tag; the card key is rndis_host:
                // followed by that bracketed ID.
                if (md.Success && mm.Success)
                {
                    Dev rd;
                    if (devices.TryGetValue("rndis_host:" + md.Groups[2].Value.Trim(), out rd))
                    {
                        string model = mm.Groups[1].Value.Trim();
                        if (model.Length > 0 && rd.name != model)
                        {
                            rd.name = model;
                            RenderDevices();
                        }
                    }
                    return;
                }
                var mrate = RxRate.Match(line);
                if (md.Success && mrate.Success)
                {
                    Dev rd;
                    if (devices.TryGetValue("rndis_host:" + md.Groups[2].Value.Trim(), out rd))
                    {
                        rd.downRate = long.Parse(mrate.Groups[1].Value);
                        rd.upRate = long.Parse(mrate.Groups[2].Value);
                        RefreshDurations();
                    }
                    return;
                }
            }

            // 设备出现
            var mra = RxRndisAppear.Match(line);
            if (mra.Success)
            {
                // A new adapter gets a rank-1 card named 等待连接 until a model line names it.
                Upsert("rndis_host:if" + mra.Groups[1].Value, "USB", "等待连接", 1);
                return;
            }
            if (tag == "ios-host")
            {
                var mia = RxIosAppear.Match(line);
                if (mia.Success)
                {
                    string hex = mia.Groups[1].Value;
                    // Cut to 8 hex characters to match the iOS keys derived from PnP.
                    if (hex.Length > 8) hex = hex.Substring(0, 8);
                    Upsert("ios_host:" + hex, "iOS", hex, 1);
                    return;
                }
            }

            // 通用：按连接进度升级卡片，出错时回到“检测中”
            var mdev = RxDev.Match(line);
            // Generic progress rules: lines without a device tag stop here.
            if (!mdev.Success) return;
            string kind = mdev.Groups[1].Value;
            string devId = mdev.Groups[2].Value.Trim();
            if (kind == "ios_host")
            {
                var hx = Regex.Match(devId, "^[0-9A-Fa-f]+");
                if (hx.Success) devId = hx.Value;
            }
            string devKey = kind + ":" + devId;
            // An error phrase drops the card straight to rank 1 with a hint. This bypasses Upsert,
            // which only ever raises ranks.
            if (line.Contains("session error") || line.Contains("refused") || line.Contains("timed out") ||
                line.Contains("link unavailable") || line.Contains("session ended"))
            {
                Dev ed;
                if (devices.TryGetValue(devKey, out ed))
                {
                    ed.rank = 1;
                    ed.hint = "请在手机打开有线网络";
                    ed.connectedAt = null;
                    RenderDevices();
                }
                return;
            }
            bool isIos = kind == "ios_host";
            string devName;
            // For iOS, a stored name that is not pure hex is kept as a real device name; otherwise
            // the ID is used. For USB, the phone IP from the line comes first, then a stored name,
            // then Android.
            if (isIos)
            {
                Dev known;
                if (devices.TryGetValue(devKey, out known) && known.name != null && !Regex.IsMatch(known.name, "^[0-9A-Fa-f]+$"))
                    devName = known.name;
                else
                    devName = devId;
            }
            else
            {
                var mip = RxPhoneIp.Match(line);
                if (mip.Success) devName = mip.Groups[1].Value;
                else
                {
                    Dev known;
                    if (devices.TryGetValue(devKey, out known) && known.name != null) devName = known.name;
                    else devName = "Android";
                }
            }
            // connected to relay means fully connected (3), and the phone, device or link-ready
            // messages mean connecting (2). Other lines leave the card unchanged.
            int devRank = line.Contains("connected to relay") ? 3
                : (line.Contains("connected to phone") || line.Contains("connected to device") || line.Contains("link ready")) ? 2
                : -1;
            if (devRank >= 0) Upsert(devKey, isIos ? "iOS" : "USB", devName, devRank);
        }

        /// <summary>建卡或更新卡片；名称优先保留 IP 形式，rank 只升不降。</summary>
        private void Upsert(string key, string transport, string name, int rank, string hint = null)
        {
            // Creates or updates a card. The name is replaced when there is none, when the new one
            // looks like an IPv4 address, or when the old one does not, so an IP name is never
            // overwritten by a non-IP one. The rank only rises, connectedAt is stamped when it
            // reaches 3, and the hint is kept only on rank-0 cards. Rows are rebuilt for new cards
            // or for a positive rank.
            Dev d;
            bool isNew = !devices.TryGetValue(key, out d);
            if (isNew)
            {
                d = new Dev();
                devices[key] = d;
            }
            d.transport = transport;
            bool newIsIp = Regex.IsMatch(name, @"\d+\.\d+\.\d+\.\d+");
            bool oldIsIp = d.name != null && Regex.IsMatch(d.name, @"\d+\.\d+\.\d+\.\d+");
            if (d.name == null || newIsIp || !oldIsIp) d.name = name;
            if (rank >= 3 && d.rank < 3) d.connectedAt = DateTime.Now;
            if (rank > d.rank) d.rank = rank;
            d.hint = d.rank >= 1 ? null : hint;
            if (isNew || rank > 0) RenderDevices();
        }

        /// <summary>
        /// Rebuilds every row from devices and disposes the old rows, which releases their
        /// controls. The count label is updated first, and ResizeRows then sizes the new rows to
        /// the list width.
        /// </summary>
        private void RenderDevices()
        {
            if (deviceList == null) return;
            lblDevCount.Text = "设备 (" + devices.Count + ")";
            deviceList.SuspendLayout();
            var oldRows = deviceList.Controls.Cast<Control>().ToList();
            deviceList.Controls.Clear();
            foreach (Control old in oldRows) old.Dispose();
            if (devices.Count == 0)
            {
                deviceList.Controls.Add(new Label { Text = "暂无设备 · 用数据线连接手机并开启共享", ForeColor = CGray, Font = new Font(FontName, 9f), AutoSize = true, Margin = new Padding(4, 8, 0, 0) });
            }
            else
            {
                foreach (Dev d in devices.Values) deviceList.Controls.Add(MakeRow(d));
            }
            deviceList.ResumeLayout();
            ResizeRows();
        }

        /// <summary>
        /// Row state: rank 3 or more is green 已连接. Ranks 2 and 1 are orange with the hint or a
        /// default connecting or detecting text. Rank 0 is grey with the hint or 已插入.
        /// </summary>
        private Panel MakeRow(Dev d)
        {
            Color stateColor = d.rank >= 3 ? CGreen : d.rank >= 1 ? COrange : CGray;
            string stateText;
            if (d.rank >= 3) stateText = "已连接";
            else if (d.rank == 2) stateText = d.hint ?? "连接中…";
            else if (d.rank == 1) stateText = d.hint ?? "检测中…";
            else stateText = d.hint ?? "已插入";

            var row = new Panel { Height = 62, BackColor = CCard2, Margin = new Padding(0, 0, 0, 8) };
            row.Resize += (s, e) => Round(row, 14);
            // A reported platform takes precedence over the transport, so a Wi-Fi secondary that
            // identifies as iOS gets the Apple icon.
            bool apple = (d.platform ?? d.transport) == "iOS";
            var icon = new IconCircle { Size = new Size(38, 38), Location = new Point(14, 12), BackColor = CCard2, Ring = apple ? Color.FromArgb(120, 140, 160) : CGreen, Glyph = apple ? "" : "A", IsApple = apple };
            bool showSub = d.rank >= 3 && d.connectedAt.HasValue;
            var title = new Label { Text = d.name, ForeColor = CWhite, Font = new Font(FontName, 11f, FontStyle.Bold), AutoSize = true, Location = new Point(62, showSub ? 11 : 21) };
            var sub = new Label { Text = showSub ? DevSubText(d) : "", ForeColor = CGray, Font = new Font(FontName, 8.5f), AutoSize = true, Location = new Point(63, 34), Visible = showSub };
            var dot = new Label { Text = "●", ForeColor = stateColor, Font = new Font(FontName, 9f), AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            var state = new Label { Text = stateText, ForeColor = stateColor, Font = new Font(FontName, 9f, FontStyle.Bold), AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            row.Controls.Add(icon);
            row.Controls.Add(title);
            row.Controls.Add(sub);
            row.Controls.Add(dot);
            row.Controls.Add(state);
            // ResizeRows and RefreshDurations read the Tag by index in the order state, dot, sub,
            // Dev, title, so all three places must change together.
            row.Tag = new object[] { state, dot, sub, d, title };
            return row;
        }

        /// <summary>
        /// Examples: 59 s gives 59秒, 125 s gives 2分5秒, and 3725 s gives 1时2分.
        /// </summary>
        private static string FmtDur(TimeSpan t)
        {
            int secs = (int)t.TotalSeconds;
            if (secs < 60) return secs + "秒";
            if (secs < 3600) return (secs / 60) + "分" + (secs % 60) + "秒";
            return (secs / 3600) + "时" + (secs % 3600 / 60) + "分";
        }

        /// <summary>
        /// Uses 1024-based units. Examples: 1023 gives 1023B/s, 1536 gives 1.5K/s, and 1572864
        /// gives 1.5M/s.
        /// </summary>
        private static string FmtRate(long bps)
        {
            if (bps < 1024) return bps + "B/s";
            if (bps < 1024 * 1024) return (bps / 1024d).ToString("0.0") + "K/s";
            return (bps / 1048576d).ToString("0.0") + "M/s";
        }

        /// <summary>
        /// Any transport other than WiFi, including iOS, is labelled USB. The duration appears only
        /// when connectedAt has a value.
        /// </summary>
        private static string DevSubText(Dev d)
        {
            string via = d.transport == "WiFi" ? "WiFi" : "USB";
            string dur = d.connectedAt.HasValue ? " · 已连 " + FmtDur(DateTime.Now - d.connectedAt.Value) : "";
            return via + " · ↓" + FmtRate(d.downRate) + " ↑" + FmtRate(d.upRate) + dur;
        }

        /// <summary>
        /// Sets every row to the list's client width minus 6 and rounds it again. It then
        /// right-aligns the state label 16 px from the edge and places the dot 16 px to its left.
        /// Children that are not cards, such as the placeholder, only get the width.
        /// </summary>
        private void ResizeRows()
        {
            if (deviceList == null) return;
            int w = deviceList.ClientSize.Width - 6;
            foreach (Control c in deviceList.Controls)
            {
                if (c is Panel && c.Tag is object[])
                {
                    c.Width = w;
                    Round(c, 14);
                    var parts = (object[])c.Tag;
                    var state = parts[0] as Label;
                    var dot = parts[1] as Label;
                    if (state != null) state.Location = new Point(c.Width - state.Width - 16, 12);
                    if (dot != null) dot.Location = new Point(c.Width - 16 - (state != null ? state.Width : 0) - 16, 13);
                }
                else
                {
                    c.Width = w;
                }
            }
        }

        /// <summary>
        /// Updates sub-lines and title positions in place, setting a property only when its value
        /// changes, so the once-a-second timer and the rate lines do not rebuild rows.
        /// </summary>
        private void RefreshDurations()
        {
            if (deviceList == null) return;
            foreach (Control c in deviceList.Controls)
            {
                var parts = c.Tag as object[];
                if (parts == null || parts.Length < 5) continue;
                var sub = parts[2] as Label;
                var d = parts[3] as Dev;
                var title = parts[4] as Label;
                if (sub == null || d == null) continue;
                bool show = d.rank >= 3 && d.connectedAt.HasValue;
                string text = show ? DevSubText(d) : "";
                if (sub.Visible != show) sub.Visible = show;
                if (title != null)
                {
                    int y = show ? 11 : 21;
                    if (title.Location.Y != y) title.Location = new Point(title.Location.X, y);
                }
                if (sub.Text != text) sub.Text = text;
            }
        }

        // ---------------- 测速（直连 Cloudflare，独立于中继） ----------------
        // 并发 HTTP 直连 speed.cloudflare.com，按字节实测下载/上传/延迟。
        private static string DownUrl => Properties.Settings.Default.SpeedTestServer + "/__down?bytes=";
        private static string UpUrl => Properties.Settings.Default.SpeedTestServer + "/__up";
        /// <summary>
        /// Host and port are read from the configured server URL on every access. Uri supplies the
        /// scheme's default port when none is given, for example 443 for https.
        /// </summary>
        private static string PingHost => new Uri(Properties.Settings.Default.SpeedTestServer).Host;
        private static int PingPort => new Uri(Properties.Settings.Default.SpeedTestServer).Port;   // TCP 握手探测端口
        private const int StStreams = 4;            // 并发流数
        private const int StWarmupMs = 1000;        // TCP/TLS + 慢启动预热
        private const int StMeasureMs = 8000;       // 测量窗口
        private const long StPerStreamBytes = 50000000; // 每流请求 50MB
        private const int StPingSamples = 5;        // 延迟采样次数
        private const long StUpChunk = 1_000_000;   // 上传：每个请求的字节数
        private const int StUpStreams = 2;          // 上传并发流数
        private const long StUpPost = 1_500_000;    // 上传测速每个 POST body 约 1.5MB

        private void AddSpeedTestMenu()
        {
            try
            {
                if (MSMain == null) return;
                var speedTest = new ToolStripMenuItem("测速");
                speedTest.Click += SpeedTestMenu_Click;
                MSMain.Items.Add(speedTest);
            }
            catch { }
        }

        private void SpeedTestMenu_Click(object s, EventArgs e) { OpenSpeedTest(); }

        /// <summary>
        /// Builds a modal dialog with fixed dark colours that do not follow the theme. The button
        /// starts a background thread that measures latency, download and upload in turn and
        /// reports through setText. The button is re-enabled in finally, whether the run succeeded
        /// or failed.
        /// </summary>
        private void OpenSpeedTest()
        {
            var dlg = new Form { Text = "测速", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ClientSize = new Size(360, 240), BackColor = Color.FromArgb(15, 17, 21) };
            var lblDownRes = new Label { Text = "↓  --", ForeColor = CGreen, Font = new Font(FontName, 22f, FontStyle.Bold), AutoSize = true, Location = new Point(28, 28) };
            var lblUpRes = new Label { Text = "↑  --", ForeColor = Color.FromArgb(230, 232, 235), Font = new Font(FontName, 22f, FontStyle.Bold), AutoSize = true, Location = new Point(28, 78) };
            var lblPingRes = new Label { Text = "延迟  --", ForeColor = Color.FromArgb(139, 143, 150), Font = new Font(FontName, 12f), AutoSize = true, Location = new Point(28, 130) };
            var lblStatus = new Label { Text = "点击“开始”测速", ForeColor = Color.FromArgb(139, 143, 150), Font = new Font(FontName, 9f), AutoSize = true, Location = new Point(28, 162) };
            var btn = new Button { Text = "开始", ForeColor = Color.White, BackColor = Color.FromArgb(33, 37, 46), FlatStyle = FlatStyle.Flat, Font = new Font(FontName, 10f, FontStyle.Bold), Size = new Size(304, 36), Location = new Point(28, 190), Cursor = Cursors.Hand };
            btn.FlatAppearance.BorderSize = 0;
            dlg.Controls.Add(lblDownRes); dlg.Controls.Add(lblUpRes); dlg.Controls.Add(lblPingRes); dlg.Controls.Add(lblStatus); dlg.Controls.Add(btn);

            // Moves a text update onto the control's thread. The second IsDisposed check covers a
            // dialog that closed between queueing the update and running it.
            Action<Control, string> setText = (c, t) =>
            {
                if (c.IsDisposed) return;
                if (c.InvokeRequired) { try { c.BeginInvoke((Action)(() => { if (!c.IsDisposed) c.Text = t; })); } catch { } }
                else c.Text = t;
            };

            btn.Click += (s, e) =>
            {
                btn.Enabled = false;
                new Thread(() =>
                {
                    try
                    {
                        setText(lblStatus, "测试延迟…");
                        double ping = MeasurePing();
                        setText(lblPingRes, $"延迟  {ping:0} ms");
                        setText(lblStatus, "下载测速…");
                        double down = Measure(false, v => setText(lblDownRes, $"↓  {v:0.0} Mbps"));
                        setText(lblDownRes, $"↓  {down:0.0} Mbps");
                        setText(lblStatus, "上传测速…");
                        double up = MeasureUpload(v => setText(lblUpRes, $"↑  {v:0.0} Mbps"));
                        setText(lblUpRes, $"↑  {up:0.0} Mbps");
                        setText(lblStatus, "测速完成");
                    }
                    catch (Exception ex)
                    {
                        setText(lblStatus, "测速失败:" + ex.Message);
                    }
                    finally { try { if (!btn.IsDisposed) btn.BeginInvoke((Action)(() => { if (!btn.IsDisposed) btn.Enabled = true; })); } catch { } }
                })
                { IsBackground = true, Name = "speedtest" }.Start();
            };

            // 并发连接数提升，4 个并发流不会被默认 2 连接上限卡住
            try { ServicePointManager.DefaultConnectionLimit = 64; } catch { }

            dlg.ShowDialog(this);
        }

        /// <summary>
        /// 多流并发下载/上传测速：预热后在测量窗口内按传输字节计算 Mbps。
        /// </summary>
        private double Measure(bool upload, Action<double> onProgress)
        {
            // Starts StStreams worker threads that repeat requests until stop is set, adding the
            // transferred bytes to total atomically. After the warm-up, the bytes counted during
            // the measuring window are divided by its length. Example: 80,000,000 bytes in 8 s
            // give 80,000,000 × 8 / 1e6 / 8 = 80 Mbps. Progress is reported every 250 ms.
            long total = 0;
            long lastUpMs = 0;          // 上传：记录最后一次响应返回时间，用它来截断 Mbps 分母
            bool stop = false;
            byte[] payload = new byte[65536];
            if (upload) new Random().NextBytes(payload);

            var sw = Stopwatch.StartNew();
            // 先把 worker 全起完，再设预热/测量，保证 warmup 时所有流已连接
            var threads = new Thread[StStreams];
            for (int i = 0; i < StStreams; i++)
            {
                threads[i] = new Thread(() =>
                {
                    while (!stop)
                    {
                        try
                        {
                            if (upload)
                            {
                                var ur = (HttpWebRequest)WebRequest.Create(UpUrl);
                                ur.Method = "POST";
                                ur.SendChunked = true;
                                ur.AllowWriteStreamBuffering = false;
                                ur.Timeout = 15000; ur.ReadWriteTimeout = 15000;
                                using (var stream = ur.GetRequestStream())   // 逐块写入请求体
                                {
                                    long sent = 0;
                                    while (sent < StUpChunk && !stop)
                                    {
                                        int n = (int)Math.Min(payload.Length, StUpChunk - sent);
                                        stream.Write(payload, 0, n);
                                        sent += n;
                                    }
                                }
                                using (ur.GetResponse()) { }
                                // An upload counts its whole chunk only after the response
                                // arrives, and records that moment for the denominator.
                                Interlocked.Add(ref total, StUpChunk);
                                Interlocked.Exchange(ref lastUpMs, sw.ElapsedMilliseconds);
                            }
                            else
                            {
                                var dr = (HttpWebRequest)WebRequest.Create(DownUrl + StPerStreamBytes);
                                dr.Timeout = 6000; dr.ReadWriteTimeout = 6000;
                                using (var resp = (HttpWebResponse)dr.GetResponse())
                                using (var s = resp.GetResponseStream())
                                {
                                    // Download streams ask for StPerStreamBytes per request and
                                    // stop reading in mid-response once stop is set.
                                    int n;
                                    while (!stop && (n = s.Read(payload, 0, payload.Length)) > 0)
                                        Interlocked.Add(ref total, n);
                                }
                            }
                        }
                        catch { }
                    }
                })
                { IsBackground = true };
                threads[i].Start();
            }

            // Taking start after the warm-up leaves out the bytes moved during it.
            Thread.Sleep(StWarmupMs);
            long start = Interlocked.Read(ref total);
            long t0 = sw.ElapsedMilliseconds;
            while (sw.ElapsedMilliseconds - t0 < StMeasureMs)
            {
                Thread.Sleep(250);
                double dt = (sw.ElapsedMilliseconds - t0) / 1000.0;
                if (dt > 0)
                    onProgress.Invoke(((Interlocked.Read(ref total) - start) * 8.0 / 1e6) / dt);
            }
            long end = Interlocked.Read(ref total);
            // 分母：下载用测量窗口；上传用“最后一次响应返回”，避免最后一个 POST 的响应被算进时间
            double elapsedS = ((upload ? Interlocked.Read(ref lastUpMs) : sw.ElapsedMilliseconds) - t0) / 1000.0;
            stop = true;
            foreach (var th in threads) { try { th.Join(2000); } catch { } }

            return elapsedS > 0 ? (end - start) * 8.0 / 1e6 / elapsedS : 0;
        }

        /// <summary>从响应头 server-timing 里取 delivery_rate 的数值。</summary>
        private static double ParseDeliveryRate(string serverTiming)
        {
            // Reads the digits that follow delivery_rate= in the header. The scan stops at the
            // first non-digit, so delivery_rate=123.4 gives 123. A missing header or key gives 0.
            if (string.IsNullOrEmpty(serverTiming)) return 0;
            int p = serverTiming.IndexOf("delivery_rate=");
            if (p < 0) return 0;
            p += "delivery_rate=".Length;
            int i = p;
            while (i < serverTiming.Length && char.IsDigit(serverTiming[i])) i++;
            double v;
            return (i > p && double.TryParse(serverTiming.Substring(p, i - p), out v)) ? v : 0;
        }

        /// <summary>
        /// 上传测速：2 个并发流各自反复 POST 约 1.5MB，
        /// 读取 server-timing 的 delivery_rate 峰值并相加，最多 18 秒。
        /// </summary>
        private double MeasureUpload(Action<double> onProgress)
        {
            // Runs two streams that each POST StUpPost bytes chunked, again and again. Each stream
            // stores in its slot the delivery_rate from its latest response that carried one.
            // Every 300 ms the slots are summed and reported, and the loop ends after 18 s, or
            // after 6 s once both slots are non-zero. Example: slots of 5,000,000 and 4,000,000
            // give 9,000,000 × 8 / 1e6 = 72 Mbps.
            long[] streamRate = new long[StUpStreams];
            bool stop = false;
            byte[] payload = new byte[65536];
            new Random().NextBytes(payload);

            var threads = new Thread[StUpStreams];
            for (int i = 0; i < StUpStreams; i++)
            {
                int idx = i;
                threads[i] = new Thread(() =>
                {
                    while (!stop)
                    {
                        try
                        {
                            var ur = (HttpWebRequest)WebRequest.Create(UpUrl);
                            ur.Method = "POST";
                            ur.SendChunked = true;
                            ur.AllowWriteStreamBuffering = false;
                            ur.Timeout = 25000;
                            ur.ReadWriteTimeout = 25000;
                            using (var stream = ur.GetRequestStream())   // body 写满后立刻取响应，读 server-timing 峰值速率
                            {
                                long sent = 0;
                                while (!stop && sent < StUpPost)
                                {
                                    int n = (int)Math.Min(payload.Length, StUpPost - sent);
                                    stream.Write(payload, 0, n);
                                    sent += n;
                                }
                            }
                            using (var resp = (HttpWebResponse)ur.GetResponse())
                            {
                                double r = ParseDeliveryRate(resp.Headers["server-timing"]);
                                // A response without a usable rate leaves the previous value in
                                // the slot.
                                if (r > 0) Interlocked.Exchange(ref streamRate[idx], (long)r);
                            }
                        }
                        catch { }
                    }
                })
                { IsBackground = true };
                threads[i].Start();
            }

            var sw = Stopwatch.StartNew();
            // 最多测 18 秒
            while (sw.ElapsedMilliseconds < 18000)
            {
                Thread.Sleep(300);
                long peak = 0; int hit = 0;
                for (int i = 0; i < StUpStreams; i++)
                {
                    long r = Interlocked.Read(ref streamRate[i]);
                    peak += r; if (r > 0) hit++;
                }
                if (peak > 0) onProgress.Invoke(peak * 8.0 / 1e6);
                // 两流都有峰值且已满 6s：提前结束，直接用这两路峰值相加
                if (sw.ElapsedMilliseconds > 6000 && hit == StUpStreams) break;
            }
            stop = true;
            foreach (var th in threads) { try { th.Join(4000); } catch { } }

            // The result uses whatever the slots hold after the threads have been told to stop and
            // joined.
            long totalRate = 0;
            for (int i = 0; i < StUpStreams; i++) totalRate += Interlocked.Read(ref streamRate[i]);
            return totalRate * 8.0 / 1e6;
        }

        /// <summary>直连延迟：多次 TCP 握手取最小值（不含 TLS，纯网络 RTT）。</summary>
        private double MeasurePing()
        {
            // Times five TCP connects to the speed-test host and keeps the fastest. The stopwatch
            // starts before BeginConnect, so name resolution is included in each sample. A connect
            // that does not finish within 3 s is not counted, and if none succeeds the result is
            // 0.
            double best = double.MaxValue;
            for (int i = 0; i < StPingSamples; i++)
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    using (var tcp = new TcpClient())
                    {
                        IAsyncResult r = tcp.BeginConnect(PingHost, PingPort, null, null);
                        if (r.AsyncWaitHandle.WaitOne(3000) && tcp.Connected)
                        {
                            tcp.EndConnect(r);
                            double ms = sw.Elapsed.TotalMilliseconds;
                            if (ms < best) best = ms;
                        }
                    }
                }
                catch { }
                Thread.Sleep(150);
            }
            return best != double.MaxValue ? best : 0;
        }
        public static string AppPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// devcon file names per OS; GetExe picks the X64 or X32 entry by OS bitness.
        /// </summary>
        protected static class WIN10
        {
            internal const string X32 = "Devcon_10x32.exe";
            internal const string X64 = "Devcon_10x64.exe";
        }
        /// <summary>
        /// Windows 8 uses the same files as Windows 10.
        /// </summary>
        protected static class WIN8
        {
            internal const string X32 = "Devcon_10x32.exe";
            internal const string X64 = "Devcon_10x64.exe";
        }
        protected static class WIN7
        {
            internal const string X32 = "Devcon_7x32.exe";
            internal const string X64 = "Devcon_7x64.exe";
        }
        protected static class XP
        {
            internal const string X32 = "Devcon_xpx32.exe";
            internal const string X64 = "Devcon_xpx64.exe";
        }
        //设备数据类
        private class Dev
        {
            /// <summary>
            /// USB, iOS or WiFi, as set by the parsers; MakeRow and DevSubText branch on it.
            /// </summary>
            public string transport;
            public string name;
            public int rank;                    // 0=已插入 1=检测中 2=连接中 3=已连接
            /// <summary>
            /// Replaces the default state text for ranks 0 to 2; MakeRow ignores it at rank 3.
            /// </summary>
            public string hint;
            public DateTime? connectedAt;       // 连接成功的时刻（rank 升至 3 时记录，用于显示已连接时长）
            public DateTime phaseAt = DateTime.Now; // 当前阶段开始时间
            public string connKind = "USB 直连";    // 连接模式：USB 直连 / Wi-Fi 网关
            public long downRate;               // 设备卡 ↓ 下载速度 (B/s)
            public long upRate;                 // 设备卡 ↑ 上传速度 (B/s)
            public string platform;             // 设备上报的平台（如 iOS）
        }

        /// <summary>设备卡左侧的圆形图标（苹果 / 安卓）。</summary>
        private class IconCircle : Panel
        {
            public bool IsApple;
            /// <summary>
            /// SVG path data that SvgToPath turns into a GraphicsPath for the Apple glyph.
            /// </summary>
            private const string ApplePath = "M788.1 340.9c-5.8 4.5-108.2 62.2-108.2 190.5 0 148.4 130.3 200.9 134.2 202.2-.6 3.2-20.7 71.9-68.7 141.9-42.8 61.6-87.5 123.1-155.5 123.1s-85.5-39.5-164-39.5c-76.5 0-103.7 40.8-165.9 40.8s-105.6-57-155.5-127C46.7 790.7 0 663 0 541.8c0-194.4 126.4-297.5 250.8-297.5 66.1 0 121.2 43.4 162.7 43.4 39.5 0 101.1-46 176.3-46 28.5 0 130.9 2.6 198.3 99.2zm-234-181.5c31.1-36.9 53.1-88.1 53.1-139.3 0-7.1-.6-14.3-1.9-20.1-50.6 1.9-110.8 33.7-147.1 75.8-28.5 32.4-55.1 83.6-55.1 135.5 0 7.8 1.3 15.6 1.9 18.1 3.2.6 8.4 1.3 13.6 1.3 45.4 0 102.5-30.4 135.5-71.2z";
            public Color Ring = Color.Gray;
            public string Glyph = "A";

            public IconCircle()
            {
                this.DoubleBuffered = true;
                this.BackColor = Color.Transparent;
            }

            /// <summary>
            /// Fills a circle in the Ring colour inside the smaller side of the control, inset by
            /// half a pixel for anti-aliasing, then draws the white glyph on top.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int size = Math.Min(this.Width, this.Height);
                using (var ring = new SolidBrush(Ring))
                {
                    g.FillEllipse(ring, new RectangleF(0.5f, 0.5f, size - 1, size - 1));
                }
                if (IsApple)
                {
                    DrawApple(g, size, Ring);
                    return;
                }
                DrawAndroid(g, size);
            }

            /// <summary>
            /// Scales the path so its larger side is 52% of the circle and centres it. Matrix calls
            /// prepend by default, so the last Translate is applied first: the path centre moves to
            /// the origin, is scaled, then moves to the circle centre. Example: s = 38 gives a
            /// glyph about 19.8 px across.
            /// </summary>
            private static void DrawApple(Graphics g, int s, Color ringBg)
            {
                using (var brush = new SolidBrush(Color.White))
                using (GraphicsPath path = SvgToPath(ApplePath))
                {
                    RectangleF b = path.GetBounds();
                    float scale = s * 0.52f / Math.Max(b.Width, b.Height);
                    using (var m = new Matrix())
                    {
                        m.Translate(s / 2f, s / 2f);
                        m.Scale(scale, scale);
                        m.Translate(-(b.X + b.Width / 2f), -(b.Y + b.Height / 2f));
                        path.Transform(m);
                    }
                    g.FillPath(brush, path);
                }
            }

            /// <summary>简易 SVG path 解析（M/L/H/V/C/S/Z，大小写）。</summary>
            private static GraphicsPath SvgToPath(string d)
            {
                // Minimal SVG path reader for M, L, H, V, C, S and Z, in both absolute and
                // relative form. A number without a preceding letter repeats the last command, and
                // after a move further coordinate pairs are treated as lines, as in SVG. Unknown
                // commands consume one token so the loop keeps advancing.
                var path = new GraphicsPath();
                var tokens = new List<string>();
                // Numbers may start with a minus sign or a dot, so 5.8-108.2 splits into 5.8 and
                // -108.2.
                foreach (Match m in Regex.Matches(d, @"[MmCcSsLlHhVvZz]|-?\d*\.?\d+(?:e-?\d+)?"))
                    tokens.Add(m.Value);
                int i = 0;
                float x = 0, y = 0, startX = 0, startY = 0;
                char cmd = ' ';
                float ctrlX = 0, ctrlY = 0;
                bool hasCtrl = false, open = false;
                // Invariant culture keeps the decimal point independent of the system locale.
                Func<float> next = () => float.Parse(tokens[i++], CultureInfo.InvariantCulture);
                while (i < tokens.Count)
                {
                    string tok = tokens[i];
                    if (tok.Length == 1 && "MmCcSsLlHhVvZz".IndexOf(tok[0]) >= 0)
                    {
                        cmd = tok[0];
                        i++;
                    }
                    bool rel = char.IsLower(cmd);
                    switch (char.ToUpper(cmd))
                    {
                        case 'M':
                            {
                                float nx = next(), ny = next();
                                if (rel) { nx += x; ny += y; }
                                x = nx; y = ny; startX = nx; startY = ny;
                                open = true; hasCtrl = false;
                                // Implicit pairs after a move become lines with the same
                                // relativity as the move.
                                cmd = rel ? 'l' : 'L';
                                break;
                            }
                        case 'L':
                            {
                                float nx = next(), ny = next();
                                if (rel) { nx += x; ny += y; }
                                path.AddLine(x, y, nx, ny);
                                x = nx; y = ny; hasCtrl = false;
                                break;
                            }
                        case 'H':
                            {
                                float nx = next();
                                if (rel) nx += x;
                                path.AddLine(x, y, nx, y);
                                x = nx; hasCtrl = false;
                                break;
                            }
                        case 'V':
                            {
                                float ny = next();
                                if (rel) ny += y;
                                path.AddLine(x, y, x, ny);
                                y = ny; hasCtrl = false;
                                break;
                            }
                        case 'C':
                            {
                                float x1 = next(), y1 = next(), x2 = next(), y2 = next(), ex = next(), ey = next();
                                if (rel) { x1 += x; y1 += y; x2 += x; y2 += y; ex += x; ey += y; }
                                path.AddBezier(x, y, x1, y1, x2, y2, ex, ey);
                                ctrlX = x2; ctrlY = y2; hasCtrl = true;
                                x = ex; y = ey;
                                break;
                            }
                        case 'S':
                            {
                                float x2 = next(), y2 = next(), ex = next(), ey = next();
                                if (rel) { x2 += x; y2 += y; ex += x; ey += y; }
                                // The first control point of S is the previous curve's second
                                // control point reflected about the current point. Example:
                                // current point (10,10) and previous control (8,6) give (12,14).
                                // Without a previous curve it is the current point.
                                float x1 = hasCtrl ? 2f * x - ctrlX : x;
                                float y1 = hasCtrl ? 2f * y - ctrlY : y;
                                path.AddBezier(x, y, x1, y1, x2, y2, ex, ey);
                                ctrlX = x2; ctrlY = y2; hasCtrl = true;
                                x = ex; y = ey;
                                break;
                            }
                        case 'Z':
                            if (open)
                            {
                                path.CloseFigure();
                                open = false;
                            }
                            // Closing returns the current point to the start of the subpath, which
                            // any relative commands that follow build on.
                            x = startX; y = startY; hasCtrl = false;
                            break;
                        default:
                            i++;
                            break;
                    }
                }
                return path;
            }

            /// <summary>
            /// Draws the Android figure on a 100×100 design grid mapped onto the circle; P maps the
            /// design point (50,50) to the centre. Example: s = 38 gives u = 0.38, so P(28,20) is
            /// (10.64, 7.6).
            /// </summary>
            private static void DrawAndroid(Graphics g, int s)
            {
                float cx = s / 2f;
                float cy = s / 2f;
                float u = s / 100f;
                Func<float, float, PointF> P = (px, py) => new PointF(cx + (px - 50f) * u, cy + (py - 50f) * u);
                using (var brush = new SolidBrush(Color.White))
                using (var pen = new Pen(Color.White, 3.2f * u) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    PointF head = P(28f, 20f);
                    // A pie starting at 180° and sweeping 180° fills the top half of the circle,
                    // which forms the head.
                    g.FillPie(brush, head.X, head.Y, 44f * u, 44f * u, 180f, 180f);
                    PointF body = P(28f, 43f);
                    using (GraphicsPath bodyPath = RoundRect(new RectangleF(body.X, body.Y, 44f * u, 26f * u), 4f * u))
                    {
                        g.FillPath(brush, bodyPath);
                    }
                    g.DrawLine(pen, P(38f, 18f).X, P(38f, 18f).Y, P(42f, 26f).X, P(42f, 26f).Y);
                    g.DrawLine(pen, P(62f, 18f).X, P(62f, 18f).Y, P(58f, 26f).X, P(58f, 26f).Y);
                    using (var eye = new SolidBrush(CGreen))
                    {
                        float r = 4.5f * u;
                        g.FillEllipse(eye, P(41f, 33f).X - r / 2f, P(41f, 33f).Y - r / 2f, r, r);
                        g.FillEllipse(eye, P(59f, 33f).X - r / 2f, P(59f, 33f).Y - r / 2f, r, r);
                    }
                }
            }

            /// <summary>
            /// Four quarter-arcs, clockwise from the top-left corner. rad must not exceed half the
            /// rectangle's width or height.
            /// </summary>
            private static GraphicsPath RoundRect(RectangleF r, float rad)
            {
                var path = new GraphicsPath();
                path.AddArc(r.X, r.Y, rad * 2f, rad * 2f, 180f, 90f);
                path.AddArc(r.Right - rad * 2f, r.Y, rad * 2f, rad * 2f, 270f, 90f);
                path.AddArc(r.Right - rad * 2f, r.Bottom - rad * 2f, rad * 2f, rad * 2f, 0f, 90f);
                path.AddArc(r.X, r.Bottom - rad * 2f, rad * 2f, rad * 2f, 90f, 90f);
                path.CloseFigure();
                return path;
            }
        }

        /// <summary>
        /// DoubleBuffered is protected on Control, so a subclass is needed to switch it on for the
        /// device list.
        /// </summary>
        private class DoubleBufferedFlow : FlowLayoutPanel
        {
            public DoubleBufferedFlow()
            {
                this.DoubleBuffered = true;
            }
        }

        // 中继上报的在线数与总速度
        private int relayOnline;
        /// <summary>
        /// Latest relay totals in bytes per second, parsed from the summary line.
        /// </summary>
        private double relayTotalDown, relayTotalUp;

        // 中继状态行最后刷新时间 + 下载速度曲线采样
        private DateTime lastRelayLine = DateTime.MinValue;
        /// <summary>
        /// Written by PushDownSample and read by SparkPaint, both on the UI thread.
        /// </summary>
        private readonly Queue<double> downSamples = new Queue<double>();

        // ====== 设备卡片 ======
        private readonly Dictionary<string, Dev> devices = new Dictionary<string, Dev>();
        /// <summary>
        /// Last cumulative AOA byte counters per serial, with the time they were read, used for
        /// rate deltas.
        /// </summary>
        private sealed class XferSample { public long down, up; public DateTime t; }
        private readonly Dictionary<string, XferSample> xferLast = new Dictionary<string, XferSample>();   // AOA 字节样本

        // Android 卡片状态（由 fastcat_core 输出与 PnP 扫描更新）。
        // phoneConnected 代表 AOA 中继已连通，adbReady 表示 ADB 网关已就绪：这是两个不同链路。
        private readonly HashSet<string> phoneConnected = new HashSet<string>();    // AOA 已连通且未停止
        /// <summary>
        /// Start of a phone's current not-connected phase; RefreshPhoneCards shows connecting for 4
        /// s from this time.
        /// </summary>
        private readonly Dictionary<string, DateTime> phoneSince = new Dictionary<string, DateTime>();
        private readonly HashSet<string> phoneStopped = new HashSet<string>();      // 最近收到停止
        private readonly HashSet<string> adbReady = new HashSet<string>();          // ADB 网关已就绪
        private DateTime lastRelayRateAt = DateTime.MinValue;                       // 最后一次刷新 relay 总速度（中继停了要清零，不显示旧速度）
        #endregion

        #region 诊断日志收集服务器 (HTTP, 端口 33300)
        // 手机端诊断组件把日志以 HTTP POST 上传到本机 0.0.0.0:33300，
        // Windows 端连同当前设备列表一起落盘到诊断日志目录。
        private const int DiagPort = 33300;
        /// <summary>
        /// 64 MiB cap on the total size of the .log files in the diagnostic folder, enforced in
        /// SaveUpload.
        /// </summary>
        private const long DiagDirMaxBytes = 64L * 1024 * 1024;
        /// <summary>
        /// Replaced on each retry of DiagServerLoop. StopDiagServer stops it, which makes the
        /// blocking accept throw and lets the loop end.
        /// </summary>
        private TcpListener _diagListener;
        private Thread _diagThread;
        private volatile bool _diagRunning;

        /// <summary>
        /// Destination of snapshot uploads, taken from the application settings.
        /// </summary>
        private static string ServerHost => Properties.Settings.Default.DiagServerHost;
        private static int ServerPort => Properties.Settings.Default.DiagServerPort;

        // ===== 核心日志缓冲 (core) =====
        private static readonly object _diagLogGate = new object();
        /// <summary>
        /// Holds the last DiagCoreLogMax core lines with timestamps. It is shared between the core
        /// callback and the snapshot writers, so all access goes through _diagLogGate.
        /// </summary>
        private static readonly Queue<string> _diagCoreLog = new Queue<string>();
        private const int DiagCoreLogMax = 4000;

        /// <summary>
        /// Falls back to the application directory if the local application data path cannot be
        /// read. It creates the folder on every call, so callers can write to it directly.
        /// </summary>
        private static string DiagDir()
        {
            string baseDir;
            try { baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
            catch { baseDir = AppDomain.CurrentDomain.BaseDirectory; }
            string dir = Path.Combine(baseDir, "FastCat", "diag_logs");
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        // 核心日志缓冲：保留 fastcat_core 各通道最近的输出行，写本机快照时一并带上。
        private static void DiagAppendCore(string tag, string line)
        {
            if (line == null) return;
            // Example: a relay line at 14:03:07.125 is stored as 14:03:07.125 [relay] followed by
            // the line.
            string stamped = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + tag + "] " + line;
            lock (_diagLogGate)
            {
                _diagCoreLog.Enqueue(stamped);
                while (_diagCoreLog.Count > DiagCoreLogMax) _diagCoreLog.Dequeue();
            }
        }
        private static string DiagCoreLogSnapshot()
        {
            lock (_diagLogGate) return string.Join("\r\n", _diagCoreLog.ToArray());
        }

        /// <summary>
        /// Order: make sure the folder exists, request the firewall rule in the background, start
        /// the listener thread, then add the menu.
        /// </summary>
        private void InitDiagLog()
        {
            try { DiagDir(); } catch { }
            EnsureDiagFirewallRule();
            StartDiagServer();
            InitDiagMenu();
            LogIOS("diag: 日志收集器已启动 :" + DiagPort + " -> " + DiagDir());
        }

        private void InitDiagMenu()
        {
            try
            {
                if (MSMain == null) return;
                var diagMenu = new ToolStripMenuItem("日志诊断");
                var upload = new ToolStripMenuItem("上传本机诊断日志到服务器");
                upload.Click += (s, e) =>
                {
                    // Writes the snapshot and queues its upload. The toast reports only the local
                    // write; the upload's outcome goes to the log.
                    string file = WriteLocalSnapshot("manual");
                    Toast.Show("诊断日志", file != null ? "已生成,正在上传到服务器…" : "生成失败");
                };
                diagMenu.DropDownItems.Add(upload);
                MSMain.Items.Add(diagMenu);
            }
            catch { }
        }

        /// <summary>
        /// Guarded by _diagRunning, so a second call does not start another listener thread.
        /// </summary>
        private void StartDiagServer()
        {
            if (_diagRunning) return;
            _diagRunning = true;
            _diagThread = new Thread(DiagServerLoop) { IsBackground = true, Name = "diag-upload-server" };
            _diagThread.Start();
        }

        private void StopDiagServer()
        {
            _diagRunning = false;
            try { if (_diagListener != null) _diagListener.Stop(); } catch { }
        }

        /// <summary>
        /// Listens on every interface on DiagPort and hands each accepted client to a pool thread.
        /// If listening or accepting fails while still running, for example because the port is in
        /// use, it waits 3 s and binds again. After StopDiagServer, the exception ends the loop.
        /// </summary>
        private void DiagServerLoop()
        {
            while (_diagRunning)
            {
                try
                {
                    _diagListener = new TcpListener(IPAddress.Any, DiagPort);
                    _diagListener.Start();
                    LogIOS("diag: 监听 0.0.0.0:" + DiagPort);
                    while (_diagRunning)
                    {
                        TcpClient client = _diagListener.AcceptTcpClient();
                        ThreadPool.QueueUserWorkItem(_ => HandleDiagClient(client));
                    }
                }
                catch (Exception ex)
                {
                    if (_diagRunning)
                    {
                        LogIOS("diag: 监听异常，3 秒后重试: " + ex.Message);
                        try { Thread.Sleep(3000); } catch { }
                    }
                }
            }
        }

        /// <summary>处理一次上传：读请求头（最多 64KB）+ 正文（最多 16MB），落盘后回 200 OK。</summary>
        private void HandleDiagClient(TcpClient client)
        {
            // Minimal HTTP handling. The header block is read byte by byte until a blank line or
            // 64 KiB, Content-Length is clamped to 0–16 MiB, and the body is read until that many
            // bytes arrive or the peer closes. The method and path are ignored, and each completed
            // request gets 200 OK with Connection: close. Example: Content-Length 20,000,000 reads
            // at most 16,777,216 bytes, and no Content-Length gives an empty body.
            string clientIp = "?";
            try
            {
                try { clientIp = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString(); } catch { }
                // A sender that stalls for 15 s makes the read throw; the catch logs it and
                // finally closes the client.
                client.ReceiveTimeout = 15000;
                using (NetworkStream ns = client.GetStream())
                {
                    var head = new List<byte>(2048);
                    int b;
                    while (head.Count < 65536 && (b = ns.ReadByte()) != -1)
                    {
                        head.Add((byte)b);
                        int n = head.Count;
                        // Stops at CRLF CRLF, the end of the header block, so the body bytes stay
                        // in the stream for the read below.
                        if (n >= 4 && head[n - 4] == '\r' && head[n - 3] == '\n' && head[n - 2] == '\r' && head[n - 1] == '\n') break;
                    }
                    var headers = ParseHeaders(Encoding.UTF8.GetString(head.ToArray()));
                    int len = 0;
                    string cl;
                    if (headers.TryGetValue("content-length", out cl)) int.TryParse(cl.Trim(), out len);
                    len = Math.Max(0, Math.Min(len, 16 * 1024 * 1024));
                    byte[] body = new byte[len];
                    int got = 0;
                    while (got < len)
                    {
                        int r = ns.Read(body, got, len - got);
                        if (r <= 0) break;
                        got += r;
                    }
                    // Missing X-Fastcat-* headers fall back to defaults, which end up in the saved
                    // file and its name.
                    string platform = HeaderOr(headers, "x-fastcat-platform", "unknown");
                    string device = HeaderOr(headers, "x-fastcat-device", "device");
                    string deviceId = HeaderOr(headers, "x-fastcat-device-id", "");
                    string transport = HeaderOr(headers, "x-fastcat-transport", "");
                    string pcHint = HeaderOr(headers, "x-fastcat-pc-hint", "");
                    string text = Encoding.UTF8.GetString(body, 0, got);
                    string file = SaveUpload(platform, device, deviceId, transport, pcHint, clientIp, text);
                    LogIOS("diag: 收到上传 <" + platform + "/" + device + "> from " + clientIp + " -> " + (file == null ? "(写入失败)" : Path.GetFileName(file)));
                    string reply = "OK";
                    byte[] resp = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + Encoding.UTF8.GetByteCount(reply) + "\r\nConnection: close\r\n\r\n" + reply);
                    ns.Write(resp, 0, resp.Length);
                    ns.Flush();
                }
            }
            catch (Exception ex)
            {
                LogIOS("diag: 处理上传异常 from " + clientIp + ": " + ex.Message);
            }
            finally
            {
                try { client.Close(); } catch { }
            }
        }

        /// <summary>
        /// Returns the trimmed value, or dflt when the header is absent or empty.
        /// </summary>
        private static string HeaderOr(Dictionary<string, string> h, string key, string dflt)
        {
            string v;
            if (h.TryGetValue(key, out v) && !string.IsNullOrEmpty(v)) return v.Trim();
            return dflt;
        }

        /// <summary>
        /// Skips the request line, lower-cases header names, and keeps the last value of a repeated
        /// header. Lines without a colon, or starting with one, are ignored. Example:
        /// Content-Length: 42 becomes content-length → 42.
        /// </summary>
        private static Dictionary<string, string> ParseHeaders(string head)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(head)) return result;
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (string.IsNullOrEmpty(line)) continue;
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string name = line.Substring(0, colon).Trim().ToLowerInvariant();
                string value = line.Substring(colon + 1).Trim();
                result[name] = value;
            }
            return result;
        }

        /// <summary>
        /// Writes one upload to a file named time__platform__device__clientIP.log, after pruning
        /// old logs, and returns its path, or null on failure. Two uploads from the same client in
        /// the same second share a name, and the later one replaces the earlier.
        /// </summary>
        private string SaveUpload(string platform, string device, string deviceId, string transport, string pcHint, string clientIp, string bodyText)
        {
            try
            {
                string dir = DiagDir();
                string ts = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                string name = ts + "__" + Sanitize(platform) + "__" + Sanitize(device) + "__" + Sanitize(clientIp) + ".log";
                string file = Path.Combine(dir, name);
                // 诊断目录总量有上限：超出的部分从最旧的日志删起
                long kept = 0;
                // Walks the .log files newest first, adding up their sizes. The first file that
                // takes the running total past the cap is deleted, along with every older one.
                // Example: 40, 30 and 10 MiB files, newest first, reach 40, 70 and 80 MiB, so the
                // 30 and 10 MiB files are deleted. The new file is written after this step, so the
                // folder can briefly exceed the cap.
                foreach (FileInfo old in new DirectoryInfo(dir).GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc))
                    if ((kept += old.Length) > DiagDirMaxBytes) try { old.Delete(); } catch { }
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("==== FASTCAT DIAG UPLOAD ====");
                sb.AppendLine("received_by_windows : " + SafeMachineName());
                sb.AppendLine("received_at         : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.AppendLine("client_ip           : " + clientIp);
                sb.AppendLine("platform            : " + platform);
                sb.AppendLine("device_name         : " + device);
                sb.AppendLine("device_id           : " + deviceId);
                sb.AppendLine("transport           : " + transport);
                sb.AppendLine("pc_hint(dialed)     : " + pcHint);
                sb.AppendLine("windows_devices_now : " + ConnectedDevicesSummary());
                sb.AppendLine("---- CLIENT BODY ----");
                sb.AppendLine(bodyText ?? "");
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
                return file;
            }
            catch (Exception ex)
            {
                LogIOS("diag: SaveUpload 失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 在 Windows 防火墙上放行 33300/TCP 入站。后台线程执行，失败静默。
        /// </summary>
        private void EnsureDiagFirewallRule()
        {
            // Runs netsh on a pool thread to add an inbound allow rule for DiagPort. Without the
            // required rights netsh fails, and its result is not checked.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "netsh",
                        Arguments = "advfirewall firewall add rule name=\"FastCat Diag 33300\" dir=in action=allow protocol=TCP localport=" + DiagPort,
                        CreateNoWindow = true, UseShellExecute = false,
                        RedirectStandardOutput = true, RedirectStandardError = true
                    };
                    Process.Start(psi).WaitForExit(5000);
                }
                catch { }
            });
        }

        #endregion

        #region 服务器一键上传（本机快照 + POST 到 selrinex.com:33301）
        /// <summary>
        /// 把本机信息（系统、网络地址、已连接设备、最近的核心日志）写到诊断日志目录，
        /// 并上传到诊断服务器。返回写入的文件路径，失败返回 null。
        /// </summary>
        private string WriteLocalSnapshot(string reason)
        {
            // Writes a snapshot of this PC, the current device cards and the buffered core log to
            // the diagnostic folder, then queues the same text for upload. It returns the file
            // path once the local write succeeds, before the upload has finished, or null on
            // failure.
            try
            {
                string dir = DiagDir();
                string ts = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                string file = Path.Combine(dir, ts + "__windows__" + Sanitize(SafeMachineName()) + "__local.log");

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("==== FASTCAT DIAG (WINDOWS SELF) ====");
                sb.AppendLine("machine_name        : " + SafeMachineName());
                sb.AppendLine("generated_at        : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.AppendLine("reason              : " + reason);
                try { sb.AppendLine("os                  : " + Environment.OSVersion?.ToString() + " / x64=" + Environment.Is64BitOperatingSystem); } catch { }
                try { sb.AppendLine("user               : " + Environment.UserName); } catch { }
                // Mirrors the port that startCore passes to StartRelay.
                sb.AppendLine("relay_port          : 41573");
                sb.AppendLine("diag_port           : " + DiagPort);
                sb.AppendLine("local_ipv4          : " + LocalIPv4Summary());
                sb.AppendLine("connected_devices   : " + ConnectedDevicesSummary());
                sb.AppendLine("---- RECENT CORE LOG (relay / rndis-host / ios-host) ----");
                sb.AppendLine(DiagCoreLogSnapshot());

                File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
                LogIOS("diag: 本机快照已写入 " + Path.GetFileName(file));

                UploadToServer("windows", SafeMachineName(), "", "local", sb.ToString());
                return file;
            }
            catch (Exception ex) { LogIOS("diag: WriteLocalSnapshot 失败: " + ex.Message); return null; }
        }

        private string ConnectedDevicesSummary()
        {
            try
            {
                // The device cards are UI-thread state, so a call from a pool thread, as
                // SaveUpload makes, goes through Invoke and waits for the UI. The output lists
                // key{transport/name/state} entries separated by two spaces.
                if (InvokeRequired) return (string)Invoke(new Func<string>(ConnectedDevicesSummary));
                if (devices == null || devices.Count == 0) return "(无)";
                var parts = new List<string>();
                foreach (var kv in devices)
                {
                    Dev d = kv.Value;
                    string state = d.rank >= 3 ? "已连接" : d.rank == 2 ? "连接中" : d.rank == 1 ? "检测中" : "已插入";
                    parts.Add(kv.Key + "{" + d.transport + "/" + d.name + "/" + state + "}");
                }
                return string.Join("  ", parts);
            }
            catch { return "(读取失败)"; }
        }

        private static string LocalIPv4Summary()
        {
            try
            {
                // Lists the IPv4 addresses the host name resolves to, separated by commas.
                var addrs = Dns.GetHostAddresses(Dns.GetHostName()).Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(a => a.ToString());
                return string.Join(", ", addrs);
            }
            catch { return "(读取失败)"; }
        }

        /// <summary>
        /// Falls back to windows if the machine name cannot be read.
        /// </summary>
        private static string SafeMachineName()
        {
            try { return Environment.MachineName; } catch { return "windows"; }
        }

        /// <summary>
        /// 在后台把快照以 HTTP POST 上传到诊断服务器的 /upload。
        /// </summary>
        private void UploadToServer(string platform, string device, string deviceId, string transport, string body)
        {
            // Posts the text on a pool thread to the configured host's /upload with a 10 s
            // timeout, using the X-Fastcat-* header names that HandleDiagClient reads. Device, ID,
            // transport and PC values pass through AsciiHeader first. The result or error goes
            // only to the log.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create("http://" + ServerHost + ":" + ServerPort + "/upload");
                    req.Method = "POST";
                    req.ContentType = "text/plain; charset=utf-8";
                    req.Timeout = 10000;
                    req.Headers.Add("X-Fastcat-Platform", platform);
                    req.Headers.Add("X-Fastcat-Device", AsciiHeader(device));
                    req.Headers.Add("X-Fastcat-Device-Id", AsciiHeader(deviceId));
                    req.Headers.Add("X-Fastcat-Transport", AsciiHeader(transport));
                    req.Headers.Add("X-Fastcat-Pc-Hint", AsciiHeader(SafeMachineName()));
                    byte[] data = new UTF8Encoding(false).GetBytes(body ?? "");
                    req.ContentLength = data.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                    using (var resp = (HttpWebResponse)req.GetResponse()) { LogIOS("diag: 已上传本机快照到服务器 " + ServerHost + ":" + ServerPort + " (" + (int)resp.StatusCode + ")"); }
                }
                catch (Exception ex) { LogIOS("diag: 上传服务器失败: " + ex.Message); }
            });
        }

        /// <summary>
        /// Replaces every character outside printable ASCII (space to tilde) with ?. Example: 设备-1
        /// becomes ??-1.
        /// </summary>
        private static string AsciiHeader(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) sb.Append(c < ' ' || c > '~' ? '?' : c);
            return sb.ToString();
        }

        /// <summary>
        /// Keeps letters, digits, -, . and _, and replaces everything else with _.
        /// char.IsLetterOrDigit also accepts non-Latin letters. The result is cut to 48 characters,
        /// and null or empty input gives _. Example: my phone:1 becomes my_phone_1.
        /// </summary>
        private static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "_";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' ? c : '_');
            string r = sb.ToString();
            return r.Length > 48 ? r.Substring(0, 48) : r;
        }

        #endregion
    }
}
