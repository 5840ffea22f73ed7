/*
 * Drives the Windows Image Acquisition scripting COM objects through late-bound dynamic calls to
 * list scanners and capture pages as PNG files. Each scan entry point creates a device manager,
 * connects to the device whose DeviceID matches, and sets the paper source with ConfigureDevice.
 * It then applies resolution, colour intent and page extents to the first item with ConfigureItem
 * and passes that item to TransferToPng. Feeder scans repeat the transfer until HasFeederPages
 * reports no ready paper or a later transfer throws. Property writes look up properties by ID and
 * ignore any that are absent or rejected, so unsupported settings keep the device's current
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace RocketScanService
{
    /// <summary>
    /// Stateless; every public method creates and releases its own COM objects, so calls share no
    /// state apart from the constants below.
    /// </summary>
    public static class WiaScanner
    {
        // WIA Constants
        private static readonly string WiaFormatPNG  = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";
        /// <summary>
        /// Format ID strings are compared case-insensitively against the item's Formats collection;
        /// BMP is the fallback transfer format when PNG is not listed.
        /// </summary>
        private static readonly string WiaFormatBMP  = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";
        private static readonly string WiaFormatJPEG = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
        private static readonly string WiaFormatTIFF = "{B96B3CB1-0728-11D3-9D7B-0000F81EF32E}";

        // WIA property IDs for document feeder and feeder detection
        private const int WIA_DPS_DOCUMENT_HANDLING_SELECT = 3088;
        /// <summary>
        /// Read by HasFeederPages, which tests only the FEED_READY bit of this status value.
        /// </summary>
        private const int WIA_DPS_DOCUMENT_HANDLING_STATUS = 3087;
        /// <summary>
        /// Same numeric ID as WIA_IPS_PAGES; the feeder scans write 1 through both constants, once
        /// on the device and once on the item.
        /// </summary>
        private const int WIA_DPS_PAGES = 3096;

        // WIA Item properties
        private const int WIA_IPS_CUR_INTENT = 6146;
        private const int WIA_IPS_XRES = 6147;
        private const int WIA_IPS_YRES = 6148;
        private const int WIA_IPS_XEXTENT = 6151;
        private const int WIA_IPS_YEXTENT = 6152;
        private const int WIA_IPS_PAGES = 3096;

        // Document handling constants
        private const int FEEDER = 1;
        private const int FLATBED = 2;
        /// <summary>
        /// These are bit flags, so a duplex feeder scan writes FEEDER | DUPLEX = 5, while flatbed
        /// is written alone as 2.
        /// </summary>
        private const int DUPLEX = 4;

        // Feeder ready flags
        private const int FEED_READY = 1;

        // WIA Color Intentions
        private const int WIA_INTENT_COLOR = 1;
        private const int WIA_INTENT_GRAYSCALE = 2;
        private const int WIA_INTENT_TEXT = 4;

        /// <summary>
        /// Returns only devices whose Type is 1, each named from property 7, or "" when that
        /// property is absent. Any exception is swallowed, and the list gathered so far is
        /// returned, which is empty if WIA is not registered.
        /// </summary>
        public static List<WiaDeviceInfo> ListDevices()
        {
            var devices = new List<WiaDeviceInfo>();
            try
            {
                var manager = Type.GetTypeFromProgID("WIA.DeviceManager");
                if (manager == null) return devices;

                dynamic deviceManager = Activator.CreateInstance(manager);
                foreach (dynamic info in deviceManager.DeviceInfos)
                {
                    if ((int)info.Type == 1) // WIA_DEVICE_TYPE_SCANNER
                    {
                        string id = info.DeviceID;
                        string name = "";
                        foreach (dynamic prop in info.Properties)
                        {
                            if ((int)prop.PropertyID == 7) // WIA_DIP_NAME
                            {
                                name = (string)prop.Value;
                                break;
                            }
                        }
                        devices.Add(new WiaDeviceInfo(id, name));
                    }
                }
                Marshal.ReleaseComObject(deviceManager);
            }
            catch { }

            return devices;
        }

        /// <summary>
        /// Single-page capture that returns the caller's outputPath unchanged. It throws when WIA
        /// is unavailable or no device matches, and lets transfer errors propagate after the
        /// finally block has released the COM objects.
        /// </summary>
        public static string ScanToFile(string deviceId, string outputPath, ScanConfig config)
        {
            var deviceType = Type.GetTypeFromProgID("WIA.DeviceManager");
            if (deviceType == null) throw new Exception("WIA is not available on this system.");

            dynamic deviceManager = Activator.CreateInstance(deviceType);
            object device = null;

            try
            {
                foreach (dynamic info in deviceManager.DeviceInfos)
                {
                    // Exact, case-sensitive comparison, so the ID must match what ListDevices
                    // reported.
                    if ((string)info.DeviceID == deviceId)
                    {
                        device = info.Connect();
                        break;
                    }
                }

                if (device == null) throw new Exception("Scanner not found. Check Settings and make sure the scanner is connected.");

                // Configure the device for scanning
                ConfigureDevice(device, config);

                // Take the first scan item
                dynamic dynamicDevice = device;
                // WIA collections are 1-based, so index 1 is the first scan item.
                dynamic item = dynamicDevice.Items[1];

                // Configure the item
                ConfigureItem(item, config);

                // Transfer as PNG if possible, otherwise convert later
                TransferToPng(item, outputPath);

                return outputPath;
            }
            finally
            {
                if (device != null) Marshal.ReleaseComObject(device);
                Marshal.ReleaseComObject(deviceManager);
            }
        }

        /// <summary>
        /// Scans all pages from a document feeder (multipage scan).
        /// Returns the path to the first page. Use ScanMultipagePages for all pages.
        /// </summary>
        public static string ScanMultipageToFile(string deviceId, string outputPath, ScanConfig config)
        {
            // Scans every feeder page into temporary files, copies only the first page to
            // outputPath, and deletes all the temporary files in finally, even on failure.
            var deviceType = Type.GetTypeFromProgID("WIA.DeviceManager");
            if (deviceType == null) throw new Exception("WIA is not available on this system.");

            dynamic deviceManager = Activator.CreateInstance(deviceType);
            object device = null;
            var pageFiles = new List<string>();

            try
            {
                foreach (dynamic info in deviceManager.DeviceInfos)
                {
                    if ((string)info.DeviceID == deviceId)
                    {
                        device = info.Connect();
                        break;
                    }
                }

                if (device == null) throw new Exception("Scanner not found. Check Settings and make sure the scanner is connected.");

                // Configure for feeder with 1 page (we'll loop to get all pages)
                ConfigureDevice(device, config);
                // Overrides whatever ConfigureDevice chose, so this path always uses the feeder
                // regardless of config.PaperSource.
                SetDeviceProperty(device, WIA_DPS_DOCUMENT_HANDLING_SELECT, FEEDER);
                // When duplex is set, the second write replaces the plain FEEDER value with 5.
                if (config.Duplex)
                    SetDeviceProperty(device, WIA_DPS_DOCUMENT_HANDLING_SELECT, FEEDER | DUPLEX);
                // Force feeder-only for multipage: set pages to 1 first
                SetDeviceProperty(device, WIA_DPS_PAGES, 1);

                dynamic dynamicDevice = device;
                dynamic item = dynamicDevice.Items[1];

                // Configure the item
                ConfigureItem(item, config);

                // One page per Transfer call; the loop below calls Transfer again for each further
                // sheet.
                SetItemProperty(item, WIA_IPS_PAGES, 1);

                // Loop pages
                int pageIndex = 0;
                bool hasMorePages = true;

                while (hasMorePages)
                {
                    // A failure ends the loop when its HResult is the one checked here or when at
                    // least one page is already saved. Any other error on the very first page is
                    // rethrown. For example, if page 1 succeeds and page 2 throws anything, one
                    // page is kept.
                    try
                    {
                        // The page index plus a new GUID keeps the temp names unique across
                        // concurrent or repeated scans.
                        var pageFile = Path.Combine(
                            Path.GetTempPath(),
                            $"rscan_page_{pageIndex}_{Guid.NewGuid()}.png"
                        );

                        TransferToPng(item, pageFile);
                        pageFiles.Add(pageFile);
                        pageIndex++;

                        // Check feeder status for more pages
                        hasMorePages = HasFeederPages(device);
                    }
                    catch (Exception ex)
                    {
                        // If the feeder is empty, WIA may throw an error
                        if (ex.HResult == unchecked((int)0x80210003) || pageIndex > 0)
                            hasMorePages = false;
                        else
                            throw;
                    }
                }

                // Reached when the first transfer throws the checked HResult, because pageIndex is
                // still 0 and the loop ends with no files.
                if (pageFiles.Count == 0)
                    throw new Exception("No pages scanned from feeder.");

                // If only one page, return it
                if (pageFiles.Count == 1)
                {
                    // Overwrites any existing file at outputPath; both branches keep only the
                    // first page.
                    File.Copy(pageFiles[0], outputPath, true);
                    return outputPath;
                }

                // For multiple pages, the first page is the primary result
                File.Copy(pageFiles[0], outputPath, true);

                return outputPath;
            }
            finally
            {
                // Clean up temp page files
                foreach (var f in pageFiles)
                {
                    // Per-file try so that one failed delete does not stop cleanup of the rest or
                    // hide an exception from the try block.
                    try { if (File.Exists(f)) File.Delete(f); } catch { }
                }

                if (device != null) Marshal.ReleaseComObject(device);
                Marshal.ReleaseComObject(deviceManager);
            }
        }

        /// <summary>
        /// Scans all pages from a document feeder and returns the count of pages scanned.
        /// Each page is saved as a separate PNG file in the output directory.
        /// </summary>
        public static int ScanMultipagePages(string deviceId, string outputDir, ScanConfig config)
        {
            // Writes page_0.png, page_1.png and so on into outputDir and returns how many
            // transfers succeeded. For example, three sheets followed by a not-ready status
            // returns 3.
            var deviceType = Type.GetTypeFromProgID("WIA.DeviceManager");
            if (deviceType == null) throw new Exception("WIA is not available on this system.");

            dynamic deviceManager = Activator.CreateInstance(deviceType);
            object device = null;

            try
            {
                foreach (dynamic info in deviceManager.DeviceInfos)
                {
                    if ((string)info.DeviceID == deviceId)
                    {
                        device = info.Connect();
                        break;
                    }
                }

                if (device == null) throw new Exception("Scanner not found.");

                ConfigureDevice(device, config);
                dynamic d = device;
                SetDeviceProperty(device, WIA_DPS_DOCUMENT_HANDLING_SELECT, config.Duplex ? FEEDER | DUPLEX : FEEDER);
                SetDeviceProperty(device, WIA_DPS_PAGES, 1);

                dynamic item = d.Items[1];
                ConfigureItem(item, config);
                SetItemProperty(item, WIA_IPS_PAGES, 1);

                int pageIndex = 0;
                bool hasMorePages = true;

                while (hasMorePages)
                {
                    try
                    {
                        // The names are fixed, so a later run into the same directory replaces
                        // earlier pages, because TransferToPng deletes an existing file first.
                        var pageFile = Path.Combine(outputDir, $"page_{pageIndex}.png");
                        TransferToPng(item, pageFile);
                        pageIndex++;
                        hasMorePages = HasFeederPages(device);
                    }
                    catch (Exception ex)
                    {
                        // Same stop rule as in ScanMultipageToFile: the checked HResult or any
                        // error after the first page ends the scan, and only a different
                        // first-page error is rethrown.
                        if (ex.HResult == unchecked((int)0x80210003) || pageIndex > 0)
                            hasMorePages = false;
                        else
                            throw;
                    }
                }

                return pageIndex;
            }
            finally
            {
                if (device != null) Marshal.ReleaseComObject(device);
                Marshal.ReleaseComObject(deviceManager);
            }
        }

        /// <summary>
        /// Starts with BMP and switches to PNG only if the item lists it. If the Formats
        /// enumeration throws, BMP is kept.
        /// </summary>
        private static void TransferToPng(object item, string outputPath)
        {
            string format = WiaFormatBMP;

            // Prefer PNG when the item supports it
            try
            {
                foreach (object supported in ((dynamic)item).Formats)
                {
                    if (string.Equals((string)supported, WiaFormatPNG, StringComparison.OrdinalIgnoreCase))
                    {
                        format = WiaFormatPNG;
                        break;
                    }
                }
            }
            catch { }

            dynamic image = ((dynamic)item).Transfer(format);

            // Non-PNG data goes through an ImageProcess Convert filter. If ImageProcess cannot be
            // created, the BMP data is saved unchanged under the given path.
            if (format != WiaFormatPNG)
            {
                dynamic imageProcess = CreateImageProcess();
                if (imageProcess != null)
                {
                    object convertFilter = imageProcess.FilterInfos["Convert"].FilterID;

                    imageProcess.Filters.Add(convertFilter, 0);
                    // Filters is 1-based and was empty when created, so index 1 is the Convert
                    // filter just added.
                    imageProcess.Filters[1].Properties["FormatID"].Value = WiaFormatPNG;

                    object pngImage = imageProcess.Apply(image);
                    Marshal.ReleaseComObject(image);
                    image = pngImage;
                    Marshal.ReleaseComObject(imageProcess);
                }
            }

            // Removes any existing file first so that SaveFile writes to a free path.
            if (File.Exists(outputPath))
                File.Delete(outputPath);

            image.SaveFile(outputPath);

            Marshal.ReleaseComObject(image);
        }

        /// <summary>
        /// Any PaperSource other than "feeder" (case-insensitive), including null, selects the
        /// flatbed, and Duplex is then ignored.
        /// </summary>
        private static void ConfigureDevice(object device, ScanConfig config)
        {
            if ((config.PaperSource ?? "").ToLower() == "feeder")
            {
                SetDeviceProperty(device, WIA_DPS_DOCUMENT_HANDLING_SELECT, config.Duplex ? FEEDER | DUPLEX : FEEDER);
            }
            else
            {
                SetDeviceProperty(device, WIA_DPS_DOCUMENT_HANDLING_SELECT, FLATBED);
            }
        }

        /// <summary>
        /// Writes resolution before the extents because the extents are computed in pixels from
        /// config.Dpi.
        /// </summary>
        private static void ConfigureItem(object item, ScanConfig config)
        {
            // Resolution
            SetItemProperty(item, WIA_IPS_XRES, config.Dpi);
            SetItemProperty(item, WIA_IPS_YRES, config.Dpi);

            // Color mode
            int intent = WIA_INTENT_COLOR;
            // A null or unrecognised ColorMode falls through to colour; "bw" maps to the text
            // intent.
            switch ((config.ColorMode ?? "").ToLower())
            {
                case "bw": intent = WIA_INTENT_TEXT; break;
                case "grayscale":
                case "gray": intent = WIA_INTENT_GRAYSCALE; break;
                default: intent = WIA_INTENT_COLOR; break;
            }
            SetItemProperty(item, WIA_IPS_CUR_INTENT, intent);

            // Page size in pixels at the chosen resolution
            double widthInches = 8.5;
            // Letter (8.5 by 11 inches) is the default for any size other than "legal" or "a4".
            double heightInches = 11.0;

            switch ((config.PaperSize ?? "").ToLower())
            {
                case "legal":
                    heightInches = 14.0;
                    break;
                case "a4":
                    widthInches = 8.27;
                    heightInches = 11.69;
                    break;
            }

            // For example, A4 at 300 dpi gives round(8.27 × 300) = 2481 by round(11.69 × 300) =
            // 3507 pixels, each then capped at the property's maximum.
            SetItemPropertyClamped(item, WIA_IPS_XEXTENT, (int)Math.Round(widthInches * config.Dpi));
            SetItemPropertyClamped(item, WIA_IPS_YEXTENT, (int)Math.Round(heightInches * config.Dpi));
        }

        /// <summary>
        /// Returns true only when the status property exists and its lowest bit is set. A missing
        /// property or any error returns false, which ends a feeder loop after the current page.
        /// </summary>
        private static bool HasFeederPages(object device)
        {
            try
            {
                dynamic d = device;
                foreach (dynamic prop in d.Properties)
                {
                    if ((int)prop.PropertyID == WIA_DPS_DOCUMENT_HANDLING_STATUS)
                    {
                        int status = (int)prop.Value;
                        return (status & FEED_READY) != 0;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Sets the first property whose ID matches. A missing property, or a value the device
        /// rejects, leaves the device unchanged without any error.
        /// </summary>
        private static void SetDeviceProperty(object device, int propertyId, object value)
        {
            try
            {
                dynamic d = device;
                foreach (dynamic prop in d.Properties)
                {
                    if ((int)prop.PropertyID == propertyId)
                    {
                        prop.Value = value;
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same lookup-and-ignore behaviour as SetDeviceProperty, applied to an item's properties.
        /// </summary>
        private static void SetItemProperty(object item, int propertyId, object value)
        {
            try
            {
                dynamic d = item;
                foreach (dynamic prop in d.Properties)
                {
                    if ((int)prop.PropertyID == propertyId)
                    {
                        prop.Value = value;
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Caps only the upper bound. For example, a request of 4000 with SubTypeMax 2550 writes
        /// 2550. If SubTypeMax cannot be read, for instance when the property has no range, the
        /// value is written uncapped.
        /// </summary>
        private static void SetItemPropertyClamped(object item, int propertyId, int value)
        {
            try
            {
                dynamic d = item;
                foreach (dynamic prop in d.Properties)
                {
                    if ((int)prop.PropertyID == propertyId)
                    {
                        try
                        {
                            int maxVal = (int)prop.SubTypeMax;
                            value = Math.Min(value, maxVal);
                        }
                        catch { }
                        prop.Value = value;
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the ProgID is not registered or creation throws, which callers treat
        /// as "skip conversion".
        /// </summary>
        private static object CreateImageProcess()
        {
            try
            {
                var type = Type.GetTypeFromProgID("WIA.ImageProcess");
                if (type != null)
                    return Activator.CreateInstance(type);
            }
            catch { }
            return null;
        }
    }
}
