/*
 * Runs devcon, located through MainForm.GetExe, to list, enable and disable USB devices. GetAll
 * merges two runs: find gives instance ids and names, and status gives which full ids have a
 * running driver. Enable and Disable rebuild the full id by putting USB\ in front of it, then read
 * devcon's summary line to decide success. A missing devcon or any exception gives null output,
 * which turns into an empty list or false.
 */
using FastCat.Models.USBDeviceModels;
using FastCat.Views.MainViews;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace FastCat.Utils.USBUtils
{
    /// <summary>
    /// 通过 devcon 列出 / 启用 / 禁用 USB 设备
    /// </summary>
    public static class USBTool
    {
        /// <summary>
        /// 所有 USB 设备：find 给出实例 id 与名称，status 给出驱动运行状态
        /// </summary>
        public static List<USBDeviceModel> GetAll()
        {
            var list = new List<USBDeviceModel>();
            string found = Devcon("find USB*");
            if (found == null) return list;
            foreach (string line in found.Split('\n'))
            {
                // Splitting on newline leaves a trailing carriage return, which Trim removes. For
                // example, USB\VID_18D1&PID_4EE7\AOA01 : Android gives Origin
                // USB\VID_18D1&PID_4EE7\AOA01, ID VID_18D1&PID_4EE7\AOA01 and name Android.
                // Summary lines without the USB\ prefix don't match.
                var m = Regex.Match(line.Trim(), @"^(USB\\\S+)\s*:\s*(.*)$", RegexOptions.IgnoreCase);
                if (m.Success) list.Add(new USBDeviceModel { Origin = m.Groups[1].Value, ID = m.Groups[1].Value.Substring(4), VendorName = m.Groups[2].Value.Trim() });
            }

            // status：实例 id 一行，其后缩进的 Name / 状态行
            var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string current = null;
            foreach (string line in (Devcon("status USB*") ?? "").Split('\n'))
            {
                string t = line.Trim();
                // A line starting with USB\ opens a new device block, and a running-driver line
                // counts only for the most recent block.
                if (t.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase)) current = t;
                else if (current != null && t.StartsWith("Driver is running", StringComparison.OrdinalIgnoreCase)) running.Add(current);
            }
            foreach (var device in list)
            {
                device.Running = running.Contains(device.Origin);
                // Devices absent from the status output, or with no running line, get Running
                // false and State 1.
                device.State = device.Running ? 0 : 1;
            }
            return list;
        }

        public static bool Enable(string id)
        {
            return Reported(Devcon("enable \"USB\\" + id + "\""), "enabled");
        }

        public static bool Disable(string id)
        {
            return Reported(Devcon("disable \"USB\\" + id + "\""), "disabled");
        }

        // devcon 最后一行："1 device(s) are enabled." / "1 device(s) disabled."
        private static bool Reported(string output, string word)
        {
            if (output == null) return false;
            // The count must be above zero: "1 device(s) are enabled." gives true, and "0
            // device(s) disabled." gives false.
            var m = Regex.Match(output, @"(\d+) device\(s\) (?:are )?" + word, RegexOptions.IgnoreCase);
            return m.Success && int.Parse(m.Groups[1].Value) > 0;
        }

        /// <summary>运行 devcon，返回标准输出；devcon 不存在或出错时返回 null</summary>
        private static string Devcon(string args)
        {
            try
            {
                string exe = MainForm.GetExe();
                if (!File.Exists(exe)) return null;
                var psi = new ProcessStartInfo { FileName = exe, Arguments = args, CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
                using (var proc = Process.Start(psi))
                {
                    // Reading to the end before waiting keeps devcon from blocking on a full
                    // output pipe.
                    string output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit(10000);
                    return output;
                }
            }
            catch { return null; }
        }
    }
}
