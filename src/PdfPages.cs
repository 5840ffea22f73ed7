/*
 * Estimates the page count of a PDF by scanning its bytes as Latin-1 text with regular
 * expressions. The scan also covers the decompressed contents of Flate object streams found by
 * ObjectStreams. Count prefers the largest /Count in any page tree node and falls back to counting
 * page leaf dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Compression;

namespace RocketScanService
{
    public static class PdfPages
    {
        /// <summary>
        /// Matches one dictionary that contains no nested &lt;&lt; or &gt;&gt; and declares /Type
        /// /Pages.
        /// </summary>
        private static readonly Regex PagesDict = new Regex(
            @"<<(?:(?!<<|>>).)*?/Type\s*/Pages\b(?:(?!<<|>>).)*?>>",
            RegexOptions.Singleline);
        private static readonly Regex CountKey = new Regex(@"/Count\s+(\d+)");
        /// <summary>
        /// The negative lookahead keeps /Pages from counting as a page.
        /// </summary>
        private static readonly Regex PageLeaf = new Regex(@"/Type\s*/Page(?![A-Za-z])");
        // Flate-compressed object streams; their contents are searched as well
        private static readonly Regex ObjStm = new Regex(
            @"<<(?:(?!stream).)*?/Type\s*/ObjStm\b(?:(?!stream).)*?>>\s*stream\r?\n",
            RegexOptions.Singleline);

        // Pages in a PDF file: the largest /Count declared by a /Pages dictionary,
        // or else the number of /Page objects found.
        public static int Count(byte[] pdf)
        {
            if (pdf == null || pdf.Length == 0) return 0;
            var docs = new List<string>();
            // Code page 28591 maps each byte to one char, so string indexes equal byte offsets,
            // which ObjectStreams relies on.
            docs.Add(Encoding.GetEncoding(28591).GetString(pdf));
            docs.AddRange(ObjectStreams(pdf, docs[0]));

            int fromCount = 0;
            foreach (string doc in docs)
            {
                foreach (Match m in PagesDict.Matches(doc))
                {
                    Match c = CountKey.Match(m.Value);
                    int n;
                    // The root of the page tree holds the total and child nodes hold smaller
                    // counts, so the maximum is kept.
                    if (c.Success && int.TryParse(c.Groups[1].Value, out n) && n > fromCount)
                        fromCount = n;
                }
            }
            if (fromCount > 0) return fromCount;

            int leaves = 0;
            foreach (string doc in docs) leaves += PageLeaf.Matches(doc).Count;
            return leaves;
        }

        public static int Count(string path)
        {
            // Any read or parse failure yields 0.
            try { return Count(File.ReadAllBytes(path)); }
            catch { return 0; }
        }

        private static IEnumerable<string> ObjectStreams(byte[] pdf, string latin)
        {
            var docs = new List<string>();
            foreach (Match m in ObjStm.Matches(latin))
            {
                // Only Flate-compressed object streams are expanded.
                if (m.Value.IndexOf("/FlateDecode", StringComparison.Ordinal) < 0) continue;
                int start = m.Index + m.Length;
                int end = latin.IndexOf("endstream", start, StringComparison.Ordinal);
                if (end < 0) continue;
                try
                {
                    // Skipping two bytes passes over the zlib header, since DeflateStream reads
                    // raw deflate data.
                    using (var ms = new MemoryStream(pdf, start + 2, end - start - 2))
                    using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
                    using (var outMs = new MemoryStream())
                    {
                        // A truncated or damaged stream still contributes whatever was
                        // decompressed before the error.
                        try { ds.CopyTo(outMs); }
                        catch (InvalidDataException) { }
                        docs.Add(Encoding.GetEncoding(28591).GetString(outMs.ToArray()));
                    }
                }
                catch { }
            }
            return docs;
        }
    }
}
