/*
 * Checks the pure helpers in Logic with fixed inputs, with no files or windows involved. KindOf
 * classifies a path by the folder flag, then the extension, then a sniffed head of bytes. Decode
 * picks a text encoding. Size and FolderTitle format strings, and Fit scales a picture size into
 * limits.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using Xunit;

namespace ZenreRel.Tests
{
    public class LogicTests
    {
        /// <summary>
        /// KindOf takes the head as a callback, so each test can pass fixed bytes, an empty array
        /// or a read that throws.
        /// </summary>
        static Func<byte[]> Head(string s) => () => Encoding.ASCII.GetBytes(s);

        [Fact]
        public void KindOf_folder_extension_then_sniffed_head()
        {
            Assert.Equal(Kind.Folder, Logic.KindOf("any.png", true, Head("x")));
            // Extension wins over content, in any case.
            Assert.Equal(Kind.Image, Logic.KindOf("a.PNG", false, Head("plain text")));
            Assert.Equal(Kind.Wic, Logic.KindOf("a.Heic", false, Head("plain text")));
            // Sniffed, these three control bytes would make Other, so Text here proves the
            // extension is checked before the head.
            Assert.Equal(Kind.Text, Logic.KindOf("a.TXT", false, () => new byte[] { 0, 1, 2 }));
            // No known extension: the head decides.
            Assert.Equal(Kind.Text, Logic.KindOf("README", false, Head("hello\r\n\tworld")));
            // One NUL in eleven bytes is about 9 percent control bytes, so this is Other; an empty
            // head and a failed read also end as Other.
            Assert.Equal(Kind.Other, Logic.KindOf("a.bin", false, Head("hello\0world")));
            Assert.Equal(Kind.Other, Logic.KindOf("a.bin", false, () => new byte[0]));
            Assert.Equal(Kind.Other, Logic.KindOf("a.bin", false, () => throw new System.IO.IOException()));
        }

        [Fact]
        public void KindOf_allows_under_two_percent_control_bytes()
        {
            // Here one escape in 100 bytes is 1 percent and passes, while the clone adds a BEL for
            // 2 percent, which is not under the limit. The tab, CR and LF in the README head are
            // not counted, since 3 of 13 would fail.
            var one = Enumerable.Repeat((byte)'a', 100).ToArray(); one[5] = 0x1B;
            var two = (byte[])one.Clone(); two[6] = 0x07;
            Assert.Equal(Kind.Text, Logic.KindOf("x", false, () => one));
            Assert.Equal(Kind.Other, Logic.KindOf("x", false, () => two));
        }

        [Fact]
        public void Decode_boms_strict_utf8_and_cp932()
        {
            // Each of the three marks (UTF-8, UTF-16 little-endian, UTF-16 big-endian) selects the
            // decoder and is left out of the result.
            Assert.Equal("あ", Logic.Decode(new byte[] { 0xEF, 0xBB, 0xBF, 0xE3, 0x81, 0x82 }));
            Assert.Equal("A", Logic.Decode(new byte[] { 0xFF, 0xFE, 0x41, 0x00 }));
            Assert.Equal("A", Logic.Decode(new byte[] { 0xFE, 0xFF, 0x00, 0x41 }));
            // Not valid UTF-8, so read as CP932 (Shift_JIS あい).
            Assert.Equal("あい", Logic.Decode(new byte[] { 0x82, 0xA0, 0x82, 0xA2 }));
            // A character cut at the end is dropped, not turned into CP932.
            Assert.Equal("aあ", Logic.Decode(new byte[] { 0x61, 0xE3, 0x81, 0x82, 0xE3, 0x81 }));
        }

        [Fact]
        public void Size_switches_unit_at_each_boundary()
        {
            // Each unit step divides by 1024 and trailing zeros are dropped: 1536 / 1024 = 1.5 KB,
            // and 1342177280 / 1073741824 = 1.25 GB.
            Assert.Equal("1023 B", Logic.Size(1023));
            Assert.Equal("1 KB", Logic.Size(1024));
            Assert.Equal("1.5 KB", Logic.Size(1536));
            Assert.Equal("1 MB", Logic.Size(1048576));
            Assert.Equal("1 GB", Logic.Size(1073741824));
            Assert.Equal("1.25 GB", Logic.Size(1342177280));
        }

        [Fact]
        public void FolderTitle_strips_the_explorer_suffix()
        {
            // Only the last " - " is cut, so "a - b - c" keeps "a - b". A separator at the very
            // start is not cut, and null gives an empty string.
            Assert.Equal("写真", Logic.FolderTitle("写真 - エクスプローラー"));
            Assert.Equal("Docs", Logic.FolderTitle("Docs - File Explorer"));
            Assert.Equal("Docs", Logic.FolderTitle("Docs - Explorer"));
            Assert.Equal("a - b", Logic.FolderTitle("a - b - c"));
            Assert.Equal(" - a", Logic.FolderTitle(" - a"));
            Assert.Equal("", Logic.FolderTitle(null));
        }

        [Fact]
        public void Fit_never_enlarges_and_keeps_within_limits()
        {
            // The scale is the smaller of the two limit ratios, capped at 1: 2000×1000 into
            // 800×600 uses 0.4, giving 800×400, and 1000×2000 uses 0.3, giving 300×600.
            // Non-positive sizes give the fixed results pinned here.
            Assert.Equal(new Size(100, 50), Logic.Fit(100, 50, 800, 600));
            Assert.Equal(new Size(800, 400), Logic.Fit(2000, 1000, 800, 600));
            Assert.Equal(new Size(300, 600), Logic.Fit(1000, 2000, 800, 600));
            Assert.Equal(new Size(480, 360), Logic.Fit(0, 0, 800, 600));
            Assert.Equal(new Size(400, 300), Logic.Fit(-1, 10, 400, 300));
        }
    }
}
