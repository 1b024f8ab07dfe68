/*
 * Classifies a path as folder, image, image for the WIC route, text or other, and holds helpers
 * for decoding text bytes, formatting byte counts, turning an Explorer window title into a folder
 * name and scaling a size into a box. Classification goes by the lowercased extension first. The
 * file's head bytes are read only for unknown extensions. Decode relies on Utf8SafeLength, so a
 * head cut in the middle of a character can still pass strict UTF-8.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;

namespace ZenreRel
{
    enum Kind { Image, Wic, Text, Folder, Other }

    static class Logic
    {
        /// <summary>
        /// Extensions reported as Kind.Image. Entries must be lowercase with a leading dot, because
        /// they are matched against the lowercased Path.GetExtension result.
        /// </summary>
        static readonly string[] IMG = {".jpg",".jpeg",".png",".gif",".bmp",".tif",".tiff",".ico"};
        /// <summary>
        /// Extensions reported as Kind.Wic. This list is checked after IMG, so an extension in both
        /// lists would count as Image.
        /// </summary>
        static readonly string[] WIC = {".heic",".heif",".webp",".avif",".jxr"};
        static readonly string[] TXT = {".txt",".md",".csv",".tsv",".log",".json",".xml",".html",".htm",
            ".css",".js",".ts",".py",".cs",".java",".c",".cpp",".h",".ps1",".bat",".cmd",".sh",
            ".ini",".cfg",".yml",".yaml",".toml",".sql",".php",".rb",".go",".rs",".vue",".jsx",".tsx",
            ".srt",".env.example",".gitignore"};

        /// <summary>
        /// head is invoked only when the extension is in none of the lists, so files with known
        /// extensions are never read. Any exception from head is swallowed and the file falls back
        /// to Other.
        /// </summary>
        public static Kind KindOf(string path, bool isDir, Func<byte[]> head)
        {
            if (isDir) return Kind.Folder;
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if (IMG.Contains(ext)) return Kind.Image;
            if (WIC.Contains(ext)) return Kind.Wic;
            if (TXT.Contains(ext)) return Kind.Text;
            byte[] b = null;
            try { b = head(); } catch (Exception) { }
            // A zero byte anywhere in the sample rules out text outright, and LooksText then
            // judges the rest. A null or empty head gives Other.
            if (b != null && b.Length > 0 && !b.Contains((byte)0) && LooksText(b)) return Kind.Text;
            return Kind.Other;
        }

        // 先頭を調べて、文章と呼んでいいときだけ文章にする
        static bool LooksText(byte[] h)
        {
            // Counts bytes below tab or between CR and space, so tab, LF, VT, FF and CR are
            // allowed. Control bytes must be under 2% of the sample: with 100 bytes, 1 control
            // byte passes (50 < 100), but 2 fail (100 < 100 is false).
            int ctrl = h.Count(b => (b < 9) || (b > 13 && b < 32));
            return ctrl * 50 < h.Length;
        }

        // 文章の読み方。BOM → UTF-8（厳密）→ だめなら CP932
        public static string Decode(byte[] b)
        {
            if (b.Length >= 3 && b[0]==0xEF && b[1]==0xBB && b[2]==0xBF)
                return Encoding.UTF8.GetString(b, 3, b.Length-3);
            if (b.Length >= 2 && b[0]==0xFF && b[1]==0xFE)
                return Encoding.Unicode.GetString(b, 2, b.Length-2);
            if (b.Length >= 2 && b[0]==0xFE && b[1]==0xFF)
                return Encoding.BigEndianUnicode.GetString(b, 2, b.Length-2);
            // Without a BOM, strict UTF-8 that throws on invalid bytes is tried on the buffer
            // trimmed by Utf8SafeLength. If that throws, the whole untrimmed buffer is decoded as
            // code page 932 instead.
            try {
                return new UTF8Encoding(false, true).GetString(b, 0, Utf8SafeLength(b));
            } catch (DecoderFallbackException) {
                return Encoding.GetEncoding(932).GetString(b);
            }
        }

        // 末尾が文字の途中で切れているときだけ、その手前までに詰める
        public static int Utf8SafeLength(byte[] b)
        {
            int n = b.Length, i = n - 1, cont = 0;
            // Steps back over at most four trailing continuation bytes (10xxxxxx) to reach the
            // lead byte of the last character.
            while (i >= 0 && cont < 4 && (b[i] & 0xC0) == 0x80) { i--; cont++; }
            if (i < 0) return n;
            // The lead byte's high bits give the sequence length. A byte below 0xC0 counts as a
            // complete single byte.
            int need = b[i] >= 0xF0 ? 4 : b[i] >= 0xE0 ? 3 : b[i] >= 0xC0 ? 2 : 1;
            // Example: a 5-byte buffer ending E3 81 stops at i=3 with need 3. Only 2 bytes remain,
            // so 3 is returned and the partial character is dropped. An empty buffer returns 0.
            return (n - i) >= need ? n : i;
        }

        /// <summary>
        /// Uses binary units, with one decimal up to MB and two for GB, in the current culture's
        /// format: 1536 gives 1.5 KB and 1023 gives 1023 B.
        /// </summary>
        public static string Size(long n)
        {
            if (n < 1024) return n + " B";
            if (n < 1048576) return (n / 1024.0).ToString("0.#") + " KB";
            if (n < 1073741824) return (n / 1048576.0).ToString("0.#") + " MB";
            return (n / 1073741824.0).ToString("0.##") + " GB";
        }

        // エクスプローラーの title を、フォルダ名だけにする。
        public static string FolderTitle(string t)
        {
            // Null becomes empty, and the known Explorer suffixes are stripped exactly. Otherwise
            // everything from the last " - " is cut, unless it sits at position 0. So "Docs - Work
            // - X" gives "Docs - Work", and a title without the separator comes back unchanged.
            t = t ?? "";
            foreach (var sep in new[] {" - エクスプローラー", " - File Explorer", " - Explorer"})
                if (t.EndsWith(sep)) return t.Substring(0, t.Length - sep.Length);
            int i = t.LastIndexOf(" - ");
            return i > 0 ? t.Substring(0, i) : t;
        }

        public static Size Fit(int w, int h, int maxW, int maxH)
        {
            // Zero or negative dimensions get a 480x360 placeholder box, capped to the limits.
            if (w <= 0 || h <= 0) return new Size(Math.Min(maxW, 480), Math.Min(maxH, 360));
            // Scaling only shrinks and keeps the aspect ratio: 4000x3000 into 800x600 gives s=0.2
            // and 800x600, while 100x50 stays 100x50. Each side is at least 1 pixel.
            double s = Math.Min(1.0, Math.Min(maxW / (double)w, maxH / (double)h));
            return new Size(Math.Max(1, (int)Math.Round(w * s)), Math.Max(1, (int)Math.Round(h * s)));
        }
    }
}
