using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RocketScanService.Tests
{
    public class TrayTests
    {
        /// <summary>
        /// Shows the dialog as TrayApp does and lets act work on it once it is up.
        /// </summary>
        private static SettingsForm ShowSettings(ScanConfig config, Action<SettingsForm> act)
        {
            var form = new SettingsForm(config);
            bool acted = false;
            form.Shown += (s, e) => form.BeginInvoke(new Action(() => { acted = true; act(form); }));
            form.ShowDialog();
            Assert.True(acted);
            return form;
        }

        private static void Click(Control parent, string text)
        {
            parent.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
        }

        [Fact]
        public void SettingsSaveWritesTheFileThatLoadReadsBack()
        {
            using (var env = new TestEnv())
            {
                var config = new ScanConfig { WiaDeviceId = "device-1", WiaDeviceName = "Device One" };

                // Every choice is changed: the last of each list, and a typed source and folder.
                var form = ShowSettings(config, f =>
                {
                    foreach (var box in f.Controls.OfType<ComboBox>().Where(b => b.Items.Count > 0))
                    {
                        if (box.DropDownStyle == ComboBoxStyle.DropDownList) box.SelectedIndex = box.Items.Count - 1;
                        else box.Text = "Beta";
                    }
                    f.Controls.OfType<TextBox>().Single().Text = env.WatchFolder;
                    f.Controls.OfType<NumericUpDown>().Single().Value = 150;
                    f.Controls.OfType<CheckBox>().Single().Checked = true;
                    Click(f, "Save");
                });

                Assert.True(form.Saved);
                var loaded = ScanConfig.Load();
                Assert.Equal("folder", loaded.Backend);
                Assert.Equal("Beta", loaded.Scanner);
                Assert.Equal("device-1", loaded.WiaDeviceId);
                Assert.Equal("Device One", loaded.WiaDeviceName);
                Assert.Equal(env.WatchFolder, loaded.WatchFolder);
                Assert.Equal(150, loaded.Dpi);
                Assert.Equal("bw", loaded.ColorMode);
                Assert.Equal("feeder", loaded.PaperSource);
                Assert.True(loaded.Duplex);
                Assert.Equal("a4", loaded.PaperSize);
            }
        }

        [Fact]
        public void SettingsCancelLeavesTheFileAndConfigAsTheyWere()
        {
            using (var env = new TestEnv())
            {
                var config = new ScanConfig { Dpi = 200 };
                config.Save();
                string before = File.ReadAllText(env.SettingsPath);

                var form = ShowSettings(config, f =>
                {
                    f.Controls.OfType<NumericUpDown>().Single().Value = 600;
                    Click(f, "Cancel");
                });

                Assert.False(form.Saved);
                Assert.Equal(200, config.Dpi);
                Assert.Equal(before, File.ReadAllText(env.SettingsPath));
            }
        }

        [Fact]
        public void TrayTestScanWritesTheTwainPageToTheDesktopAndExitFreesThePort()
        {
            using (var env = new TestEnv())
            {
                new ScanConfig { Scanner = "Alpha" }.Save();
                var tray = new TrayApp();
                var icon = (NotifyIcon)typeof(TrayApp).GetField("_trayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
                var items = icon.ContextMenuStrip.Items.Cast<ToolStripItem>();

                items.Single(i => i.Text == "Test Scan").PerformClick();
                using (var image = new System.Drawing.Bitmap(Path.Combine(env.Desktop, "test_scan.png")))
                {
                    Assert.Equal(20, image.Width);
                }

                items.Single(i => i.Text == "Exit").PerformClick();
                // Takes the quit message that Exit posts, so later dialogs in this process run.
                Application.DoEvents();
                Assert.False(icon.Visible);
                var listener = new TcpListener(IPAddress.Loopback, 8285);
                listener.Start();
                listener.Stop();
            }
        }
    }
}
