// Stand-in for the EZTwain library and the TWAIN scanner behind it, which can't be had on this
// machine (a Windows DLL and a device). It has only the members that the program calls. Its
// sources are the sub-folders of the folder that TWAIN_SOURCES names, and the image files in a
// source's folder, in name order, are its pages. It grants and checks no licence.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace RocketScanService
{
    public static class EZTwain
    {
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };

        private static List<string> _sourceNames = new List<string>();
        private static int _nextSourceName;
        private static IntPtr _sourceNamePtr = IntPtr.Zero;
        private static string[] _pages;
        private static int _nextPage;
        private static int _dpi = 300;
        private static int _pixelType = 2;
        private static bool _autoFeed;
        private static string _multipagePath;
        private static List<string> _multipageFiles;

        public static void TWAIN_ApplicationLicense(string licensee, int key) { }
        public static void TWAIN_SetPaperSize(int paperSize) { }
        public static void TWAIN_SetAutoScan(int autoScan) { }
        public static void TWAIN_SetXferCount(int count) { }
        public static void TWAIN_EnableDuplex(int duplex) { }
        public static void TWAIN_SetHideUI(int hide) { }
        public static void TWAIN_SetMultiTransfer(int multi) { }

        public static void TWAIN_SetResolution(int dpi) { _dpi = dpi; }
        public static void TWAIN_SetPixelType(int pixelType) { _pixelType = pixelType; }
        public static void TWAIN_SetAutoFeed(int autoFeed) { _autoFeed = autoFeed != 0; }

        private static string SourcesFolder
        {
            get { return Environment.GetEnvironmentVariable("TWAIN_SOURCES"); }
        }

        private static List<string> ListSources()
        {
            string folder = SourcesFolder;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return new List<string>();
            return Directory.GetDirectories(folder).Select(d => Path.GetFileName(d))
                .OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// The pointer stays valid until the next call of either source-name function.
        /// </summary>
        private static IntPtr SourceNamePointer(string name)
        {
            if (_sourceNamePtr != IntPtr.Zero) Marshal.FreeHGlobal(_sourceNamePtr);
            _sourceNamePtr = name == null ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(name);
            return _sourceNamePtr;
        }

        public static IntPtr TWAIN_GetSourceList()
        {
            _sourceNames = ListSources();
            _nextSourceName = 0;
            return TWAIN_GetNextSourceName();
        }

        public static IntPtr TWAIN_GetNextSourceName()
        {
            string name = _nextSourceName < _sourceNames.Count ? _sourceNames[_nextSourceName++] : null;
            return SourceNamePointer(name);
        }

        public static int TWAIN_OpenSource(string name)
        {
            if (!ListSources().Contains(name)) return 0;
            _pages = Directory.GetFiles(Path.Combine(SourcesFolder, name))
                .Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLower()))
                .OrderBy(f => f, StringComparer.Ordinal).ToArray();
            _nextPage = 0;
            return 1;
        }

        public static int TWAIN_OpenDefaultSource()
        {
            List<string> sources = ListSources();
            return sources.Count == 0 ? 0 : TWAIN_OpenSource(sources[0]);
        }

        public static void TWAIN_CloseSource() { _pages = null; }

        /// <summary>
        /// The feeder hands out each page in turn, the flatbed only the first.
        /// </summary>
        public static IntPtr TWAIN_Acquire(IntPtr hwnd)
        {
            if (_pages == null || _nextPage >= (_autoFeed ? _pages.Length : Math.Min(1, _pages.Length)))
                return IntPtr.Zero;
            Bitmap page;
            using (var file = new Bitmap(_pages[_nextPage++]))
                page = new Bitmap(file);
            page.SetResolution(_dpi, _dpi);
            return GCHandle.ToIntPtr(GCHandle.Alloc(page));
        }

        public static void TWAIN_DIB_WriteToFilename(IntPtr handle, string path)
        {
            ((Bitmap)GCHandle.FromIntPtr(handle).Target).Save(path, ImageFormat.Png);
        }

        public static void TWAIN_FreeNative(IntPtr handle)
        {
            GCHandle gc = GCHandle.FromIntPtr(handle);
            ((Bitmap)gc.Target).Dispose();
            gc.Free();
        }

        public static void TWAIN_BeginMultipageFile(string path)
        {
            _multipagePath = path;
            _multipageFiles = new List<string>();
        }

        public static void TWAIN_DibWritePage(IntPtr handle)
        {
            string pageFile = Path.Combine(Path.GetTempPath(), String.Format("eztwain_page_{0}.png", Guid.NewGuid()));
            TWAIN_DIB_WriteToFilename(handle, pageFile);
            _multipageFiles.Add(pageFile);
        }

        /// <summary>
        /// Pixel type 0 writes black and white, 1 grayscale and 2 colour.
        /// </summary>
        public static void TWAIN_EndMultipageFile()
        {
            string colorMode = _pixelType == 0 ? "bw" : _pixelType == 1 ? "grayscale" : "color";
            File.WriteAllBytes(_multipagePath, ImagePdf.FromImages(_multipageFiles, _dpi, colorMode));
            foreach (string f in _multipageFiles) File.Delete(f);
        }
    }
}
