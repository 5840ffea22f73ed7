/*
 * Holds the scanner settings, stores them as a small JSON file under the user's application data
 * folder and pushes them to EZTwain. Save writes the JSON by hand and Load reads it back with
 * plain key searches rather than a parser, so the two must agree on key names. Lookup ignores
 * case, and a missing or unreadable value falls back to the constructor's default. IsWia and
 * IsFolder test Backend for "wia" and "folder"; code elsewhere treats every other value as TWAIN,
 * calling ApplyToTwain and then OpenScanner before an acquire.
 */
using System;
using System.IO;

namespace RocketScanService
{
    public class ScanConfig
    {
        public string Backend { get; set; }
        public string Scanner { get; set; }
        public string WiaDeviceId { get; set; }
        public string WiaDeviceName { get; set; }
        public string WatchFolder { get; set; }
        /// <summary>
        /// Passed unchanged to TWAIN_SetResolution by ApplyToTwain.
        /// </summary>
        public int Dpi { get; set; }
        public string ColorMode { get; set; }
        public string PaperSource { get; set; }
        public bool Duplex { get; set; }
        public string PaperSize { get; set; }

        /// <summary>
        /// Comparison ignores case; a null Backend compares as empty, so both properties are false
        /// and callers take the TWAIN path.
        /// </summary>
        public bool IsWia { get { return (Backend ?? "").ToLower() == "wia"; } }
        public bool IsFolder { get { return (Backend ?? "").ToLower() == "folder"; } }

        private static string ConfigDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RocketScanService"); }
        }
        /// <summary>
        /// settings.json inside ConfigDir; Save creates the folder if needed, and Load returns
        /// defaults when the file is absent.
        /// </summary>
        private static string ConfigPath
        {
            get { return Path.Combine(ConfigDir, "settings.json"); }
        }

        /// <summary>
        /// These defaults match the fallbacks Load passes, so a fresh object and a missing file
        /// give identical settings.
        /// </summary>
        public ScanConfig()
        {
            Backend = "twain";
            Scanner = "";
            WiaDeviceId = "";
            WiaDeviceName = "";
            WatchFolder = "";
            Dpi = 300;
            ColorMode = "color";
            PaperSource = "flatbed";
            Duplex = false;
            PaperSize = "letter";
        }

        /// <summary>
        /// Rewrites the whole file each time. Strings go through JsonEscape, so a path such as
        /// C:\Scans is written as C:\\Scans and GetJsonString's escape handling reads it back as
        /// C:\Scans.
        /// </summary>
        public void Save()
        {
            if (!Directory.Exists(ConfigDir))
                Directory.CreateDirectory(ConfigDir);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("{");
            sb.AppendFormat("  \"backend\": \"{0}\",\n", JsonEscape(Backend));
            sb.AppendFormat("  \"scanner\": \"{0}\",\n", JsonEscape(Scanner));
            sb.AppendFormat("  \"wiaDeviceId\": \"{0}\",\n", JsonEscape(WiaDeviceId));
            sb.AppendFormat("  \"wiaDeviceName\": \"{0}\",\n", JsonEscape(WiaDeviceName));
            sb.AppendFormat("  \"watchFolder\": \"{0}\",\n", JsonEscape(WatchFolder));
            // Numbers and the boolean are written without quotes, which is what GetJsonInt and
            // GetJsonBool expect.
            sb.AppendFormat("  \"dpi\": {0},\n", Dpi);
            sb.AppendFormat("  \"colorMode\": \"{0}\",\n", JsonEscape(ColorMode));
            sb.AppendFormat("  \"paperSource\": \"{0}\",\n", JsonEscape(PaperSource));
            sb.AppendFormat("  \"duplex\": {0},\n", Duplex ? "true" : "false");
            sb.AppendFormat("  \"paperSize\": \"{0}\"\n", JsonEscape(PaperSize));
            sb.AppendLine("}");
            // File.WriteAllText with Encoding.UTF8 writes a byte order mark, which ReadAllText
            // with the same encoding strips on load.
            File.WriteAllText(ConfigPath, sb.ToString(), System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// A missing file gives defaults. An exception while reading is not reported; fields read
        /// before it keep their values and the rest stay at their defaults.
        /// </summary>
        public static ScanConfig Load()
        {
            var cfg = new ScanConfig();
            if (!File.Exists(ConfigPath)) return cfg;
            try
            {
                string json = File.ReadAllText(ConfigPath, System.Text.Encoding.UTF8);
                cfg.Backend = GetJsonString(json, "backend", "twain");
                cfg.Scanner = GetJsonString(json, "scanner", "");
                cfg.WiaDeviceId = GetJsonString(json, "wiaDeviceId", "");
                cfg.WiaDeviceName = GetJsonString(json, "wiaDeviceName", "");
                cfg.WatchFolder = GetJsonString(json, "watchFolder", "");
                cfg.Dpi = GetJsonInt(json, "dpi", 300);
                cfg.ColorMode = GetJsonString(json, "colorMode", "color");
                cfg.PaperSource = GetJsonString(json, "paperSource", "flatbed");
                cfg.Duplex = GetJsonBool(json, "duplex", false);
                cfg.PaperSize = GetJsonString(json, "paperSize", "letter");
            }
            catch { }
            return cfg;
        }

        /// <summary>
        /// For the folder backend this calls GetWatchFolder, which creates the folder if it is
        /// missing, so showing the name has that side effect.
        /// </summary>
        public string GetScannerDisplayName()
        {
            if (IsFolder)
                return "Folder Watch: " + FolderWatchScanner.GetWatchFolder(this);
            if (IsWia)
            {
                if (!string.IsNullOrEmpty(WiaDeviceName)) return WiaDeviceName;
                return "No WIA scanner";
            }
            if (!string.IsNullOrEmpty(Scanner)) return Scanner;
            return "No TWAIN scanner";
        }

        /// <summary>
        /// Numbers passed to EZTwain: pixel type 0 is black and white, 1 is grayscale and 2 is RGB;
        /// paper sizes are TWAIN's codes, 1 for A4, 3 for US Letter and 4 for US Legal.
        /// Unknown colour or paper values fall back to colour and letter.
        /// </summary>
        public void ApplyToTwain()
        {
            EZTwain.TWAIN_ApplicationLicense("EZTWAIN_LICENSEE_NAME", 0);
            EZTwain.TWAIN_SetResolution(Dpi);

            switch ((ColorMode ?? "").ToLower())
            {
                case "bw":
                    EZTwain.TWAIN_SetPixelType(0);
                    break;
                case "grayscale":
                case "gray":
                    EZTwain.TWAIN_SetPixelType(1);
                    break;
                default:
                    EZTwain.TWAIN_SetPixelType(2);
                    break;
            }

            switch ((PaperSize ?? "").ToLower())
            {
                case "legal":
                    EZTwain.TWAIN_SetPaperSize(4);
                    break;
                case "a4":
                    EZTwain.TWAIN_SetPaperSize(1);
                    break;
                default:
                    EZTwain.TWAIN_SetPaperSize(3);
                    break;
            }

            // Only "feeder", in any case, selects the feeder; every other paper source counts as
            // flatbed, with auto-feed and auto-scan off.
            bool isFeeder = (PaperSource ?? "").ToLower() == "feeder";
            EZTwain.TWAIN_SetAutoFeed(isFeeder ? 1 : 0);
            EZTwain.TWAIN_SetAutoScan(isFeeder ? 1 : 0);
            // -1 is TWAIN's transfer count for no fixed limit, so every page in the feeder is
            // taken; the flatbed path leaves the count as it was.
            if (isFeeder)
                EZTwain.TWAIN_SetXferCount(-1);

            EZTwain.TWAIN_EnableDuplex(Duplex ? 1 : 0);
            // Hides the scanner driver's own dialog, so the scan runs with the settings set above.
            EZTwain.TWAIN_SetHideUI(1);
        }

        /// <summary>
        /// Opens the source named in Scanner, or the default source when the name is empty; callers
        /// treat a return of 0 as no scanner opened.
        /// </summary>
        public int OpenScanner()
        {
            if (!string.IsNullOrEmpty(Scanner))
                return EZTwain.TWAIN_OpenSource(Scanner);
            return EZTwain.TWAIN_OpenDefaultSource();
        }

        /// <summary>
        /// Finds the first quoted key anywhere in the text, ignoring case, then the next colon,
        /// skips spaces only and reads a quoted string. A backslash makes the next character
        /// literal. An empty value or a missing closing quote gives the default, so "backend": ""
        /// loads as twain.
        /// </summary>
        private static string GetJsonString(string json, string key, string defaultValue)
        {
            string pattern = "\"" + key + "\"";
            int idx = json.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return defaultValue;
            idx = json.IndexOf(':', idx + pattern.Length);
            if (idx < 0) return defaultValue;
            idx++;
            while (idx < json.Length && json[idx] == ' ') idx++;
            if (idx >= json.Length || json[idx] != '"') return defaultValue;
            var sb = new System.Text.StringBuilder();
            for (int i = idx + 1; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '"')
                {
                    if (sb.Length > 0) return sb.ToString();
                    else return defaultValue;
                }
                // The bounds check stops a trailing backslash from reading past the end; it is
                // appended, the loop ends with no closing quote, and the default is returned.
                if (c == '\\' && i + 1 < json.Length)
                {
                    c = json[++i];
                }
                sb.Append(c);
            }
            return defaultValue;
        }

        /// <summary>
        /// Reads only digits after the colon, so a sign or decimal point ends the scan. Example:
        /// "dpi": 600, reads 600, while "dpi": -1 reads nothing, TryParse fails and 300 comes back;
        /// a value too large for int also fails and gives the default.
        /// </summary>
        private static int GetJsonInt(string json, string key, int defaultValue)
        {
            string pattern = "\"" + key + "\"";
            int idx = json.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return defaultValue;
            idx = json.IndexOf(':', idx + pattern.Length);
            if (idx < 0) return defaultValue;
            idx++;
            while (idx < json.Length && json[idx] == ' ') idx++;
            int start = idx;
            while (idx < json.Length && char.IsDigit(json[idx])) idx++;
            int result;
            if (int.TryParse(json.Substring(start, idx - start), out result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Matches the lowercase literals true and false exactly; any other spelling, such as True,
        /// gives the default.
        /// </summary>
        private static bool GetJsonBool(string json, string key, bool defaultValue)
        {
            string pattern = "\"" + key + "\"";
            int idx = json.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return defaultValue;
            idx = json.IndexOf(':', idx + pattern.Length);
            if (idx < 0) return defaultValue;
            idx++;
            while (idx < json.Length && json[idx] == ' ') idx++;
            if (idx + 4 <= json.Length && json.Substring(idx, 4) == "true") return true;
            if (idx + 5 <= json.Length && json.Substring(idx, 5) == "false") return false;
            return defaultValue;
        }

        /// <summary>
        /// Escapes only backslash and double quote. Null becomes an empty string, which Load reads
        /// back as that field's default.
        /// </summary>
        private static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
