/*
 * Checks USB handling against the device list file that Ui.Plug writes and that the powershell and
 * devcon scripts Ui puts first on PATH read. Each line is an instance path, optionally followed by
 * a tab and a name.
 */
using FastCat.Utils.USBUtils;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FastCat.Tests
{
    /// <summary>PnP detection cards and the devcon device list over the plugged-device list (jobs 4 and 13).</summary>
    [Collection("ui")]
    public class UsbTests
    {
        /// <summary>
        /// No tab and no name; the other two lines carry a name after a tab.
        /// </summary>
        const string Iphone = @"USB\VID_05AC&PID_12A8\00008110ABCDEF0123456789";
        const string Android = "USB\\VID_18D1&PID_4EE7\\R58M12345\tPixel 7";
        const string Keyboard = "USB\\VID_046D&PID_C31C\\KB01\tUSB Keyboard";

        [Fact]
        public void PluggedPhonesGetCardsUntilUnplugged()
        {
            Ui.Run(() =>
            {
                Ui.Plug(Iphone, Android, Keyboard);
                var form = Ui.Open();
                try
                {
                    // Only the two phones get cards, so the count is 2 with the keyboard plugged.
                    Assert.True(Ui.Until(() => Ui.Label(form, "lblDevCount").Text == "设备 (2)"), Ui.Cards(form));
                    Assert.Contains("00008110 | ● | 请在手机点\"信任\"", Ui.Cards(form));
                    // The Android card shows the serial in lower case.
                    Assert.Contains("Android · r58m12345", Ui.Cards(form));
                    // An empty list, as if every device were unplugged; the cards must fall back
                    // to the empty text.
                    Ui.Plug();
                    Assert.True(Ui.Until(() => Ui.Cards(form).StartsWith("暂无设备")), Ui.Cards(form));
                }
                finally { Ui.Exit(form); }
            });
        }

        [Fact]
        public void DeviceListAndEnableDisableThroughDevcon()
        {
            Ui.Run(() =>
            {
                Ui.Plug(Iphone, Android, Keyboard);
                var form = Ui.Open();
                try
                {
                    form.DGVUSBList_Refresh();
                    var grid = Ui.Get<DataGridView>(form, "DGVUSBList");
                    // Grid rows hold the instance path with the "USB\" prefix and the name
                    // dropped, in file order.
                    Assert.Equal(new[] { @"VID_05AC&PID_12A8\00008110ABCDEF0123456789", @"VID_18D1&PID_4EE7\R58M12345", @"VID_046D&PID_C31C\KB01" },
                        grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value));
                    // The name after the tab becomes the second device's VendorName.
                    Assert.Equal("Pixel 7", USBListener.AllDevice[1].VendorName);

                    Assert.True(USBTool.Disable(@"VID_046D&PID_C31C\KB01"));
                    // After disabling the keyboard, State reads 1 for it and 0 for the other two.
                    Assert.Equal(new[] { 0, 0, 1 }, USBTool.GetAll().Select(d => d.State));
                    Assert.True(USBTool.Enable(@"VID_046D&PID_C31C\KB01"));
                    Assert.True(USBTool.GetAll().All(d => d.Running));
                    // An id absent from the list makes Enable return false.
                    Assert.False(USBTool.Enable(@"VID_FFFF&PID_0001\NONE"));
                }
                finally { Ui.Exit(form); Ui.Plug(); }
            });
        }
    }
}
