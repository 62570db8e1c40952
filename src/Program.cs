/*
 * Entry point on an STA thread: it sets WinForms visual styles and text rendering, then runs
 * MainForm until it is closed.
 */
using FastCat.Views.MainViews;
using System;
using System.Windows.Forms;

namespace FastCat
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
