using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using Xunit;

// The tests share environment variables and EZTwain's state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RocketScanService.Tests
{
    /// <summary>
    /// A temp folder that settings, Documents, the Desktop and the TWAIN sources point at, with two
    /// sources: Alpha (two pages) and Beta (three pages).
    /// </summary>
    public class TestEnv : IDisposable
    {
        public string Root { get; private set; }
        public string Desktop { get { return Path.Combine(Root, "Desktop"); } }
        public string WatchFolder { get { return Path.Combine(Root, "watch"); } }
        public string SettingsPath { get { return Path.Combine(Root, "config", "RocketScanService", "settings.json"); } }
        private ScanServer _server;
        private int _port;

        public TestEnv()
        {
            Root = Path.Combine(Path.GetTempPath(), "rss_test_" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("HOME", Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Desktop);
            Environment.SetEnvironmentVariable("TWAIN_SOURCES", Path.Combine(Root, "sources"));
            Directory.CreateDirectory(Desktop);
            MakeSource("Alpha", 2, 20, 30);
            MakeSource("Beta", 3, 24, 32);
        }

        private void MakeSource(string name, int pages, int width, int height)
        {
            string folder = Path.Combine(Root, "sources", name);
            Directory.CreateDirectory(folder);
            for (int i = 0; i < pages; i++)
            {
                using (var bmp = new Bitmap(width, height))
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.LightBlue);
                    bmp.Save(Path.Combine(folder, String.Format("page{0}.png", i)));
                }
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public ScanServer Serve(ScanConfig config)
        {
            _port = FreePort();
            _server = new ScanServer(config, _port);
            _server.Start();
            return _server;
        }

        public HttpWebResponse Send(string method, string path)
        {
            var req = (HttpWebRequest)WebRequest.Create(String.Format("http://localhost:{0}{1}", _port, path));
            req.Method = method;
            req.Timeout = 60000;
            try { return (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { return (HttpWebResponse)ex.Response; }
        }

        public string Get(string path, int expectedStatus = 200)
        {
            using (var resp = Send("GET", path))
            using (var reader = new StreamReader(resp.GetResponseStream()))
            {
                Assert.Equal(expectedStatus, (int)resp.StatusCode);
                Assert.Equal("application/json", resp.ContentType);
                return reader.ReadToEnd();
            }
        }

        public Dictionary<string, object> GetJson(string path, int expectedStatus = 200)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                .Deserialize<Dictionary<string, object>>(Get(path, expectedStatus));
        }

        public void Dispose()
        {
            if (_server != null) _server.Dispose();
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
