/*
 * Builds the modal prompts shown when an Apple device is plugged in but its driver isn't running.
 * Both public methods go through ShowDialog. It makes a fixed 420×230 form with a title, a message
 * and a green primary button, picks dark or light colours from the flag, and adds a second button
 * only when cancelText is given. The caller reads the user's choice from the returned
 * DialogResult.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FastCat.Views.MainViews
{
    /// <summary>
    /// 插着 Apple 设备但 Apple 驱动未运行时的提示框（配色与主界面的深色/浅色一致）。
    /// </summary>
    public static class AppleDriverDialog
    {
        private const string FF = "Microsoft YaHei UI";

        /// <summary>随软件附带了 drivers\AppleMobileDeviceSupport64.msi：询问是否安装，安装返回 Yes。</summary>
        public static DialogResult ShowInstallPrompt(IWin32Window owner, bool darkTheme)
        {
            // Returns Yes for 立即安装 and No for 稍后 or Escape. Closing the window from the title bar
            // gives Cancel.
            return ShowDialog(owner, darkTheme, "安装 Apple 设备驱动",
                "检测到 iPhone/iPad 已插入，但电脑上的 Apple 设备驱动没有运行，手机暂时无法通过数据线共享网络。\n\n" +
                "软件已附带 Apple 设备驱动安装包，是否现在安装？安装时 Windows 可能会请求管理员权限。",
                "立即安装", "稍后");
        }

        /// <summary>没有附带安装包：说明缺少 Apple 驱动以及如何获取。</summary>
        public static DialogResult ShowMissingDriverInfo(IWin32Window owner, bool darkTheme)
        {
            // With a single button, the button or Escape gives OK, and the title-bar close gives
            // Cancel.
            return ShowDialog(owner, darkTheme, "缺少 Apple 设备驱动",
                "检测到 iPhone/iPad 已插入，但电脑上没有 Apple 设备驱动(Apple Mobile Device Service)，手机无法通过数据线共享网络。\n\n" +
                "请安装 iTunes 或微软应用商店里的「Apple 设备」应用，装好后重新插拔数据线，并在 iPhone 上点\"信任此电脑\"。",
                "知道了", null);
        }

        private static DialogResult ShowDialog(IWin32Window owner, bool dark, string title, string text, string okText, string cancelText)
        {
            Color bg = dark ? Color.FromArgb(15, 17, 21) : Color.FromArgb(244, 246, 249);
            Color card = dark ? Color.FromArgb(33, 37, 46) : Color.FromArgb(248, 250, 252);
            Color gray = dark ? Color.FromArgb(139, 143, 150) : Color.FromArgb(120, 126, 134);
            Color white = dark ? Color.FromArgb(230, 232, 235) : Color.FromArgb(30, 34, 40);
            Color green = Color.FromArgb(74, 222, 128);

            using (var dlg = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, ClientSize = new Size(420, 230), BackColor = bg })
            {
                var lblTitle = new Label { Text = title, ForeColor = white, Font = new Font(FF, 12f, FontStyle.Bold), AutoSize = true, Location = new Point(24, 20) };
                // A width of 372 leaves a 24-pixel margin on both sides of the 420-wide client
                // area.
                var lblText = new Label { Text = text, ForeColor = gray, Font = new Font(FF, 9f), Location = new Point(24, 56), Size = new Size(372, 110) };
                // The primary button answers Yes in the two-button prompt and OK in the one-button
                // notice. At x 286 with width 110, its right edge sits at 396, which is 24 pixels
                // from the border.
                var ok = new Button { Text = okText, DialogResult = cancelText != null ? DialogResult.Yes : DialogResult.OK, ForeColor = Color.FromArgb(15, 17, 21), BackColor = green, FlatStyle = FlatStyle.Flat, Font = new Font(FF, 9f, FontStyle.Bold), Size = new Size(110, 34), Location = new Point(286, 176) };
                ok.FlatAppearance.BorderSize = 0;
                dlg.Controls.Add(lblTitle); dlg.Controls.Add(lblText); dlg.Controls.Add(ok);
                dlg.AcceptButton = ok;
                // When there is no second button, Escape clicks the only one; the block below
                // moves Escape to the second button.
                dlg.CancelButton = ok;
                if (cancelText != null)
                {
                    // Placed at x 166, so it ends at 276, ten pixels left of the primary button.
                    var cancel = new Button { Text = cancelText, DialogResult = DialogResult.No, ForeColor = white, BackColor = card, FlatStyle = FlatStyle.Flat, Font = new Font(FF, 9f), Size = new Size(110, 34), Location = new Point(166, 176) };
                    cancel.FlatAppearance.BorderSize = 0;
                    dlg.Controls.Add(cancel);
                    dlg.CancelButton = cancel;
                }
                return dlg.ShowDialog(owner);
            }
        }
    }
}
