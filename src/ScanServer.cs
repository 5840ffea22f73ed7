using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RocketScanService
{
    public class ScanServer : IDisposable
    {
        private HttpListener _listener;
        private CancellationTokenSource _cts;
        private int _port;
        private ScanConfig _config;

        public int Port { get { return _port; } }
        public event Action<string> OnLog;

        /// <summary>
        /// Both host names are registered so the service answers whichever one a client uses;
        /// listening only begins with Start.
        /// </summary>
        public ScanServer(ScanConfig config, int port = 8285)
        {
            _config = config;
            _port = port;
            _cts = new CancellationTokenSource();
            _listener = new HttpListener();
            _listener.Prefixes.Add(String.Format("http://localhost:{0}/", _port));
            _listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", _port));
        }

        /// <summary>
        /// Replaces the settings reference; requests already running keep the reference they read.
        /// </summary>
        public void ReloadConfig(ScanConfig config) { _config = config; }

        public void Start()
        {
            _listener.Start();
            Log(String.Format("Scanner service listening on port {0}", _port));
            // The loop runs on the thread pool, so Start returns as soon as the listener is open.
            Task.Run(() => ListenLoop());
        }

        public void Stop()
        {
            // Cancelling before stopping the listener means the resulting GetContextAsync failure
            // is seen as a shutdown. The loop then ends quietly instead of logging it.
            _cts.Cancel();
            _listener.Stop();
        }

        public void Dispose()
        {
            Stop();
            _listener.Close();
        }

        private void Log(string msg)
        {
            // Subscribers are called on whichever pool or worker thread logs.
            if (OnLog != null) OnLog(msg);
        }

        private async Task ListenLoop()
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    var ctx = await _listener.GetContextAsync();
                    // The handler task is not awaited, so the loop goes straight back to accepting
                    // and requests are served concurrently.
                    Task.Run(() => HandleRequest(ctx));
                }
                catch (Exception ex)
                {
                    if (_cts.IsCancellationRequested) break;
                    Log(String.Format("Listener error: {0}", ex.Message));
                }
            }
        }

        private void HandleRequest(HttpListenerContext ctx)
        {
            var resp = ctx.Response;
            // CORS headers go on every response, including preflight, so browser pages from any
            // origin can call the service.
            resp.Headers.Add("Access-Control-Allow-Origin", "*");
            resp.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            resp.Headers.Add("Access-Control-Allow-Headers", "Content-Type");

            // Preflight requests get an empty 200 with no routing.
            if (ctx.Request.HttpMethod == "OPTIONS")
            {
                resp.StatusCode = 200;
                resp.Close();
                return;
            }

            try
            {
                // Paths are matched case-insensitively without trailing slashes: /Scan/ becomes
                // /scan, and / becomes empty and gets a 404.
                string path = ctx.Request.Url.AbsolutePath.ToLower().TrimEnd('/');
                Log(String.Format("{0} {1}", ctx.Request.HttpMethod, path));

                switch (path)
                {
                    case "/status":
                        HandleStatus(resp);
                        break;
                    case "/scanners":
                        HandleListScanners(resp);
                        break;
                    case "/scan":
                        HandleScan(ctx);
                        break;
                    case "/scan-multipage":
                        HandleScanMultipage(ctx);
                        break;
                    // /settings returns the same body as /status.
                    case "/settings":
                        HandleStatus(resp);
                        break;
                    default:
                        resp.StatusCode = 404;
                        SendJson(resp, "{\"error\":\"Not found\"}");
                        break;
                }
            }
            catch (Exception ex)
            {
                Log(String.Format("Error: {0}", ex.Message));
                resp.StatusCode = 500;
                // The exception text is escaped so quotes or newlines in it cannot break the JSON.
                SendJson(resp, String.Format("{{\"error\":\"{0}\"}}", JsonEscape(ex.Message)));
            }
        }

        private void HandleStatus(HttpListenerResponse resp)
        {
            var c = _config;
            // Built by hand with string.Format, so literal braces are doubled and string values go
            // through JsonEscape. dpi and duplex are written as a bare number and a bare boolean.
            SendJson(resp, String.Format(
                "{{\"status\":\"ok\",\"version\":\"{7}\",\"backend\":\"{0}\",\"scanner\":\"{1}\",\"dpi\":{2},\"colorMode\":\"{3}\",\"paperSource\":\"{4}\",\"duplex\":{5},\"paperSize\":\"{6}\"}}",
                JsonEscape(c.Backend), JsonEscape(c.GetScannerDisplayName()), c.Dpi, JsonEscape(c.ColorMode),
                JsonEscape(c.PaperSource), c.Duplex ? "true" : "false", JsonEscape(c.PaperSize),
                TrayApp.VERSION));
        }

        private void HandleListScanners(HttpListenerResponse resp)
        {
            var scanners = new List<string>();

            // TWAIN source enumeration runs on a separate STA thread. Any exception there is
            // swallowed, which leaves only the WIA devices in the list.
            var twainThread = new Thread(delegate()
            {
                try
                {
                    IntPtr ptr = EZTwain.TWAIN_GetSourceList();
                    if (ptr != IntPtr.Zero)
                    {
                        string name = Marshal.PtrToStringAnsi(ptr);
                        // GetSourceList yields the first source name and GetNextSourceName each
                        // following one; the walk ends at a null pointer or an empty name.
                        while (!string.IsNullOrEmpty(name))
                        {
                            scanners.Add("[TWAIN] " + name);
                            ptr = EZTwain.TWAIN_GetNextSourceName();
                            name = ptr != IntPtr.Zero ? Marshal.PtrToStringAnsi(ptr) : null;
                        }
                    }
                }
                catch { }
            });
            twainThread.SetApartmentState(ApartmentState.STA);
            twainThread.Start();
            // Waits at most 5 seconds for TWAIN before going on to WIA.
            twainThread.Join(5000);

            var wiaDevices = WiaScanner.ListDevices();
            foreach (var d in wiaDevices)
            {
                scanners.Add("[WIA] " + d.Name);
            }

            var sb = new StringBuilder();
            sb.Append("{\"scanners\":[");
            for (int i = 0; i < scanners.Count; i++)
            {
                if (i > 0) sb.Append(",");
                // Entries carry a [TWAIN] or [WIA] prefix so a client can tell which backend each
                // came from.
                sb.AppendFormat("\"{0}\"", JsonEscape(scanners[i]));
            }
            sb.AppendFormat("],\"selected\":\"{0}\",\"backend\":\"{1}\"}}",
                JsonEscape(_config.GetScannerDisplayName()),
                JsonEscape(_config.Backend));
            SendJson(resp, sb.ToString());
        }

        private void HandleScan(HttpListenerContext ctx)
        {
            var c = _config;
            Log(String.Format("Scanning ({0}): {1}dpi, {2}", c.Backend, c.Dpi, c.ColorMode));

            // A GUID in the name keeps concurrent scans from sharing a temp file.
            string tempFile = Path.Combine(Path.GetTempPath(), String.Format("rscan_{0}.png", Guid.NewGuid()));
            string base64 = null;
            string error = null;
            // PNG is the default label; only the folder backend changes it, based on the found
            // file's extension.
            string mime = "image/png";
            string format = "png";

            if (c.IsFolder)
            {
                try
                {
                    string folder = FolderWatchScanner.GetWatchFolder(c);
                    Log(String.Format("Waiting for scan file in {0}...", folder));
                    // Waits up to 120000 ms, two minutes, for a file to appear; null means none
                    // came.
                    string found = FolderWatchScanner.WaitForFile(folder, 120000);
                    if (found == null)
                    {
                        error = "Timed out waiting for scan. Press the Scan button on your scanner.";
                    }
                    else
                    {
                        var fileData = File.ReadAllBytes(found);
                        base64 = Convert.ToBase64String(fileData);
                        string extension = Path.GetExtension(found).ToLower();
                        // The extension check is case-insensitive; any other extension keeps the
                        // PNG labels.
                        if (extension == ".pdf") { mime = "application/pdf"; format = "pdf"; }
                        else if (extension == ".jpg" || extension == ".jpeg") { mime = "image/jpeg"; format = "jpeg"; }
                        else if (extension == ".tif" || extension == ".tiff") { mime = "image/tiff"; format = "tiff"; }
                        // The file is removed only after its bytes have been read into memory.
                        FolderWatchScanner.CleanupFiles(new[] { found });
                    }
                }
                catch (Exception ex) { error = ex.Message; }
            }
            else if (c.IsWia)
            {
                try
                {
                    // Without a device ID no scan is attempted.
                    if (string.IsNullOrEmpty(c.WiaDeviceId))
                    {
                        error = "No WIA scanner configured. Please open BrasaTix Scanner settings.";
                    }
                    else
                    {
                        WiaScanner.ScanToFile(c.WiaDeviceId, tempFile, c);
                        var imgData = File.ReadAllBytes(tempFile);
                        base64 = Convert.ToBase64String(imgData);
                    }
                }
                catch (Exception ex) { error = ex.Message; }
            }
            else
            {
                // TWAIN calls run on a dedicated STA thread. error and base64 are captured
                // variables that the thread sets and this method reads after Join.
                var twainThread = new Thread(delegate()
                {
                    try
                    {
                        // Settings are applied before the source is opened. OpenScanner returning
                        // 0 means no source could be opened.
                        c.ApplyToTwain();
                        if (c.OpenScanner() == 0)
                        {
                            error = "No scanner configured. Please open BrasaTix Scanner settings to select a scanner.";
                            return;
                        }

                        IntPtr handle = EZTwain.TWAIN_Acquire(IntPtr.Zero);
                        if (handle != IntPtr.Zero)
                        {
                            // The acquired native image is written to the temp file and freed
                            // before the file is read back.
                            EZTwain.TWAIN_DIB_WriteToFilename(handle, tempFile);
                            EZTwain.TWAIN_FreeNative(handle);
                            byte[] data = File.ReadAllBytes(tempFile);
                            base64 = Convert.ToBase64String(data);
                        }
                        else
                        {
                            error = "No image acquired. Scanner may be busy or cancelled.";
                        }
                    }
                    catch (Exception ex) { error = ex.Message; }
                    finally { EZTwain.TWAIN_CloseSource(); }
                });
                twainThread.SetApartmentState(ApartmentState.STA);
                twainThread.Start();
                // Gives the scanner two minutes; on timeout the error is set and the request is
                // answered without the scan.
                if (!twainThread.Join(120000))
                    error = "Timed out waiting for the scanner.";
            }

            // The temp file is removed whichever backend ran; a failed delete is ignored.
            try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }

            // Any error takes precedence over data and is returned with status 500.
            if (error != null)
            {
                ctx.Response.StatusCode = 500;
                SendJson(ctx.Response, String.Format("{{\"error\":\"{0}\"}}", JsonEscape(error)));
                return;
            }

            // Base64 output contains only letters, digits, +, / and =, so it needs no JSON
            // escaping.
            SendJson(ctx.Response, String.Format("{{\"success\":true,\"data\":\"{0}\",\"mimeType\":\"{1}\",\"format\":\"{2}\"}}",
                base64, mime, format));
        }

        private void HandleScanMultipage(HttpListenerContext ctx)
        {
            var c = _config;
            Log(String.Format("Multi-page scan ({0}): {1}dpi, {2}", c.Backend, c.Dpi, c.ColorMode));

            string base64 = null;
            string error = null;
            int pageCount = 0;

            if (c.IsFolder)
            {
                try
                {
                    string folder = FolderWatchScanner.GetWatchFolder(c);
                    Log(String.Format("Waiting for multi-page scan files in {0}...", folder));
                    // Multi-page folder scans wait up to 300000 ms, five minutes. An empty array
                    // means nothing was found.
                    string[] found = FolderWatchScanner.WaitForFiles(folder, 300000);
                    if (found.Length == 0)
                    {
                        error = "Timed out waiting for scan. Press the Scan button on your scanner.";
                    }
                    else
                    {
                        // Only the first found file's bytes are sent, while every found file is
                        // cleaned up.
                        var fileData = File.ReadAllBytes(found[0]);
                        base64 = Convert.ToBase64String(fileData);
                        // The count comes from parsing the file with PdfPages and is never
                        // reported below 1.
                        pageCount = Math.Max(1, PdfPages.Count(fileData));
                        FolderWatchScanner.CleanupFiles(found);
                    }
                }
                catch (Exception ex) { error = ex.Message; }
            }
            else if (c.IsWia)
            {
                string tempDir = Path.Combine(Path.GetTempPath(), "rscan_" + Guid.NewGuid().ToString());
                try
                {
                    Directory.CreateDirectory(tempDir);
                    if (string.IsNullOrEmpty(c.WiaDeviceId))
                    {
                        error = "No WIA scanner configured. Please open BrasaTix Scanner settings.";
                    }
                    else
                    {
                        // The WIA scan returns how many pages it wrote. Files named page_0.png
                        // upward in tempDir are then read in order, so three pages give page_0 to
                        // page_2.
                        pageCount = WiaScanner.ScanMultipagePages(c.WiaDeviceId, tempDir, c);
                        if (pageCount > 0)
                        {
                            var imageFiles = new List<string>();
                            for (int i = 0; i < pageCount; i++)
                                imageFiles.Add(Path.Combine(tempDir, String.Format("page_{0}.png", i)));
                            // The pages are combined into one PDF, with the configured dpi setting
                            // page size and the colour mode choosing the encoding.
                            var pdf = ImagePdf.FromImages(imageFiles, c.Dpi, c.ColorMode);
                            base64 = Convert.ToBase64String(pdf);
                        }
                        else
                        {
                            error = "No pages scanned from feeder.";
                        }
                    }
                }
                catch (Exception ex) { error = ex.Message; }
                finally { try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { } }
            }
            else
            {
                string tempFile = Path.Combine(Path.GetTempPath(), String.Format("rscan_{0}.pdf", Guid.NewGuid()));
                var twainThread = new Thread(delegate()
                {
                    try
                    {
                        c.ApplyToTwain();
                        // Multiple transfers are enabled before the source is opened so the feeder
                        // can deliver more than one page.
                        EZTwain.TWAIN_SetMultiTransfer(1);
                        if (c.OpenScanner() == 0)
                        {
                            error = "No scanner configured. Please open BrasaTix Scanner settings to select a scanner.";
                            return;
                        }

                        // Begin and End bracket the page loop; each acquired image is appended to
                        // tempFile as a page.
                        EZTwain.TWAIN_BeginMultipageFile(tempFile);
                        IntPtr handle;
                        // Acquire returns a null handle when no further image comes, which ends
                        // the loop.
                        while ((handle = EZTwain.TWAIN_Acquire(IntPtr.Zero)) != IntPtr.Zero)
                        {
                            EZTwain.TWAIN_DibWritePage(handle);
                            EZTwain.TWAIN_FreeNative(handle);
                            pageCount++;
                        }
                        EZTwain.TWAIN_EndMultipageFile();

                        if (pageCount > 0)
                        {
                            var pdfData = File.ReadAllBytes(tempFile);
                            base64 = Convert.ToBase64String(pdfData);
                        }
                        else
                        {
                            error = "No pages scanned.";
                        }
                    }
                    catch (Exception ex) { error = ex.Message; }
                    finally { EZTwain.TWAIN_CloseSource(); }
                });
                twainThread.SetApartmentState(ApartmentState.STA);
                twainThread.Start();
                // Waits up to five minutes for the whole batch.
                if (!twainThread.Join(300000))
                    error = "Timed out waiting for the scanner.";

                try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
            }

            if (error != null)
            {
                ctx.Response.StatusCode = 500;
                SendJson(ctx.Response, String.Format("{{\"error\":\"{0}\"}}", JsonEscape(error)));
                return;
            }

            // The reply always labels the data as PDF and adds the page count.
            SendJson(ctx.Response, String.Format("{{\"success\":true,\"data\":\"{0}\",\"mimeType\":\"application/pdf\",\"format\":\"pdf\",\"pages\":{1}}}",
                base64, pageCount));
        }

        private void SendJson(HttpListenerResponse resp, string json)
        {
            // The length is set before writing, then Close ends the response; each routed request
            // finishes with one call here.
            resp.ContentType = "application/json";
            byte[] buf = Encoding.UTF8.GetBytes(json);
            resp.ContentLength64 = buf.Length;
            resp.OutputStream.Write(buf, 0, buf.Length);
            resp.Close();
        }

        private static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled first so the escapes added by later replacements are not
            // doubled again; for example, a"b becomes a\"b. Null or empty input gives an empty
            // string.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }
    }
}
