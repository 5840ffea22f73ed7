/*
 * Builds a PDF 1.4 file in memory with one page per image file. Each page is sized so its image
 * prints at the given dpi. FromImages writes a catalog and a page tree, then three objects for
 * each image: a page, an image XObject and a content stream. It records each object's byte offset
 * as it goes, so the cross-reference table and trailer written at the end point to the right
 * places. Bilevel and gray pages get their pixels from ToBits and Zlib; every other mode uses
 * ToJpeg.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace RocketScanService
{
    public static class ImagePdf
    {
        public static byte[] FromImages(IList<string> imageFiles, int dpi, string colorMode)
        {
            // A zero or negative dpi falls back to 150, which also keeps the point-size division
            // below from dividing by zero.
            if (dpi <= 0) dpi = 150;
            // Matching is case-insensitive, and a null mode becomes empty, which falls through to
            // the colour JPEG branch.
            string mode = (colorMode ?? "").ToLower();
            var ms = new MemoryStream();
            // Byte offsets of objects 1, 2, 3 and so on, in object-number order. The xref table is
            // written from this list in that order, so each Add must come just before its object
            // is written.
            List<long> offsets = new List<long>();

            // Writes ASCII text to the stream. Every structural part of the file is ASCII, so the
            // stream position is also the byte offset that the xref table needs.
            Action<string> w = delegate(string s)
            {
                byte[] b = Encoding.ASCII.GetBytes(s);
                ms.Write(b, 0, b.Length);
            };

            int count = imageFiles.Count;
            w("%PDF-1.4\n");

            StringBuilder kids = new StringBuilder();
            // Each page owns three consecutive object numbers starting at 3: page, image, content.
            // With two images, Kids becomes "3 0 R 6 0 R"; with none, the tree is written with an
            // empty Kids array and Count 0.
            for (int i = 0; i < count; i++) kids.AppendFormat("{0} 0 R ", 3 + i * 3);

            offsets.Add(ms.Position);
            w("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            offsets.Add(ms.Position);
            w(string.Format("2 0 obj\n<< /Type /Pages /Kids [{0}] /Count {1} >>\nendobj\n", kids.ToString().Trim(), count));

            for (int i = 0; i < count; i++)
            {
                int pageObj = 3 + i * 3;
                int imgObj = pageObj + 1;
                int contentObj = pageObj + 2;

                byte[] imgData;
                string imgColorSpace;
                string imgFilter;
                int bits;
                int wpx, hpx;
                // The bitmap is disposed at the end of this block; only its size and the encoded
                // bytes are used afterwards.
                using (Bitmap src = new Bitmap(imageFiles[i]))
                {
                    wpx = src.Width;
                    hpx = src.Height;
                    if (mode == "bw")
                    {
                        // One bit per pixel, Flate-compressed inside a zlib wrapper as the
                        // FlateDecode filter expects.
                        imgData = Zlib(ToBits(src, 1));
                        imgColorSpace = "/DeviceGray";
                        bits = 1;
                        imgFilter = "/FlateDecode";
                    }
                    else if (mode == "grayscale" || mode == "gray")
                    {
                        imgData = Zlib(ToBits(src, 8));
                        imgColorSpace = "/DeviceGray";
                        bits = 8;
                        imgFilter = "/FlateDecode";
                    }
                    else
                    {
                        imgData = ToJpeg(src, 85L);
                        imgColorSpace = "/DeviceRGB";
                        bits = 8;
                        imgFilter = "/DCTDecode";
                    }
                }
                // PDF user space has 72 units per inch, so a 1275 pixel wide scan at 150 dpi gives
                // 1275 * 72 / 150 = 612 points, 8.5 inches.
                double pw = wpx * 72.0 / dpi;
                double ph = hpx * 72.0 / dpi;
                // Invariant culture keeps the decimal separator a dot whatever the machine locale;
                // at most two decimals are kept.
                string pws = pw.ToString("0.##", CultureInfo.InvariantCulture);
                string phs = ph.ToString("0.##", CultureInfo.InvariantCulture);

                offsets.Add(ms.Position);
                w(string.Format(
                    "{0} 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {1} {2}] /Resources << /XObject << /Im0 {3} 0 R >> >> /Contents {4} 0 R >>\nendobj\n",
                    pageObj, pws, phs, imgObj, contentObj));

                offsets.Add(ms.Position);
                w(string.Format(
                    "{0} 0 obj\n<< /Type /XObject /Subtype /Image /Width {1} /Height {2} /ColorSpace {3} /BitsPerComponent {4} /Filter {5} /Length {6} >>\nstream\n",
                    imgObj, wpx, hpx, imgColorSpace, bits, imgFilter, imgData.Length));
                ms.Write(imgData, 0, imgData.Length);
                w("\nendstream\nendobj\n");

                // The image is drawn into the unit square, so scaling by the page width and height
                // makes it fill the MediaBox exactly.
                string content = string.Format("q {0} 0 0 {1} 0 0 cm /Im0 Do Q", pws, phs);
                offsets.Add(ms.Position);
                // content.Length counts characters, which equals bytes because the string is
                // ASCII.
                w(string.Format("{0} 0 obj\n<< /Length {1} >>\nstream\n{2}\nendstream\nendobj\n", contentObj, content.Length, content));
            }

            long xref = ms.Position;
            // The table starts at object 0, the fixed free entry, so it holds one more entry than
            // there are offsets.
            w(string.Format("xref\n0 {0}\n0000000000 65535 f \n", offsets.Count + 1));
            // Each entry is exactly 20 bytes: a 10-digit zero-padded offset, generation 00000, the
            // letter n, a space and a newline.
            foreach (long o in offsets) w(string.Format("{0:D10} 00000 n \n", o));
            // startxref gives the byte offset of the xref keyword, recorded just before it was
            // written.
            w(string.Format("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", offsets.Count + 1, xref));
            return ms.ToArray();
        }

        /// <summary>
        /// Returns packed gray rows, top row first, at 1 or 8 bits per pixel.
        /// </summary>
        private static byte[] ToBits(Bitmap src, int bits)
        {
            int w = src.Width, h = src.Height;
            // Redrawing into a 24bpp bitmap gives one known pixel layout whatever the source
            // format.
            using (var rgb = new Bitmap(w, h, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(rgb))
                    g.DrawImage(src, 0, 0, w, h);
                BitmapData data = rgb.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    // Stride can exceed w * 3 because GDI+ pads rows to four bytes. For example,
                    // 10 pixels take 30 bytes but have a stride of 32, so rows are addressed by
                    // stride.
                    int stride = data.Stride;
                    byte[] px = new byte[stride * h];
                    Marshal.Copy(data.Scan0, px, 0, px.Length);
                    // At 1 bit, each row is padded to whole bytes: 10 pixels need (10 + 7) / 8 = 2
                    // bytes.
                    int rowBytes = bits == 1 ? (w + 7) / 8 : w;
                    byte[] outRows = new byte[rowBytes * h];
                    for (int y = 0; y < h; y++)
                    {
                        int srcRow = y * stride;
                        int dstRow = y * rowBytes;
                        for (int x = 0; x < w; x++)
                        {
                            int i = srcRow + x * 3;
                            // GDI+ stores 24bpp pixels as blue, green, red. The weights 29, 150
                            // and 77 sum to 256 and approximate the usual luminance mix, so white
                            // gives 255 and pure red gives 255 * 77 >> 8 = 76.
                            int gray = (px[i] * 29 + px[i + 1] * 150 + px[i + 2] * 77) >> 8;
                            if (bits == 1)
                            {
                                // Pixels at 128 or brighter set a 1 bit, which DeviceGray reads as
                                // white. Bits fill from the high end, so x = 10 sets mask 0x20 in
                                // byte 1. Darker pixels stay 0 because the array starts zeroed.
                                if (gray >= 128) outRows[dstRow + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                            }
                            else
                            {
                                outRows[dstRow + x] = (byte)gray;
                            }
                        }
                    }
                    return outRows;
                }
                finally
                {
                    // Unlocking in finally releases the bitmap data even if the loop throws.
                    rgb.UnlockBits(data);
                }
            }
        }

        private static byte[] ToJpeg(Bitmap bmp, long quality)
        {
            ImageCodecInfo jpeg = null;
            // The last encoder whose format matches JPEG is the one kept.
            foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
                if (c.FormatID == ImageFormat.Jpeg.Guid) jpeg = c;
            var ep = new EncoderParameters(1);
            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            // The source is redrawn into 24bpp RGB so the encoder receives a plain colour bitmap.
            using (var rgb = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb))
            using (var ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(rgb))
                    g.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height);
                rgb.Save(ms, jpeg, ep);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Wraps raw deflate output in the zlib format: a two-byte header, the DeflateStream data,
        /// then a big-endian Adler-32 checksum of the uncompressed bytes.
        /// </summary>
        private static byte[] Zlib(byte[] data)
        {
            var ms = new MemoryStream();
            ms.WriteByte(0x78);
            ms.WriteByte(0x9C);
            // leaveOpen keeps ms usable after the DeflateStream is disposed. Disposing it flushes
            // the final block, so the checksum must be written after this using ends.
            using (var ds = new DeflateStream(ms, CompressionMode.Compress, true))
                ds.Write(data, 0, data.Length);
            // Adler-32: a starts at 1 and b at 0, both kept modulo 65521. For the single byte 1, a
            // = 2 and b = 2, giving 0x00020002.
            uint a = 1, b = 0;
            foreach (byte x in data)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            uint adler = (b << 16) | a;
            ms.WriteByte((byte)(adler >> 24)); ms.WriteByte((byte)(adler >> 16));
            ms.WriteByte((byte)(adler >> 8)); ms.WriteByte((byte)adler);
            return ms.ToArray();
        }
    }
}
