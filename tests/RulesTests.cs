using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace RocketScanService.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ScanConfigSavesAndLoadsEveryFieldAndDefaultsWhatIsMissing()
        {
            using (var env = new TestEnv())
            {
                var missing = ScanConfig.Load();
                Assert.Equal("twain", missing.Backend);
                Assert.Equal(300, missing.Dpi);
                Assert.False(File.Exists(env.SettingsPath));

                new ScanConfig
                {
                    Backend = "wia", Scanner = "Quote \" and \\ back", WiaDeviceId = "{6BDD1FC6}\\0001", WiaDeviceName = "Flat",
                    WatchFolder = "/scans", Dpi = 600, ColorMode = "grayscale", PaperSource = "feeder", Duplex = true, PaperSize = "legal"
                }.Save();
                var loaded = ScanConfig.Load();
                Assert.Equal("wia", loaded.Backend);
                Assert.True(loaded.IsWia);
                Assert.Equal("Quote \" and \\ back", loaded.Scanner);
                Assert.Equal("{6BDD1FC6}\\0001", loaded.WiaDeviceId);
                Assert.Equal("Flat", loaded.WiaDeviceName);
                Assert.Equal("/scans", loaded.WatchFolder);
                Assert.Equal(600, loaded.Dpi);
                Assert.Equal("grayscale", loaded.ColorMode);
                Assert.Equal("feeder", loaded.PaperSource);
                Assert.True(loaded.Duplex);
                Assert.Equal("legal", loaded.PaperSize);

                // A file cut short keeps what it holds and defaults the rest.
                File.WriteAllText(env.SettingsPath, "{\n  \"backend\": \"FOLDER\",\n  \"dpi\": 1");
                loaded = ScanConfig.Load();
                Assert.True(loaded.IsFolder);
                Assert.Equal(1, loaded.Dpi);
                Assert.Equal("color", loaded.ColorMode);
                Assert.False(loaded.Duplex);
            }
        }

        [Fact]
        public void PdfPagesCountsFromPagesCountLeavesOrObjectStreams()
        {
            Assert.Equal(0, PdfPages.Count(new byte[0]));
            Assert.Equal(0, PdfPages.Count("/no/such/file.pdf"));

            string leaves = "%PDF-1.4\n1 0 obj << /Type /Page >> endobj\n2 0 obj << /Type /Page /Parent 3 0 R >> endobj\n"
                + "3 0 obj << /Type /Pages /Kids [1 0 R 2 0 R] >> endobj\n4 0 obj << /Type /PageLabels >> endobj\n";
            Assert.Equal(2, PdfPages.Count(Encoding.ASCII.GetBytes(leaves)));

            // The largest /Count wins, also when it is inside a compressed object stream.
            byte[] packed = Deflate("<< /Type /Pages /Kids [5 0 R] /Count 7 >>");
            var pdf = new MemoryStream();
            byte[] head = Encoding.ASCII.GetBytes(
                "%PDF-1.5\n1 0 obj << /Type /Pages /Count 2 >> endobj\n"
                + "2 0 obj << /Type /ObjStm /N 1 /First 0 /Filter /FlateDecode /Length " + packed.Length + " >>\nstream\n");
            pdf.Write(head, 0, head.Length);
            pdf.Write(packed, 0, packed.Length);
            byte[] tail = Encoding.ASCII.GetBytes("\nendstream\nendobj\n%%EOF\n");
            pdf.Write(tail, 0, tail.Length);
            Assert.Equal(7, PdfPages.Count(pdf.ToArray()));
        }

        private static byte[] Deflate(string text)
        {
            var ms = new MemoryStream();
            ms.WriteByte(0x78);
            ms.WriteByte(0x9C);
            using (var ds = new DeflateStream(ms, CompressionMode.Compress, true))
            {
                byte[] data = Encoding.ASCII.GetBytes(text);
                ds.Write(data, 0, data.Length);
            }
            return ms.ToArray();
        }

        private static byte[] Inflate(byte[] zlib)
        {
            using (var ds = new DeflateStream(new MemoryStream(zlib, 2, zlib.Length - 6), CompressionMode.Decompress))
            using (var outMs = new MemoryStream())
            {
                ds.CopyTo(outMs);
                return outMs.ToArray();
            }
        }

        /// <summary>
        /// The image stream of a one-page PDF from ImagePdf, and its dictionary.
        /// </summary>
        private static byte[] ImageStream(string colorMode, out string dictionary)
        {
            string file = Path.Combine(Path.GetTempPath(), "rss_test_" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                // Nine pixels, so a black and white row takes two bytes: white, black, white...
                using (var bmp = new Bitmap(9, 2))
                {
                    for (int x = 0; x < 9; x++)
                    {
                        bmp.SetPixel(x, 0, x % 2 == 0 ? Color.White : Color.Black);
                        bmp.SetPixel(x, 1, Color.FromArgb(255, 0, 0));
                    }
                    bmp.Save(file);
                }
                byte[] pdf = ImagePdf.FromImages(new[] { file }, 72, colorMode);
                string latin = Encoding.GetEncoding(28591).GetString(pdf);
                Assert.Equal(1, PdfPages.Count(pdf));
                Assert.Contains("/MediaBox [0 0 9 2]", latin);
                Match m = Regex.Match(latin, @"(<< /Type /XObject[^>]*/Length (\d+) >>)\nstream\n");
                dictionary = m.Groups[1].Value;
                return pdf.Skip(m.Index + m.Length).Take(int.Parse(m.Groups[2].Value)).ToArray();
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ImagePdfWritesColourGrayAndBlackAndWhitePages()
        {
            string dictionary;
            byte[] jpeg = ImageStream("color", out dictionary);
            Assert.Contains("/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode", dictionary);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));

            byte[] gray = Inflate(ImageStream("Grayscale", out dictionary));
            Assert.Contains("/Width 9 /Height 2 /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode", dictionary);
            Assert.Equal(new byte[] { 255, 0, 255, 0, 255, 0, 255, 0, 255, 76, 76, 76, 76, 76, 76, 76, 76, 76 }, gray);

            byte[] bw = Inflate(ImageStream("bw", out dictionary));
            Assert.Contains("/ColorSpace /DeviceGray /BitsPerComponent 1", dictionary);
            Assert.Equal(new byte[] { 0xAA, 0x80, 0x00, 0x00 }, bw);
        }
    }
}
