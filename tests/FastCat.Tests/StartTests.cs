/*
 * Opens MainForm once on Ui's shared UI thread and checks the first dashboard: window title, a
 * status pill either starting or already running, an empty device list, the top-level menus in
 * order, and a visible tray icon.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FastCat.Tests
{
    [Collection("ui")]
    public class StartTests
    {
        [Fact]
        public void StartShowsDashboard()
        {
            Ui.Run(() =>
            {
                var form = Ui.Open();
                try
                {
                    Assert.Equal("有线快猫 · 电脑端", form.Text);
                    Assert.Contains(Ui.Label(form, "lblStatusPill").Text, new[] { "启动中", "运行中" });
                    Assert.StartsWith("暂无设备", Ui.Cards(form));
                    var menus = form.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToList();
                    // Assert.Equal compares the sequences in order, so a reordered menu bar fails
                    // too.
                    Assert.Equal(new[] { "功能", "帮助", "主题", "测速", "日志诊断" }, menus);
                    Assert.True(Ui.Get<NotifyIcon>(form, "_trayIcon").Visible);
                }
                finally { Ui.Exit(form); }
            });
        }
    }
}
