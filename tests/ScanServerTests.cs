using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RocketScanService.Tests
{
    public class ScanServerTests
    {
        private static byte[] Data(Dictionary<string, object> answer)
        {
            return Convert.FromBase64String((string)answer["data"]);
        }

        /// <summary>
        /// Sends the request, drops the file into the watch folder once the server is waiting, and
        /// returns the answer. With a temp name the file is written as a scanner that renames it
        /// once complete: held open while half of it is written, then renamed.
        /// </summary>
        private static Dictionary<string, object> ScanWithDrop(TestEnv env, string path, string fileName, byte[] content, string tempName = null)
        {
            var answer = Task.Run(() => env.GetJson(path));
            Thread.Sleep(1500);
            string file = Path.Combine(env.WatchFolder, tempName ?? fileName);
            using (var stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                stream.Write(content, 0, content.Length / 2);
                stream.Flush();
                if (tempName != null) Thread.Sleep(500);
                stream.Write(content, content.Length / 2, content.Length - content.Length / 2);
            }
            if (tempName != null) File.Move(file, Path.Combine(env.WatchFolder, fileName));
            return answer.Result;
        }

        private static byte[] ThreePagePdf(TestEnv env)
        {
            string page = Path.Combine(env.Root, "sources", "Alpha", "page0.png");
            return ImagePdf.FromImages(new[] { page, page, page }, 100, "color");
        }

        [Fact]
        public void StatusAndSettingsAnswerTheCurrentSettings()
        {
            using (var env = new TestEnv())
            {
                var server = env.Serve(new ScanConfig { Scanner = "Alpha", Dpi = 200, Duplex = true });
                var status = env.GetJson("/status");
                Assert.Equal("ok", status["status"]);
                Assert.Equal("twain", status["backend"]);
                Assert.Equal("Alpha", status["scanner"]);
                Assert.Equal(200, status["dpi"]);
                Assert.Equal(true, status["duplex"]);
                Assert.Equal(env.Get("/status"), env.Get("/settings/"));

                server.ReloadConfig(new ScanConfig { Backend = "folder", WatchFolder = env.WatchFolder, ColorMode = "bw" });
                status = env.GetJson("/STATUS");
                Assert.Equal("folder", status["backend"]);
                Assert.Equal("Folder Watch: " + env.WatchFolder, status["scanner"]);
                Assert.Equal("bw", status["colorMode"]);
            }
        }

        [Fact]
        public void ScannersListsTwainSourcesAndTheSelection()
        {
            using (var env = new TestEnv())
            {
                env.Serve(new ScanConfig { Scanner = "Beta" });
                var answer = env.GetJson("/scanners");
                Assert.Equal(new object[] { "[TWAIN] Alpha", "[TWAIN] Beta" }, (IEnumerable)answer["scanners"]);
                Assert.Equal("Beta", answer["selected"]);
                Assert.Equal("twain", answer["backend"]);
            }
        }

        [Fact]
        public void ScanFromFolderReturnsTheDroppedFileAndDeletesIt()
        {
            using (var env = new TestEnv())
            {
                env.Serve(new ScanConfig { Backend = "folder", WatchFolder = env.WatchFolder });
                Directory.CreateDirectory(env.WatchFolder);
                File.WriteAllText(Path.Combine(env.WatchFolder, "old.png"), "there before the scan");
                byte[] pdf = ThreePagePdf(env);

                var answer = ScanWithDrop(env, "/scan", "scan.PDF", pdf);

                Assert.Equal(true, answer["success"]);
                Assert.Equal("application/pdf", answer["mimeType"]);
                Assert.Equal("pdf", answer["format"]);
                Assert.Equal(pdf, Data(answer));
                Assert.Equal(new[] { Path.Combine(env.WatchFolder, "old.png") }, Directory.GetFiles(env.WatchFolder));

                // A temp file that the scanner renames is returned by its final name.
                answer = ScanWithDrop(env, "/scan", "scan.pdf", pdf, "0001.tmp");
                Assert.Equal(pdf, Data(answer));
                Assert.Equal(new[] { Path.Combine(env.WatchFolder, "old.png") }, Directory.GetFiles(env.WatchFolder));
            }
        }

        [Fact]
        public void ScanFromTwainAcquiresOnePageAsPng()
        {
            using (var env = new TestEnv())
            {
                env.Serve(new ScanConfig { Scanner = "Beta" });
                var answer = env.GetJson("/scan");
                Assert.Equal("image/png", answer["mimeType"]);
                using (var image = new Bitmap(new MemoryStream(Data(answer))))
                {
                    Assert.Equal(new Size(24, 32), image.Size);
                }
            }
        }

        [Fact]
        public void ScanMultipageFromFolderCountsThePagesOfTheDroppedPdf()
        {
            using (var env = new TestEnv())
            {
                env.Serve(new ScanConfig { Backend = "folder", WatchFolder = env.WatchFolder });
                byte[] pdf = ThreePagePdf(env);

                var answer = ScanWithDrop(env, "/scan-multipage", "batch.pdf", pdf);

                Assert.Equal(3, answer["pages"]);
                Assert.Equal("application/pdf", answer["mimeType"]);
                Assert.Equal(pdf, Data(answer));
                Assert.Empty(Directory.GetFiles(env.WatchFolder));

                // The temp name of a renamed file is not part of the batch.
                answer = ScanWithDrop(env, "/scan-multipage", "batch.pdf", pdf, "0001.tmp");
                Assert.Equal(pdf, Data(answer));
                Assert.Empty(Directory.GetFiles(env.WatchFolder));
            }
        }

        [Fact]
        public void ScanMultipageFromTwainJoinsEveryFeederPageButOneFlatbedPage()
        {
            using (var env = new TestEnv())
            {
                var server = env.Serve(new ScanConfig { Scanner = "Beta", PaperSource = "feeder", ColorMode = "gray" });
                var answer = env.GetJson("/scan-multipage");
                byte[] pdf = Data(answer);
                Assert.Equal(3, answer["pages"]);
                Assert.Equal(3, PdfPages.Count(pdf));
                Assert.Contains("/ColorSpace /DeviceGray /BitsPerComponent 8", Encoding.ASCII.GetString(pdf));

                server.ReloadConfig(new ScanConfig { Scanner = "Beta", PaperSource = "flatbed" });
                answer = env.GetJson("/scan-multipage");
                Assert.Equal(1, answer["pages"]);
                Assert.Contains("/DeviceRGB", Encoding.ASCII.GetString(Data(answer)));
            }
        }

        [Fact]
        public void FailedScansAnswer500WithTheError()
        {
            using (var env = new TestEnv())
            {
                var server = env.Serve(new ScanConfig { Scanner = "No Such Source" });
                Assert.StartsWith("No scanner configured.", (string)env.GetJson("/scan", 500)["error"]);
                Assert.StartsWith("No scanner configured.", (string)env.GetJson("/scan-multipage", 500)["error"]);

                Environment.SetEnvironmentVariable("TWAIN_SOURCES", null);
                server.ReloadConfig(new ScanConfig());
                Assert.StartsWith("No scanner configured.", (string)env.GetJson("/scan", 500)["error"]);

                server.ReloadConfig(new ScanConfig { Backend = "wia" });
                Assert.StartsWith("No WIA scanner configured.", (string)env.GetJson("/scan", 500)["error"]);
                Assert.StartsWith("No WIA scanner configured.", (string)env.GetJson("/scan-multipage", 500)["error"]);

                // WIA is COM, which Mono can't activate: the scan answers that error.
                server.ReloadConfig(new ScanConfig { Backend = "wia", WiaDeviceId = "device-1" });
                Assert.NotEmpty((string)env.GetJson("/scan", 500)["error"]);
                Assert.NotEmpty((string)env.GetJson("/scan-multipage", 500)["error"]);
            }
        }

        [Fact]
        public void OptionsAnswersCorsHeadersAndAnUnknownPathAnswers404()
        {
            using (var env = new TestEnv())
            {
                env.Serve(new ScanConfig());
                using (var resp = env.Send("OPTIONS", "/scan"))
                {
                    Assert.Equal(200, (int)resp.StatusCode);
                    Assert.Equal("*", resp.Headers["Access-Control-Allow-Origin"]);
                    Assert.Equal("GET, POST, OPTIONS", resp.Headers["Access-Control-Allow-Methods"]);
                    Assert.Equal("Content-Type", resp.Headers["Access-Control-Allow-Headers"]);
                }
                Assert.Equal("Not found", env.GetJson("/nothing", 404)["error"]);
            }
        }
    }
}
