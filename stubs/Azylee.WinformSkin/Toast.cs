// Stand-in for Azylee.WinformSkin's toast (not served by NuGet here):
// a small window at the bottom right of the screen that closes by itself.
using System.Drawing;
using System.Windows.Forms;

namespace Azylee.WinformSkin.FormUI.Toast
{
    public class Toast : Form
    {
        private Toast(string title, string text)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(33, 37, 46);
            Size = new Size(280, 80);
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
            Controls.Add(new Label { Text = title, ForeColor = Color.White, Font = new Font(Font, FontStyle.Bold), AutoSize = true, Location = new Point(14, 12) });
            Controls.Add(new Label { Text = text, ForeColor = Color.FromArgb(200, 204, 210), Location = new Point(14, 36), Size = new Size(252, 36) });
            var timer = new Timer { Interval = 3000 };
            timer.Tick += (s, e) => { timer.Dispose(); Close(); };
            timer.Start();
        }

        protected override bool ShowWithoutActivation => true;

        /// <summary>显示一条几秒后自动关闭的提示</summary>
        public static void Show(string title, string text)
        {
            new Toast(title, text).Show();
        }
    }
}
