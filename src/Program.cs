/*
 * Runs a Windows Forms tray application that hosts ScanServer on port 8285 and offers settings and
 * a test scan from the icon's menu. Main applies the EZTwain licence, then runs TrayApp as the
 * message loop's context, so the process lives until Exit is chosen. TrayApp loads ScanConfig from
 * disk and starts the server. Settings saves through a dialog and hands the reloaded config to the
 * running server. Test Scan runs one scan through the backend the config selects: folder watch,
 * WIA or TWAIN. RocketIcon draws the tray icon at runtime.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RocketScanService
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs the UI thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The licence is applied before any TWAIN call; ApplyToTwain sets it again before each
            // TWAIN test scan.
            EZTwain.TWAIN_ApplicationLicense("EZTWAIN_LICENSEE_NAME", 0);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // An ApplicationContext with no main form: Run keeps pumping messages until
            // Application.Exit, so the tray icon and its menu handlers stay alive for the whole
            // process.
            Application.Run(new TrayApp());
        }
    }

    public class TrayApp : ApplicationContext
    {
        private NotifyIcon _trayIcon;
        private ScanServer _server;
        /// <summary>
        /// Replaced, not changed in place, after Settings saves; the server gets the new instance
        /// through ReloadConfig.
        /// </summary>
        private ScanConfig _config;
        public const string VERSION = "1.0.4";

        public TrayApp()
        {
            _config = ScanConfig.Load();

            // The port is fixed here and shown in the menu and the startup balloon through
            // _server.Port.
            _server = new ScanServer(_config, 8285);
            _server.OnLog += msg => { };

            _trayIcon = new NotifyIcon
            {
                Icon = RocketIcon.Create(),
                Text = "RocketServe Scanner " + VERSION,
                Visible = true,
                ContextMenuStrip = new ContextMenuStrip()
            };

            // Disabled items serve as plain labels for the title and the port.
            _trayIcon.ContextMenuStrip.Items.Add("RocketServe Scanner " + VERSION).Enabled = false;
            _trayIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            _trayIcon.ContextMenuStrip.Items.Add("Settings...", null, (s, e) => OpenSettings());
            _trayIcon.ContextMenuStrip.Items.Add("Test Scan", null, (s, e) => TestScan());
            _trayIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            _trayIcon.ContextMenuStrip.Items.Add("Port: " + _server.Port).Enabled = false;
            _trayIcon.ContextMenuStrip.Items.Add("Exit", null, (s, e) => ExitApp());

            // If Start throws, only the error box appears; the icon and menu stay up, so Settings
            // and Test Scan remain usable without the service.
            try
            {
                _server.Start();
                // The label uses the TWAIN Scanner field whatever the backend is; an empty name
                // shows a placeholder.
                string scannerLabel = string.IsNullOrEmpty(_config.Scanner) ? "No scanner selected" : _config.Scanner;
                _trayIcon.ShowBalloonTip(2000, "RocketServe Scanner",
                    "Service running on port " + _server.Port + "\n" + scannerLabel,
                    ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to start scanner service:\n" + ex.Message,
                    "RocketServe Scanner", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// ShowDialog blocks until the form closes. Settings are then re-read from disk, not taken
        /// from the form, so the server gets exactly what was saved; when Saved is false nothing is
        /// reloaded.
        /// </summary>
        private void OpenSettings()
        {
            var form = new SettingsForm(_config);
            form.ShowDialog();
            if (form.Saved)
            {
                _config = ScanConfig.Load();
                _server.ReloadConfig(_config);
                string scannerLabel = string.IsNullOrEmpty(_config.Scanner) ? "No scanner selected" : _config.Scanner;
                _trayIcon.ShowBalloonTip(2000, "Settings Saved",
                    "Scanner: " + scannerLabel + "\nDPI: " + _config.Dpi,
                    ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Runs one scan with the current settings on the UI thread and reports through balloon
        /// tips; an exception from any backend ends in one error box. Folder is checked first, then
        /// WIA, and every other Backend value, unknown ones included, uses TWAIN.
        /// </summary>
        private void TestScan()
        {
            // Desktop target for the WIA and TWAIN paths; the folder path builds its own name so
            // the file keeps its extension.
            string outputPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "test_scan.png");

            try
            {
                if (_config.IsFolder)
                {
                    string watchFolder = FolderWatchScanner.GetWatchFolder(_config);
                    _trayIcon.ShowBalloonTip(3000, "Test Scan",
                        "Waiting for scan in:\n" + watchFolder + "\nPress Scan on your scanner...",
                        ToolTipIcon.Info);

                    // Waits up to 60 s for the scanner to drop a file; null means the wait timed
                    // out.
                    string filePath = FolderWatchScanner.WaitForFile(watchFolder, 60000);
                    if (filePath != null)
                    {
                        // Example: an incoming scan001.pdf becomes test_scan.pdf on the Desktop,
                        // overwriting any earlier test file.
                        string dest = System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                            "test_scan" + System.IO.Path.GetExtension(filePath));
                        System.IO.File.Copy(filePath, dest, true);
                        // The source is deleted only after the copy succeeded; if Copy throws, the
                        // catch below runs and the file stays in the watch folder.
                        FolderWatchScanner.CleanupFiles(new[] { filePath });
                        _trayIcon.ShowBalloonTip(2000, "Test Scan", "Saved to " + dest, ToolTipIcon.Info);
                    }
                    else
                    {
                        _trayIcon.ShowBalloonTip(2000, "Test Scan", "Timed out. No file received.", ToolTipIcon.Warning);
                    }
                }
                else if (_config.IsWia)
                {
                    // WIA needs a stored device ID; with none the test stops before touching any
                    // device.
                    if (string.IsNullOrEmpty(_config.WiaDeviceId))
                    {
                        _trayIcon.ShowBalloonTip(2000, "Test Scan", "No WIA scanner configured. Open Settings to select one.", ToolTipIcon.Warning);
                        return;
                    }

                    WiaScanner.ScanToFile(_config.WiaDeviceId, outputPath, _config);
                    _trayIcon.ShowBalloonTip(2000, "Test Scan", "Saved to " + outputPath, ToolTipIcon.Info);
                }
                else
                {
                    // Settings are pushed to EZTwain, then the named or default source is opened;
                    // a 0 from OpenScanner is treated as no scanner.
                    _config.ApplyToTwain();
                    if (_config.OpenScanner() == 0)
                    {
                        _trayIcon.ShowBalloonTip(2000, "Test Scan", "No TWAIN scanner available. Open Settings to select one.", ToolTipIcon.Warning);
                        return;
                    }

                    // A zero handle means no image came back. The source is closed on both
                    // branches, and a returned image handle is freed once it is written to disk.
                    IntPtr h = EZTwain.TWAIN_Acquire(IntPtr.Zero);
                    if (h != IntPtr.Zero)
                    {
                        EZTwain.TWAIN_DIB_WriteToFilename(h, outputPath);
                        EZTwain.TWAIN_FreeNative(h);
                        EZTwain.TWAIN_CloseSource();
                        _trayIcon.ShowBalloonTip(2000, "Test Scan", "Saved to " + outputPath, ToolTipIcon.Info);
                    }
                    else
                    {
                        EZTwain.TWAIN_CloseSource();
                        _trayIcon.ShowBalloonTip(2000, "Test Scan", "No image acquired", ToolTipIcon.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Scan error: " + ex.Message, "Test Scan", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Disposes the server before exiting; hiding the icon first removes it from the
        /// notification area at once rather than leaving a stale icon.
        /// </summary>
        private void ExitApp()
        {
            if (_server != null) _server.Dispose();
            _trayIcon.Visible = false;
            Application.Exit();
        }
    }

    public static class RocketIcon
    {
        /// <summary>
        /// Draws a 32 by 32 picture and wraps it as an Icon through an HICON. Shapes are painted in
        /// order, each over the last: a filled circle, the body, the nose over the top of the body,
        /// a 5-pixel round window, one fin on each side, and a two-layer flame whose smaller inner
        /// triangle is drawn last so it stays visible.
        /// </summary>
        public static Icon Create()
        {
            using (Bitmap bmp = new Bitmap(32, 32))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                // A 31-pixel ellipse from the origin fits inside the 32-pixel bitmap, leaving room
                // for the antialiased edge.
                using (SolidBrush b = new SolidBrush(Color.FromArgb(30, 58, 138)))
                    g.FillEllipse(b, 0, 0, 31, 31);
                // Points are in pixels; the body runs from the tip at y 4 down to its base at y
                // 24, where both flame triangles start.
                PointF[] body = new PointF[] { new PointF(16, 4), new PointF(20, 14), new PointF(19, 24), new PointF(13, 24), new PointF(12, 14) };
                using (SolidBrush b = new SolidBrush(Color.White)) g.FillPolygon(b, body);
                PointF[] nose = new PointF[] { new PointF(16, 4), new PointF(19, 12), new PointF(13, 12) };
                using (SolidBrush b = new SolidBrush(Color.FromArgb(239, 68, 68))) g.FillPolygon(b, nose);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(59, 130, 246)))
                    g.FillEllipse(b, 14, 14, 5, 5);
                PointF[] finLeft = new PointF[] { new PointF(12, 18), new PointF(7, 25), new PointF(12, 24) };
                using (SolidBrush b = new SolidBrush(Color.FromArgb(239, 68, 68))) g.FillPolygon(b, finLeft);
                PointF[] finRight = new PointF[] { new PointF(20, 18), new PointF(25, 25), new PointF(20, 24) };
                using (SolidBrush b = new SolidBrush(Color.FromArgb(239, 68, 68))) g.FillPolygon(b, finRight);
                PointF[] flameOuter = new PointF[] { new PointF(14, 24), new PointF(16, 29), new PointF(18, 24) };
                using (SolidBrush b = new SolidBrush(Color.FromArgb(251, 191, 36))) g.FillPolygon(b, flameOuter);
                PointF[] flameInner = new PointF[] { new PointF(15, 24), new PointF(16, 27), new PointF(17, 24) };
                using (SolidBrush b = new SolidBrush(Color.FromArgb(249, 115, 22))) g.FillPolygon(b, flameInner);
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }
}
